// Stand-in for the game's network layer (assembly_valheim): ZPackage writes and reads binary data,
// ZDOs keep typed values under hashed keys, ZRpc and ZRoutedRpc deliver calls to handlers registered
// by name on this process. A remote peer is a ZNetPeer whose calls land in its Outbox. ZDOs travel
// as a serialized package and are emptied when released.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's networking types so that code using them runs inside one process. Handler
/// names and value keys are hashed with GetStableHashCode. Call parameters are written in order by
/// ZPackage.WriteValue and read back by type through ReadValue. ZDOMan holds the ZDOs, and a routed
/// call that names a target ZDO is passed on through ZNetScene to that object's ZNetView. Handlers
/// registered on ZRpc and ZRoutedRpc read exactly one value, of their type parameter, from the
/// package.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => _writer.Write(data);
    public void Write(uint data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(ulong data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(double data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(byte data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? "");
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Vector2i v) { _writer.Write(v.x); _writer.Write(v.y); }
    public void Write(Quaternion q) { _writer.Write(q.x); _writer.Write(q.y); _writer.Write(q.z); _writer.Write(q.w); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }

    public void Write(byte[] array)
    {
        _writer.Write(array.Length);
        _writer.Write(array);
    }

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public ulong ReadULong() => _reader.ReadUInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(_reader.ReadInt32(), _reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => _stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)_stream.Length;
    public void SetPos(int pos) => _stream.Position = pos;

    internal static void WriteValue(ZPackage pkg, object value)
    {
        switch (value)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case HitData v: v.Serialize(pkg); break;
            case string[] v: pkg.Write(v.Length); foreach (string s in v) pkg.Write(s); break;
            case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
            case Enum v: pkg.Write(Convert.ToInt32(v)); break;
            default: throw new NotSupportedException("ZPackage cannot write " + value?.GetType());
        }
    }

    internal static object ReadValue(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(HitData)) { var hit = new HitData(); hit.Deserialize(pkg); return hit; }
        if (type == typeof(string[])) { int n = pkg.ReadInt(); var a = new string[n]; for (int i = 0; i < n; i++) a[i] = pkg.ReadString(); return a; }
        if (type == typeof(List<string>)) { int n = pkg.ReadInt(); var l = new List<string>(); for (int i = 0; i < n; i++) l.Add(pkg.ReadString()); return l; }
        if (type.IsEnum) return Enum.ToObject(type, pkg.ReadInt());
        throw new NotSupportedException("ZPackage cannot read " + type);
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero => new Vector2i(0, 0);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y;
    public override string ToString() => x + "," + y;
}

/// <summary>A zone's coordinates, as the sector grid keeps them.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y;
    public override string ToString() => x + "," + y;
}

/// <summary>How many zones around a point are simulated, and how many more hold only distant objects.</summary>
public struct SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        Area = area;
        DistantArea = distantArea;
        IncludeDistant = includeDistant;
    }

    public int Area { get; }
    public int DistantArea { get; }
    public bool IncludeDistant { get; }
    public int TotalSimulationDistance => Area + DistantArea;

    /// <summary>The simulation distance of a graphics setting's value: that many zones, no distant ring.</summary>
    public static SimulationDistance GetSimulationDistance(int setting) => new SimulationDistance(setting, 0, false);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID id && this == id;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object: typed values under hashed keys, its position, prefab and owner.</summary>
public class ZDO
{
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> _vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> _quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;

    public ZDOID m_uid;
    public bool Persistent = true;
    public uint DataRevision;
    public ushort OwnerRevision;
    public bool SaveClone;

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        _position = position;
    }

    public bool IsValid() => !m_uid.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos) { _position = pos; DataRevision++; }
    public Vector2s GetSector() => ZoneSystem.GetZone(_position);
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rot) { _rotation = rot; DataRevision++; }
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) { _owner = uid; OwnerRevision++; }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    private void Changed() => DataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { _floats[hash] = value; Changed(); }
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) { _vecs[hash] = value; Changed(); }
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) { _quats[hash] = value; Changed(); }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) { _ints[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { _longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { _strings[hash] = value; Changed(); }
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(int hash, byte[] bytes) { _bytes[hash] = bytes; Changed(); }
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }
    public void Set(string name, ZDOID id) => Set(ZDO.GetHashZDOID(name), id);

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => _vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key);
        uint id = (uint)GetLong(hashPair.Value);
        return user == 0L || id == 0U ? ZDOID.None : new ZDOID(user, id);
    }

    /// <summary>Takes the place, owner and values a peer sent.</summary>
    public void Deserialize(ZPackage pkg)
    {
        _position = pkg.ReadVector3();
        _rotation = pkg.ReadQuaternion();
        _prefab = pkg.ReadInt();
        _owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        Read(pkg, _floats, pkg.ReadSingle);
        Read(pkg, _vecs, pkg.ReadVector3);
        Read(pkg, _quats, pkg.ReadQuaternion);
        Read(pkg, _ints, pkg.ReadInt);
        Read(pkg, _longs, pkg.ReadLong);
        Read(pkg, _strings, pkg.ReadString);
        Read(pkg, _bytes, pkg.ReadByteArray);
        DataRevision++;
    }

    private static void Read<T>(ZPackage pkg, Dictionary<int, T> values, Func<T> read)
    {
        values.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
    }

    /// <summary>Empties a released object, as the game does before it reuses one.</summary>
    public void Reset()
    {
        m_uid = ZDOID.None;
        _floats.Clear(); _vecs.Clear(); _quats.Clear(); _ints.Clear(); _longs.Clear(); _strings.Clear(); _bytes.Clear();
        _position = Vector3.zero;
        _rotation = Quaternion.identity;
        _prefab = 0;
        _owner = 0L;
        Persistent = true;
    }

    public override string ToString() => m_uid.ToString();
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
}

/// <summary>Holds the world's ZDOs by id; ids are made from this session's uid.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;
    private static long _sessionId;

    /// <summary>
    /// The width argument is ignored in this stub, while the game's ZDOMan sizes its sector grid
    /// from it.
    /// </summary>
    public ZDOMan(int width)
    {
        instance = this;
    }

    public static long GetSessionID() => _sessionId;
    internal static void SetSessionID(long id) => _sessionId = id;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(_sessionId, _nextId++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(_sessionId);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.Remove(zdo.m_uid))
        {
            zdo.Reset();
        }
    }

    public IEnumerable<ZDO> GetObjects() => m_objectsByID.Values.ToList();

    /// <summary>Adds every ZDO of the prefab; returns true once the scan is complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // In this stub the first call, with index 0, adds every match at once, and any later call
        // returns true. The game's method scans only a share of the sectors on each call, so
        // callers there loop many times before it reports completion.
        int hash = prefab.GetStableHashCode();
        if (index >= 1)
        {
            return true;
        }
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index++;
        return false;
    }

    /// <summary>The ZDOs within area sectors of the given one.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null) =>
        sectorObjects.AddRange(m_objectsByID.Values.Where(z => Math.Abs(z.GetSector().x - sector.x) <= area.Area && Math.Abs(z.GetSector().y - sector.y) <= area.Area));

    /// <summary>
    /// Both overloads do nothing in this stub, whereas the game's ZDOMan queues the ZDO to be sent
    /// to peers.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>
    /// This handler is empty in this stub, while the game's handler reads ZDO data received from a
    /// peer.
    /// </summary>
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg) { }
}

public class ZRpc
{
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _handlers = new Dictionary<int, Action<ZRpc, ZPackage>>();

    /// <summary>The other end of this connection; a call made here runs the handler registered there.</summary>
    public ZRpc Remote { get; set; }
    public void Register<T>(string name, Action<ZRpc, T> f) => _handlers[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)ZPackage.ReadValue(pkg, typeof(T)));

    /// <summary>
    /// In this stub the parameters reach the handler on Remote within this call, and nothing
    /// happens when Remote is null. The game's ZRpc sends the package over its socket instead.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters)
        {
            ZPackage.WriteValue(pkg, p);
        }
        pkg.SetPos(0);
        Remote?.Handle(method, pkg);
    }

    /// <summary>Runs the handler registered under the method's name, as a call arriving on this end.</summary>
    public bool Handle(string method, ZPackage pkg)
    {
        if (!_handlers.TryGetValue(method.GetStableHashCode(), out Action<ZRpc, ZPackage> handler))
        {
            return false;
        }
        handler(this, pkg);
        return true;
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>The connection of a peer joined through the stand-in world; it knows the peer's host name.</summary>
public class StandInSocket : ISocket
{
    private readonly string m_hostName;
    public StandInSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_hostName = "";
    public bool m_server;
    public bool Ready = true;

    /// <summary>The routed calls sent to this peer, in order: method name and package.</summary>
    public readonly List<KeyValuePair<string, ZPackage>> Outbox = new List<KeyValuePair<string, ZPackage>>();

    public long m_playerID;
    public ISocket m_socket;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc();
        m_server = server;
    }

    public bool IsReady() => Ready;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>
/// Routed calls by method name. A call for this process (its own uid, or everybody) runs the local
/// handler with the sender's uid; a call for a remote peer lands in that peer's Outbox.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<int, RoutedMethodBase> _functions = new Dictionary<int, RoutedMethodBase>();
    private readonly bool _server;
    public Action<long> m_onNewPeer;

    public ZRoutedRpc(bool server)
    {
        _server = server;
        instance = this;
    }

    public abstract class RoutedMethodBase
    {
        public abstract void Invoke(long sender, ZPackage pkg);
    }

    private sealed class RoutedMethod : RoutedMethodBase
    {
        private readonly Action<long, ZPackage> _action;
        public RoutedMethod(Action<long, ZPackage> action) { _action = action; }
        public override void Invoke(long sender, ZPackage pkg) => _action(sender, pkg);
    }

    public long GetServerPeerID() => ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0L;
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, p) => f(s, (T)ZPackage.ReadValue(p, typeof(T))));

    private void Add(string name, Action<long, ZPackage> handler) => _functions[name.GetStableHashCode()] = new RoutedMethod(handler);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// Here every peer matching the target gets its own copy of the package in its Outbox. The game
    /// instead sends a routed package over the network, through the server when it runs as a
    /// client.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters)
        {
            ZPackage.WriteValue(pkg, p);
        }
        if (ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (targetPeerID == Everybody || peer.m_uid == targetPeerID)
                {
                    peer.Outbox.Add(new KeyValuePair<string, ZPackage>(methodName, new ZPackage(pkg.GetArray())));
                }
            }
        }
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
        {
            pkg.SetPos(0);
            Receive(ZNet.GetUID(), targetZDO, methodName, pkg);
        }
    }

    /// <summary>Runs a routed call that arrived from sender, as the game does with a received routed package.</summary>
    public void Receive(long sender, ZDOID targetZDO, string methodName, ZPackage pkg)
    {
        if (!targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
            ZNetView view = zdo == null ? null : ZNetScene.instance?.FindInstance(zdo);
            if (view != null)
            {
                view.HandleRoutedRPC(sender, methodName, pkg);
            }
            return;
        }
        if (_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethodBase method))
        {
            method.Invoke(sender, pkg);
        }
    }

    public void Receive(long sender, string methodName, ZPackage pkg) => Receive(sender, ZDOID.None, methodName, pkg);
}
