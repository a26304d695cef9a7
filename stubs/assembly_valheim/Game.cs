// Stand-in for the game's console, HUD, map and input (assembly_valheim): Terminal and Console keep
// a command registry and run a typed line; AddString keeps the output. MessageHud, Chat and Minimap
// keep what is shown; ZInput holds the buttons a start or test presses. InventoryGui and
// InventoryGrid move items between the player and an open container; StoreGui sells a trader's
// goods for coins; TextsDialog shows pages; UnifiedPopup keeps popups. Plus Utils, ZoneSystem (zones
// and save-grid sectors), Localization, settings, the save system's flags and the platform ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Console, HUD, map, inventory, shop and input pieces that keep their state in plain fields and
/// lists. Constructing a ConsoleCommand adds it to the shared case-insensitive commands table, and
/// TryRunCommand looks up the first word of the trimmed line and runs that command's action, while
/// AddString collects the output. InventoryGui tracks one open container and one drag item, and
/// OnSelectedItem moves clones between the player's inventory and the container's, taking the item
/// from its source only when the add succeeds. StoreGui checks the player's coins before a
/// purchase, and ZInput, Localization, ZoneSystem and Utils supply small helpers whose results are
/// fixed or come from their tables.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;
    public readonly List<string> m_chatBuffer = new List<string>();
    public TMP_InputField m_input;
    public TMP_Text m_output;
    public TMP_Text m_search;
    private int m_tabIndex;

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

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        public bool RunAction(ConsoleEventArgs args)
        {
            // Every registered command runs here and reports true, with IsCheat stored but never
            // checked, while the game's terminal refuses cheat commands unless cheats are enabled.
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

    /// <summary>Tab completion: the word being typed becomes the next option that starts with it.</summary>
    private void tabCycle(string word, List<string> options, bool usePrefix)
    {
        List<string> matches = options?.Where(o => o.StartsWith(word, StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<string>();
        if (matches.Count == 0 || m_input == null)
        {
            return;
        }
        string chosen = matches[m_tabIndex++ % matches.Count];
        string text = m_input.text;
        m_input.text = text.Substring(0, text.Length - word.Length) + chosen;
    }

    /// <summary>The live search line: the options that start with the word being typed.</summary>
    private void updateSearch(string word, List<string> options, bool usePrefix)
    {
        if (m_search != null)
        {
            m_search.text = string.Join("  ", options?.Where(o => o.StartsWith(word, StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<string>());
        }
    }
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

    /// <summary>
    /// _visible is never set, so this stays false here, whereas the game's console reports whether
    /// it is open.
    /// </summary>
    public static bool IsVisible() => instance != null && instance._visible;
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
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public long m_ownerID;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance { get; private set; }
    public MapMode m_mode = MapMode.Small;
    public bool[] m_visibleIconTypes = Enumerable.Repeat(true, 17).ToArray();
    public bool m_pinUpdateRequired;
    public float inputDelay;
    public GameObject m_largeRoot;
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

    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    public float m_exploreRadius = 100f;
    public Vector3 m_mapCenter;
    public Vector2 m_playerMarker;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateExplore(Time.deltaTime, player);
            UpdateMap(player, Time.deltaTime, true);
        }
    }

    public void UpdateExplore(float dt, Player player) => Explore(player.transform.position, m_exploreRadius);

    /// <summary>Centres the large map on the player and moves the player's marker.</summary>
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        m_mapCenter = player.transform.position;
        UpdatePlayerMarker(player, player.transform.rotation);
    }

    private void UpdatePlayerMarker(Player player, Quaternion playerRot)
    {
        WorldToMapPoint(player.transform.position, out float mx, out float my);
        m_playerMarker = new Vector2(mx, my);
    }

    /// <summary>A world point as a 0..1 position on the map texture.</summary>
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float half = m_textureSize / 2f;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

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

    public void SetMapMode(MapMode mode) => m_mode = mode;
    public void ShowPointOnMap(Vector3 point) => SetMapMode(MapMode.Large);
    /// <summary>
    /// The mouse x and y are copied straight to world x and z here, whereas the game's minimap
    /// converts the pointer through the map's current view.
    /// </summary>
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) => new Vector3(mousePos.x, 0f, mousePos.y);
    public void OnMapLeftClick() { }
    public void OnMapDblClick() { }
    public void RemovePinUnderPointer() { }
    public static bool InTextInput() => _textInput;
    /// <summary>
    /// Explore has an empty body here, so no area is revealed, unlike the game's minimap, which
    /// uncovers the map around the point.
    /// </summary>
    public void Explore(Vector3 p, float radius) { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    public TMP_Text m_healthText;

    private void Awake() => instance = this;
    public void SetupPieceInfo(Piece piece) { }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_crafting;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_recipeName;
    public TMP_Text m_craftingStationName;
    public GameObject m_recipeElementPrefab;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Scrollbar m_recipeListScroll;
    private bool _visible;

    public void Awake() => instance = this;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public GameObject m_dragGo;

    public static bool IsVisible() => instance != null && instance._visible;

    public void Show(Container container, int activeGroup = 1)
    {
        _visible = true;
        if (m_currentContainer != null && container != m_currentContainer)
        {
            CloseContainer();
        }
        m_currentContainer = container;
        container?.SetInUse(true);
    }

    public void Hide()
    {
        _visible = false;
        CloseContainer();
    }

    public void CloseContainer()
    {
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    private void Update()
    {
        if (_visible && Player.m_localPlayer != null)
        {
            UpdateContainer(Player.m_localPlayer);
        }
    }

    /// <summary>Shows the open container's items in the container grid.</summary>
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && m_containerGrid != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
        }
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A click on a grid slot: Move sends the item to the other side, else it is picked up or put down.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (m_dragItem == null)
        {
            if (item == null)
            {
                return;
            }
            if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
            {
                Inventory to = grid == m_playerGrid ? m_currentContainer.GetInventory() : player.GetInventory();
                if (to.AddItem(item.Clone()))
                {
                    grid.GetInventory().RemoveItem(item);
                }
                return;
            }
            SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
            return;
        }
        ItemDrop.ItemData moved = m_dragItem.Clone();
        moved.m_stack = m_dragAmount;
        if (grid.GetInventory().AddItem(moved, m_dragAmount, pos.x, pos.y))
        {
            m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        }
        SetupDragItem(null, null, 0);
    }

    /// <summary>A right click on the player's grid equips the item, or takes it off when worn.</summary>
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || grid.GetInventory() != player.GetInventory())
        {
            return;
        }
        if (player.IsItemEquiped(item))
        {
            player.UnequipItem(item);
        }
        else if (item.IsEquipable())
        {
            player.EquipItem(item);
        }
    }

    public void OnStackAll() => m_currentContainer?.StackAll();

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>An inventory shown as a grid of slot elements.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Vector2i m_selected;
    public List<GameObject> m_elements = new List<GameObject>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows an inventory: one slot element per grid cell.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        // Only the missing slot elements are created here, with no item icons or counts put in
        // them, which the game's grid shows.
        while (m_elements.Count < inventory.GetWidth() * inventory.GetHeight())
        {
            var element = m_elementPrefab != null ? Object.Instantiate(m_elementPrefab, m_gridRoot) : new GameObject("Element", typeof(RectTransform));
            if (m_gridRoot != null)
            {
                element.transform.SetParent(m_gridRoot, false);
            }
            m_elements.Add(element);
        }
    }
}

/// <summary>A trader's shop: the list of goods on sale, the selected one, and buying it for coins.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance { get; private set; }
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public RectTransform m_tooltipAnchor;
    public ItemDrop m_coinPrefab;
    public EffectList m_buyEffects = new EffectList();
    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;
    public List<GameObject> m_itemList = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel?.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel?.SetActive(false);
    }

    /// <summary>One row per good on sale; the selection stays on a good still offered, else the first.</summary>
    public void FillList()
    {
        foreach (GameObject row in m_itemList)
        {
            Object.Destroy(row);
        }
        m_itemList.Clear();
        List<Trader.TradeItem> items = m_trader == null ? new List<Trader.TradeItem>() : m_trader.GetAvailableItems();
        foreach (Trader.TradeItem item in items)
        {
            GameObject row = m_listElement != null ? Object.Instantiate(m_listElement, m_listRoot) : new GameObject(item.m_prefab.name);
            row.SetActive(true);
            m_itemList.Add(row);
        }
        if (!items.Contains(m_selectedItem))
        {
            m_selectedItem = items.FirstOrDefault();
        }
        UpdateBuyButton();
    }

    private bool CanAfford(Trader.TradeItem item) =>
        Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) >= item.m_price;

    private void UpdateBuyButton()
    {
        if (m_buyButton != null)
        {
            m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
        }
    }

    /// <summary>Pays the price in coins and puts the good into the player's inventory.</summary>
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || player == null || !CanAfford(m_selectedItem))
        {
            return;
        }
        ItemDrop.ItemData item = m_selectedItem.m_prefab.m_itemData.Clone();
        item.m_stack = m_selectedItem.m_stack;
        item.m_dropPrefab = m_selectedItem.m_prefab.gameObject;
        if (!player.GetInventory().AddItem(item))
        {
            return;
        }
        player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        m_trader.OnBought(m_selectedItem);
        m_buyEffects.Create(transform.position, Quaternion.identity);
        FillList();
    }
}

/// <summary>The texts window: a list of pages, one shown at a time in the text area.</summary>
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public TMP_Text m_textArea;
    public List<TextInfo> m_texts = new List<TextInfo>();

    public void UpdateTextsList() => m_texts.Clear();

    public void ShowText(TextInfo text)
    {
        if (m_textArea != null)
        {
            m_textArea.text = Localization.instance.Localize(text.m_text);
        }
    }
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
    public void Set(string topic, string text, RectTransform anchor) { Set(topic, text); m_anchor = anchor; }
}

/// <summary>Mouse presses on a UI element, handed to the code that listens.</summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightDown;
}

/// <summary>The game's popups: a stack of which the top one shows.</summary>
public static class UnifiedPopup
{
    private static readonly List<PopupBase> Popups = new List<PopupBase>();
    public static bool IsVisible() => Popups.Count > 0;
    public static void Push(PopupBase popup) => Popups.Add(popup);
    public static void Pop() { if (Popups.Count > 0) Popups.RemoveAt(Popups.Count - 1); }
    public static PopupBase Top => Popups.LastOrDefault();
}

public abstract class PopupBase
{
    public string Header;
    public string Text;
}

/// <summary>A question with yes and no buttons; each runs its handler.</summary>
public class YesNoPopup : PopupBase
{
    public readonly Action YesHandler;
    public readonly Action NoHandler;

    public YesNoPopup(string header, string text, Action yesHandler, Action noHandler, bool localizeText = true, bool showIcon = false)
    {
        Header = header;
        Text = text;
        YesHandler = yesHandler;
        NoHandler = noHandler;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private void Awake() => instance = this;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }
    private void Awake() => instance = this;
}

/// <summary>The player's game settings.</summary>
public static class Settings
{
    public static bool ContinousMusic = true;
}

public enum GraphicsSettingInt { SimulationDistance = 8192 }

/// <summary>A graphics setting's allowed values.</summary>
public struct GraphicsSettingRange
{
    public int m_minValue;
    public int m_maxValue;
}

public static class GraphicsSettingIntExtentions
{
    public static GraphicsSettingRange GetRange(GraphicsSettingInt setting) => new GraphicsSettingRange { m_minValue = 2, m_maxValue = 5 };
}

/// <summary>The save system's session state: a flag set when saving is blocked.</summary>
[Flags]
public enum SaveSystemSessionFlags { None = 0, IoDisabled = 1 }

public static class SaveSystem
{
    private static SaveSystemSessionFlags s_flags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_flags & flag) != 0;
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_defaultMeshColor = Color.white;
    public Color m_disabledColor = Color.grey;
}

public static class Menu
{
    /// <summary>
    /// Both give false here, whereas in the game they report the state of the in-game menu.
    /// </summary>
    public static bool IsVisible() => false;
    public static bool IsActive() => false;
}

public static class TextInput
{
    /// <summary>
    /// This gives false here, whereas the game's text input reports whether its dialog is shown.
    /// </summary>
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
    public static void ResetButtonStatus(string name) => Down.Remove(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key.ToString());
    /// <summary>
    /// No gamepad is ever reported here, unlike the game when a controller is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsExclusiveGamepadActive() => false;
    public static float GetJoyRightStickX(bool smooth = true) => 0f;
    public static float GetJoyRightStickY(bool smooth = true) => 0f;
    public static bool IsNonClassicFunctionality() => false;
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

    public void AddWord(string key, string value) => _words[key] = value;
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
    public static ZoneSystem instance { get; private set; }
    public const float c_ZoneSize = 64f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public float m_waterLevel = 30f;

    /// <summary>A sector's place in the world's save grid: its two short coordinates packed into one index.</summary>
    public struct SectorIndex
    {
        public int Sector;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static SectorIndex SectorToIndex(int x, int y) => new SectorIndex { Sector = (x & 0xFFFF) << 16 | (y & 0xFFFF) };
    public static Vector2s IndexToSector(int index) => new Vector2s((short)(index >> 16), (short)(index & 0xFFFF));

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

/// <summary>The world's terrain: the stand-in world is flat at height zero.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; } = new WorldGenerator();
    public float GetHeight(float wx, float wy) => 0f;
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
}

public static class PlayFabManager
{
    /// <summary>
    /// The callback runs at once with the id's own validity, and no PlayFab service is asked, as it
    /// is by the game's manager.
    /// </summary>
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
    /// <summary>The game's assets by name, handed out as soft references.</summary>
    public class AssetManager
    {
        public static AssetManager Instance { get; } = new AssetManager();

        public SoftReference<T> GetSoftReference<T>(string name) where T : Object =>
            new SoftReference<T>(Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name));
    }

    public struct SoftReference<T> where T : Object
    {
        public SoftReference(T asset) { Asset = asset; }
        public T Asset { get; private set; }
        public bool IsValid => Asset != null;
        /// <summary>
        /// Load and Release do nothing here; the asset is found by name among loaded objects when
        /// GetSoftReference is called, whereas the game's asset manager loads and unloads through
        /// these calls.
        /// </summary>
        public void Load() { }
        public void Release() { }
    }
}
