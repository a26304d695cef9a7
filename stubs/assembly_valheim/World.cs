// Stand-in for the game's session objects (assembly_valheim): ZNet, ZNetView, ZNetScene, World,
// Game and PlayerProfile (with its character file), ZSyncTransform and ZSyncAnimation, and
// StandInWorld, which builds a world as the game does when a server starts with a local player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Gives the game's session objects in-memory behaviour. ZNet keeps its peers and player entries in
/// lists, and Connect builds a peer, marks it ready and adds its player through the peer-info
/// handler. ZNetView binds a scene object to a ZDO: either a new one, or the one
/// ZNetScene.CreateObject passes in static fields before instantiating. It runs handlers registered
/// under the stable hash of a call's name. PlayerProfile keeps player data as a byte array and
/// writes it, with the id and name, to a .fch file under the local save path.
/// </summary>
public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket }

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public long m_uid;

    public class PlayerHistoryEntry
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName = "";
    }

    public List<PlayerHistoryEntry> m_playerHistory = new List<PlayerHistoryEntry>();
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud, SDCard }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public Splatform.PlatformUserID m_userInfo;
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
        public bool m_publicPosition;
    }

    public static ZNet instance { get; private set; }
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    public static bool m_isServer = true;
    public static World m_world;
    private static long _uid;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> _players = new List<PlayerInfo>();
    private bool _dedicated;
    private ZRoutedRpc _routedRpc;
    private ZDOMan _zdoMan;
    private readonly HashSet<string> _adminList = new HashSet<string>();

    public static World World => m_world;
    public static long GetUID() => _uid;

    public void Awake()
    {
        instance = this;
        _uid = Utils.GenerateUID();
        ZDOMan.SetSessionID(_uid);
        _routedRpc = new ZRoutedRpc(m_isServer);
        _zdoMan = new ZDOMan(10);
        if (m_isServer)
        {
            ServerLoadWorld();
        }
    }

    /// <summary>Loads the world's saved objects; the stand-in world keeps them in memory, so nothing can fail.</summary>
    public void ServerLoadWorld() => m_loadError = false;

    /// <summary>Writes the player list as peers receive it: names, characters and the positions players share.</summary>
    public void WritePlayerInfo(ZPackage pkg, List<PlayerInfo> playerInfoList)
    {
        pkg.Write(playerInfoList.Count);
        foreach (PlayerInfo info in playerInfoList)
        {
            pkg.Write(info.m_name);
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_publicPosition);
            if (info.m_publicPosition)
            {
                pkg.Write(info.m_position);
            }
        }
    }

    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public SimulationDistance GetSyncedSimulationDistance() => m_syncedSimulationDistance;
    public SimulationDistance m_syncedSimulationDistance = new SimulationDistance(2, 0, false);
    public bool IsDedicated() => _dedicated;
    public void SetDedicated(bool dedicated) => _dedicated = dedicated;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public List<ZNetPeer> GetPeers() => _peers.ToList();
    public List<ZNetPeer> GetConnectedPeers() => _peers.Where(p => p.IsReady()).ToList();
    public List<PlayerInfo> GetPlayerList() => _players;
    public ZNetPeer GetPeer(ZRpc rpc) => _peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => _peers.FirstOrDefault(p => p.m_server);
    public bool IsAdmin(string hostName) => _adminList.Contains(hostName);
    public void AddAdmin(string hostName) => _adminList.Add(hostName);
    public bool LocalPlayerIsAdminOrHost() => IsServer() || IsAdmin(ZNet.GetUID().ToString());
    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
    /// <summary>
    /// All three flags are ignored and nothing is written in this stub, whereas the game's
    /// ZNet.Save writes the world and its objects to disk.
    /// </summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) { }
    public static bool m_loadError;

    /// <summary>Connects a peer as the game does: its rpc, the new-connection hook, then its peer info; a client's peer is its server.</summary>
    public ZNetPeer Connect(long uid, string hostName, string playerName)
    {
        var peer = new ZNetPeer(new StandInSocket(hostName), !m_isServer) { m_uid = uid, m_hostName = hostName, m_playerName = playerName, Ready = false };
        peer.m_rpc.Remote = new ZRpc();
        _peers.Add(peer);
        OnNewConnection(peer);
        var info = new ZPackage();
        info.Write(uid);
        info.Write(playerName);
        info.SetPos(0);
        RPC_PeerInfo(peer.m_rpc, info);
        return peer;
    }

    public void OnNewConnection(ZNetPeer peer) { }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            peer.Ready = true;
            _players.Add(new PlayerInfo { m_name = peer.m_playerName, m_userInfo = new Splatform.PlatformUserID(peer.m_hostName) });
            _routedRpc.m_onNewPeer?.Invoke(peer.m_uid);
        }
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            peer.m_characterID = characterID;
        }
    }

    /// <summary>Sets a peer's character as its CharacterID message does.</summary>
    public void SetPeerCharacter(ZNetPeer peer, ZDOID characterID) => RPC_CharacterID(peer.m_rpc, characterID);

    public void Disconnect(ZNetPeer peer)
    {
        _peers.Remove(peer);
        _players.RemoveAll(p => p.m_name == peer.m_playerName);
    }

    /// <summary>
    /// The save flag is ignored here: the stub only drops every peer and its player entry, where
    /// the game's shutdown also saves the world when asked to.
    /// </summary>
    public void Shutdown(bool save = true)
    {
        foreach (ZNetPeer peer in _peers.ToList())
        {
            Disconnect(peer);
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>Links a scene object to its ZDO; routed calls aimed at the ZDO run the handlers registered here.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> _functions = new Dictionary<int, Action<long, ZPackage>>();
    public bool m_persistent = true;
    public bool m_syncInitialScale;

    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    // The view keeps a loaded asset alive while it exists; the stand-in never unloads assets.
    public void HoldReferenceTo<T>(SoftReferenceableAssets.SoftReference<T> reference) where T : Object { }
    public void Destroy() { ZDOMan.instance?.DestroyZDO(m_zdo); Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => _functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => _functions[name.GetStableHashCode()] = (s, p) => f(s, (T)ZPackage.ReadValue(p, typeof(T)));
    public void Register<T, U>(string name, Action<long, T, U> f) => _functions[name.GetStableHashCode()] = (s, p) =>
    {
        T t = (T)ZPackage.ReadValue(p, typeof(T));
        f(s, t, (U)ZPackage.ReadValue(p, typeof(U)));
    };
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _functions[name.GetStableHashCode()] = (s, p) =>
    {
        T t = (T)ZPackage.ReadValue(p, typeof(T));
        U u = (U)ZPackage.ReadValue(p, typeof(U));
        f(s, t, u, (V)ZPackage.ReadValue(p, typeof(V)));
    };

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    internal void HandleRoutedRPC(long sender, string method, ZPackage pkg)
    {
        if (_functions.TryGetValue(method.GetStableHashCode(), out Action<long, ZPackage> f))
        {
            f(sender, pkg);
        }
    }
}

/// <summary>Prefabs by name and hash, and the live instances of ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    /// <summary>
    /// Always true in this stub, while the game's ZNetScene reports whether the zones around the
    /// point have loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>Makes the scene object of a ZDO from its prefab, as the game does when a ZDO comes into range.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        return go;
    }
}

public class PlayerProfile
{
    private readonly string _file;
    public string m_filename = "";
    private string _playerName = "";
    private long _playerID;
    public byte[] m_playerData;

    public FileHelpers.FileSource m_fileSource;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_fileSource = fileSource;
        m_filename = filename ?? "";
        _file = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters", m_filename + ".fch");
    }

    public string GetName() => _playerName;
    public long GetPlayerID() => _playerID;
    public void SetPlayerID(long id, string name) { _playerID = id; _playerName = name; }
    public string GetFilename() => m_filename;

    /// <summary>Keeps the player's inventory and custom data, as the character file does.</summary>
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null)
        {
            player.Load(new ZPackage(m_playerData));
        }
    }

    /// <summary>Reads the character file; false when there is none or it cannot be read.</summary>
    public bool Load()
    {
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(_file));
            _playerID = pkg.ReadLong();
            _playerName = pkg.ReadString();
            m_playerData = pkg.ReadByteArray();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Writes the character file; false when it cannot be written.</summary>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var pkg = new ZPackage();
            pkg.Write(_playerID);
            pkg.Write(_playerName);
            pkg.Write(m_playerData ?? new byte[0]);
            File.WriteAllBytes(_file, pkg.GetArray());
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static bool m_noMap;
    private PlayerProfile _profile = new PlayerProfile("standin");
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => _profile;

    /// <summary>
    /// Both flags are ignored: this stub only destroys the local player's object, while the game's
    /// Logout also saves the profile and can return to the start scene.
    /// </summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (Player.m_localPlayer != null)
        {
            ZNetScene.instance?.Destroy(Player.m_localPlayer.gameObject);
        }
    }

    /// <summary>Makes the local player at a point, with the profile's id and name.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Object.Instantiate(m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(_profile.GetPlayerID(), _profile.GetName());
        player.SetLocalPlayer();
        return player;
    }
}

/// <summary>Keeps an object's position, rotation and body in step across the network.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_useGravity = true;
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Each frame the owner writes the object's place into its network record.</summary>
    private void LateUpdate()
    {
        if (m_nview != null && m_nview.IsOwner())
        {
            SyncNow();
        }
    }

    /// <summary>Writes the object's place into its network record at once.</summary>
    public void SyncNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_syncPosition)
            {
                m_nview.GetZDO().SetPosition(transform.position);
            }
            if (m_syncRotation)
            {
                m_nview.GetZDO().SetRotation(transform.rotation);
            }
            if (m_syncScale)
            {
                m_nview.GetZDO().Set(ZDOVars.s_scale, transform.localScale);
            }
        }
    }
}

/// <summary>Keeps an animator's values and speed in step across the network.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    public void SetSpeed(float speed)
    {
        if (m_animator != null)
        {
            m_animator.speed = speed;
        }
    }

    /// <summary>
    /// Sets the trigger on the local animator only, while the game's ZSyncAnimation also sends it
    /// to the other clients through the object's network view.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }
}
