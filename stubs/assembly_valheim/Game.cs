// Stand-in for the game's console, HUD, map and input (assembly_valheim): Terminal and Console keep
// a command registry and run a typed line; AddString keeps the output. MessageHud, Chat and Minimap
// keep what is shown; ZInput holds the buttons a start or test presses. Plus Utils, ZoneSystem,
// Localization and the platform ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;
    public readonly List<string> m_chatBuffer = new List<string>();
    public TMP_InputField m_input;
    public TMP_Text m_output;

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out value);
        }

        public bool TryParameterFloat(int parameterIndex, out float value, float defaultValue = 0f)
        {
            value = defaultValue;
            return Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        private readonly ConsoleEvent action;
        private readonly ConsoleEventFailable actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool dedicatedCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool dedicatedCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, (ConsoleEvent)null, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, dedicatedCommand, optionsFetcher, alwaysRefreshTabOptions, remoteCommand, onlyAdmin)
        {
            actionFailable = action;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        public bool RunAction(ConsoleEventArgs args)
        {
            if (actionFailable != null)
            {
                object result = actionFailable(args);
                if (result is string error)
                {
                    args.Context.AddString("Error executing command: " + error);
                    return false;
                }
                return !(result is bool ok) || ok;
            }
            action?.Invoke(args);
            return true;
        }
    }

    /// <summary>Parses a typed line and runs its command; an unknown one is reported as the game does.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string line = text.Trim();
        if (line.Length == 0)
        {
            return;
        }
        string name = line.Split(' ')[0];
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + name);
            }
            return;
        }
        command.RunAction(new ConsoleEventArgs(line, this));
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_output != null)
        {
            m_output.text = string.Join("\n", m_chatBuffer);
        }
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) => AddString(user + ": " + text);
    public void Print(string text) => AddString(text);
    public static void InitTerminal() { }
    public bool IsCheatsEnabled() => m_cheat;
}

public class Console : Terminal
{
    public static Console instance { get; private set; }
    private bool _visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance._visible;
    public void SetVisible(bool visible) => _visible = visible;
}

public class Chat : Terminal
{
    public static Chat instance { get; private set; }
    private bool _focus;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus() => _focus;
    public void SetFocus(bool focus) => _focus = focus;
    public void SendText(Talker.Type type, string text) => AddString(Player.m_localPlayer?.GetPlayerName() ?? "", text, type);
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconInHud = false)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_messages.Add(shown);
        System.Console.WriteLine("[Hud:" + type + "] " + shown);
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => ShowMessage(MessageType.TopLeft, topic + ": " + description);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public long m_ownerID;
        public Sprite m_icon;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance { get; private set; }
    public MapMode m_mode = MapMode.Small;
    public bool[] m_visibleIconTypes = Enumerable.Repeat(true, 17).ToArray();
    public bool m_pinUpdateRequired;
    public float inputDelay;
    public GameObject m_largeRoot;
    public GameObject m_smallRoot;
    public float PinInteractRadius = 10f;
    public readonly List<PinData> m_pins = new List<PinData>();
    private static bool _textInput;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update() { }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = m_pins.FirstOrDefault(p => Utils.DistanceXZ(p.m_pos, pos) < radius);
        if (pin == null)
        {
            return false;
        }
        RemovePin(pin);
        return true;
    }

    public void SetMapMode(MapMode mode) => m_mode = mode;
    public void ShowPointOnMap(Vector3 point) => SetMapMode(MapMode.Large);
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) => new Vector3(mousePos.x, 0f, mousePos.y);
    public void OnMapLeftClick() { }
    public void OnMapDblClick() { }
    public void RemovePinUnderPointer() { }
    public static bool InTextInput() => _textInput;
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap) => AddPin(pos, type, name, true, false);
    public void Explore(Vector3 p, float radius) { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public RectTransform m_statusEffectListRoot;
    public GameObject m_buildHud;

    private void Awake() => instance = this;
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => false;
    public void SetupPieceInfo(Piece piece) { }
    public static bool IsUserHidden() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public TMP_Text m_recipeDecription;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Scrollbar m_recipeListScroll;
    public GameObject m_inventoryRoot;
    private bool _visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance._visible;
    public void Show(Container container, int activeGroup = 1) => _visible = true;
    public void Hide() => _visible = false;
    public bool IsContainerOpen() => false;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
    public KeyCode m_keyCode;
    public string m_zinputKey = "";
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_disabledColor = Color.grey;
}

public static class Menu
{
    public static bool IsVisible() => false;
    public static bool IsActive() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class ZInput
{
    private static readonly HashSet<string> Down = new HashSet<string>();
    public static bool VirtualKeyboardOpen => false;
    public static Vector3 pointerPosition { get; set; }

    /// <summary>Holds a button down until the end of the next frame reads it.</summary>
    public static void Press(string name) => Down.Add(name);

    public static bool GetButtonDown(string name) => Down.Contains(name);
    public static bool GetButton(string name) => Down.Contains(name);
    public static bool GetButtonUp(string name) => false;
    public static void ResetButtonStatus(string name) => Down.Remove(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key.ToString());
    public static bool GetKey(KeyCode key, bool logWarning = true) => Down.Contains(key.ToString());
    public static bool GetMouseButtonDown(int button) => Down.Contains("Mouse" + button);
    public static bool IsGamepadActive() => false;
    public static bool IsExclusiveGamepadActive() => false;
    public static float GetJoyLeftStickX(bool smooth = false) => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    public static float GetMouseScrollWheel() => 0f;
    public static void ClearPressed() => Down.Clear();
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
        {
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        }
        return result;
    }

    public void AddWord(string key, string value) => _words[key] = value;
    public string GetSelectedLanguage() => "English";
    public static bool IsLoaded => true;
}

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate,
    SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped,
    DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked, NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs,
    NoMap, NoPortals, NoBossPortals, DungeonBuild, TeleportAll, Preset, NonServerOption, FreeBuild
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public static ZoneSystem instance { get; private set; }
    public const float c_ZoneSize = 64f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public List<LocationInstance> m_locationInstancesList = new List<LocationInstance>();

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    public float GetGroundHeight(Vector3 p) => 0f;
    public bool GetGroundHeight(Vector3 p, out float height) { height = 0f; return true; }
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2i zoneID) => true;
    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = m_locationInstancesList.Where(l => l.m_location?.m_prefabName == name).OrderBy(l => Vector3.Distance(l.m_position, point)).FirstOrDefault();
        return closest.m_location != null;
    }
}

public static class Utils
{
    private static long _nextUid = 1000;
    private static string _savePath = Path.Combine(Path.GetTempPath(), "valheim-standin");

    public static long GenerateUID() => ++_nextUid;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static Vector3 DirectionXZ(Vector3 dir) { dir.y = 0f; return dir.normalized; }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0)
        {
            name = name.Substring(0, clone);
        }
        int space = name.IndexOf(" (", StringComparison.Ordinal);
        return (space >= 0 ? name.Substring(0, space) : name).Trim();
    }

    /// <summary>The game's save folder; the start roots it where it chooses.</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => _savePath;

    public static void SetSaveDataPath(string path) => _savePath = path;

    public static List<T> GetEnabledComponentsInChildren<T>(GameObject go) where T : Component =>
        go.GetComponentsInChildren<T>(true).Where(c => c.gameObject.activeInHierarchy || c.gameObject.activeSelf).ToList();

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
            {
                return child;
            }
            Transform found = FindChild(child, aName, searchType);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static float Pull(float value, float target, float pull) => Mathf.MoveTowards(value, target, pull);
    public static double GetRealTimeSeconds() => Time.realtimeSinceStartup;
}

public static class PlayFabManager
{
    public static void CheckIfUserAuthenticated(string playFabId, Splatform.PlatformUserID platformUserId, Action<bool> resultCallback) =>
        resultCallback?.Invoke(platformUserId.IsValid);
}

namespace Splatform
{
    public struct Platform : IEquatable<Platform>
    {
        public Platform(string name) { Name = name ?? ""; }
        public string Name { get; }
        public static Platform None => new Platform("");
        public bool IsNone => string.IsNullOrEmpty(Name);
        public bool Equals(Platform other) => Name == other.Name;
        public override bool Equals(object obj) => obj is Platform p && Equals(p);
        public override int GetHashCode() => (Name ?? "").GetHashCode();
        public override string ToString() => Name;
    }

    /// <summary>A platform and a user id, written "Platform_id"; parses that form back.</summary>
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public PlatformUserID(Platform platform, string userId)
        {
            m_platform = platform;
            m_userID = userId ?? "";
        }

        public PlatformUserID(string text)
        {
            m_platform = Platform.None;
            m_userID = "";
            int split = (text ?? "").IndexOf('_');
            if (split > 0 && split < text.Length - 1)
            {
                m_platform = new Platform(text.Substring(0, split));
                m_userID = text.Substring(split + 1);
            }
        }

        public Platform m_platform;
        public string m_userID;
        public bool IsValid => !m_platform.IsNone && !string.IsNullOrEmpty(m_userID);
        public bool Equals(PlatformUserID other) => m_platform.Equals(other.m_platform) && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID p && Equals(p);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => IsValid ? m_platform.Name + "_" + m_userID : "";
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }
}

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : Object
    {
        public SoftReference(T asset) { Asset = asset; }
        public T Asset { get; private set; }
        public bool IsValid => Asset != null;
        public bool IsLoaded => Asset != null;
        public void Load() { }
        public void Release() { }
    }
}
