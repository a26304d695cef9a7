// Stand-in for the Jotunn modding library, itself a plugin: its managers keep what is registered and
// put it into the game when the game's objects wake (prefabs into ZNetScene, items and status
// effects into ObjectDB, pieces into their piece table, commands into the console), and raise the
// vanilla-available events as the real library does (a handler that throws is logged, the next still
// runs). Custom RPCs ride on the game's routed RPCs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.28.0";
        private static readonly Harmony Patches = new Harmony(ModGuid);

        private void Awake()
        {
            Patches.CreateClassProcessor(typeof(Hooks)).Patch();
        }

        /// <summary>The game calls through which the managers put their content in.</summary>
        private static class Hooks
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPrefix]
            private static void ObjectDBAwake(ObjectDB __instance) => ItemManager.Instance.Register(__instance);

            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
            private static void ObjectDBReady() => ItemManager.Instance.RaiseRegistered();

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPrefix]
            private static void ZNetSceneAwake(ZNetScene __instance)
            {
                PrefabManager.Instance.Scene = __instance;
                PrefabManager.RaiseVanillaAvailable();
                PrefabManager.Instance.Register(__instance);
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
            private static void ZNetSceneReady(ZNetScene __instance)
            {
                PieceManager.Instance.Register();
                PrefabManager.RaiseRegistered();
            }

            [HarmonyPatch(typeof(ZoneSystem), "Awake"), HarmonyPostfix]
            private static void ZoneSystemAwake() => ZoneManager.RaiseVanillaLocations();

            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void ZNetAwake() => NetworkManager.Instance.Register(ZRoutedRpc.instance);

            [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
            private static void PeerJoined(ZNet __instance, ZRpc rpc) => SynchronizationManager.Instance.PeerJoined(__instance.GetPeer(rpc));
        }
    }
}

namespace Jotunn
{
    /// <summary>Raises a library event: each handler in turn; one that throws is logged and the rest still run.</summary>
    internal static class Events
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(Main.ModName);

        internal static void Raise(Action handlers, string name)
        {
            foreach (Action handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler();
                }
                catch (Exception error)
                {
                    Log.LogWarning("Exception thrown at event " + name + " in " + handler.Method.DeclaringType + "." + handler.Method.Name + ": " + error.Message);
                }
            }
        }
    }

    /// <summary>
    /// Mock references: an asset bundle names a game object it needs as "JVLmock_name"; fixing an
    /// object's references swaps each mock for the game's own prefab of that name.
    /// </summary>
    public static class PrefabExtension
    {
        private const string Mock = "JVLmock_";

        public static void FixReferences(this object objectToFix)
        {
            // This stub swaps only fields that hold a single Unity object, on the object itself.
            // Jotunn's also walks arrays, lists and the fields of nested class values for mock
            // names.
            foreach (FieldInfo field in objectToFix.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.GetValue(objectToFix) is Object value && value != null && value.name.StartsWith(Mock, StringComparison.Ordinal))
                {
                    Object real = PrefabManager.Instance.GetPrefab(value.name.Substring(Mock.Length));
                    if (real != null && field.FieldType.IsInstanceOfType(real))
                    {
                        field.SetValue(objectToFix, real);
                    }
                }
            }
        }

        public static void FixReferences(this GameObject gameObject, bool recursive)
        {
            foreach (Component component in recursive ? gameObject.GetComponentsInChildren<Component>(true) : gameObject.GetComponents<Component>())
            {
                component.FixReferences();
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The library's extension helpers; Endgame's files import the namespace and call none of them.</summary>
    public static class GameObjectExtensions
    {
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        public RequirementConfig() { }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        internal Piece.Requirement Build()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            return new Piece.Requirement { m_resItem = prefab?.GetComponent<ItemDrop>(), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public bool AllowedInDungeons { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class LocationConfig
    {
        public LocationConfig() { }
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public string Group { get; set; } = "";
        public float MinDistanceFromSimilar { get; set; }
        public float MinDistance { get; set; }
        public float MinAltitude { get; set; }
        public bool RandomRotation { get; set; } = true;
        public float MaxTerrainDelta { get; set; } = 2f;
        public bool InForest { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
    }

    /// <summary>Settings shown by the configuration manager; an admin-only setting is kept in step with the server.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public virtual bool IsSecret => false;
        public abstract void Run(string[] args);
        public virtual void Run(string[] args, Terminal context) => Run(args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; set; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            FixReference = fixReference;
        }

        public CustomItem(string name, string basePrefabName) : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false) { }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            Config = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public bool FixReference { get; set; }
        public Recipe Recipe { get; internal set; }
        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            FixReference = fixReference;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            if (Piece != null)
            {
                if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
                if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
                if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
                Piece.m_allowedInDungeons = pieceConfig.AllowedInDungeons;
            }
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
        public bool FixReference { get; set; }
        internal PieceConfig Config { get; }
        public bool IsValid() => PiecePrefab != null && Piece != null;
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }
        public bool IsValid() => StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);
    }

    public class CustomLocation
    {
        private static readonly HashSet<string> Names = new HashSet<string>();

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Name = exteriorPrefab.name;
            FixReference = fixReference;
            Config = locationConfig;
            Location = exteriorPrefab.GetComponent<Location>();
            Names.Add(Name);
        }

        public GameObject Prefab { get; }
        public string Name { get; }
        public Location Location { get; }
        public LocationConfig Config { get; }
        public bool FixReference { get; set; }
        public static bool IsCustomLocation(string name) => Names.Contains(name);
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!_translations.TryGetValue(language, out Dictionary<string, string> words))
            {
                _translations[language] = words = new Dictionary<string, string>();
            }
            foreach (var pair in translations)
            {
                words[pair.Key] = pair.Value;
                if (language == "English")
                {
                    // This stub passes only English words to the game's localization and keeps the
                    // other languages unused. Jotunn applies the translations of the selected
                    // language, with English as the fallback.
                    Localization.instance.AddWord(pair.Key, pair.Value);
                }
            }
        }

        public void AddTranslation(ref string language, Dictionary<string, string> translations) => AddTranslation(language, translations);
    }

    /// <summary>
    /// A custom RPC: a package sent to a peer runs, on the receiving process, the server handler
    /// there if that process is the server, else the client handler. Handlers are coroutines.
    /// </summary>
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        internal CustomRPC(string name, CoroutineHandler server, CoroutineHandler client)
        {
            Name = name;
            OnServerReceive = server;
            OnClientReceive = client;
        }

        public string Name { get; }
        internal CoroutineHandler OnServerReceive { get; }
        internal CoroutineHandler OnClientReceive { get; }
        internal string Routed => "JotunnRPC_" + Name;

        public void SendPackage(long target, ZPackage package)
        {
            package.SetPos(0);
            // This stub sends the whole package in one routed call. Jotunn's splits large packages
            // into fragments and rebuilds them on the receiving side.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Routed, new ZPackage(package.GetArray()));
        }

        internal void Receive(long sender, ZPackage package)
        {
            CoroutineHandler handler = ZNet.instance != null && ZNet.instance.IsServer() ? OnServerReceive : OnClientReceive;
            if (handler == null)
            {
                return;
            }
            IEnumerator routine = handler(sender, package);
            if (routine != null)
            {
                Main main = Object.FindObjectOfType<Main>();
                if (main != null)
                {
                    main.StartCoroutine(routine);
                }
                else
                {
                    // With no Main object in the scene, this stub runs the handler's coroutine to
                    // its end at once, within the receive call, ignoring what each step yields.
                    // Jotunn runs it as a coroutine.
                    while (routine.MoveNext()) { }
                }
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        private readonly List<CustomPrefab> _prefabs = new List<CustomPrefab>();
        private GameObject _container;
        internal ZNetScene Scene;

        private static bool _vanillaRaised;

        /// <summary>The game's prefabs load once per run, so they become available once.</summary>
        internal static void RaiseVanillaAvailable()
        {
            if (!_vanillaRaised)
            {
                _vanillaRaised = true;
                Events.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            }
        }
        internal static void RaiseRegistered() => Events.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));

        /// <summary>Inactive holder for made prefabs, so their behaviours never run.</summary>
        internal GameObject Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container;
            }
        }

        public GameObject GetPrefab(string name)
        {
            ZNetScene scene = ZNetScene.instance ?? Scene;
            GameObject found = _prefabs.Select(p => p.Prefab).FirstOrDefault(p => p != null && p.name == name)
                ?? ItemManager.Instance.Find(name)
                ?? scene?.m_prefabs.FirstOrDefault(p => p != null && p.name == name)
                ?? scene?.m_nonNetViewPrefabs.FirstOrDefault(p => p != null && p.name == name)
                ?? ObjectDB.instance?.GetItemPrefab(name);
            return found ?? Cache.GetPrefab<GameObject>(name);
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container.transform, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>();
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            return original == null ? null : CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = Object.Instantiate(prefab, Container.transform);
            clone.name = name;
            return clone;
        }

        public bool AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        public bool AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab.Prefab == null || _prefabs.Any(p => p.Prefab.name == customPrefab.Prefab.name))
            {
                return false;
            }
            _prefabs.Add(customPrefab);
            if (ZNetScene.instance != null)
            {
                RegisterToZNetScene(customPrefab.Prefab);
            }
            return true;
        }

        public void RegisterToZNetScene(GameObject gameObject)
        {
            ZNetScene scene = ZNetScene.instance ?? Scene;
            if (scene == null)
            {
                return;
            }
            int hash = gameObject.name.GetStableHashCode();
            if (!scene.m_namedPrefabs.ContainsKey(hash))
            {
                scene.m_prefabs.Add(gameObject);
                scene.m_namedPrefabs[hash] = gameObject;
            }
        }

        internal void Register(ZNetScene scene)
        {
            foreach (CustomPrefab prefab in _prefabs)
            {
                if (!scene.m_prefabs.Contains(prefab.Prefab))
                {
                    scene.m_prefabs.Add(prefab.Prefab);
                }
            }
            foreach (GameObject item in ItemManager.Instance.Prefabs)
            {
                if (!scene.m_prefabs.Contains(item))
                {
                    scene.m_prefabs.Add(item);
                }
            }
            foreach (CustomPiece piece in PieceManager.Instance.Pieces)
            {
                if (!scene.m_prefabs.Contains(piece.PiecePrefab))
                {
                    scene.m_prefabs.Add(piece.PiecePrefab);
                }
            }
        }

        /// <summary>Every loaded object by name, as Jotunn's cache of game assets.</summary>
        public static class Cache
        {
            /// <summary>
            /// This stub searches every loaded object of the type on each call and caches nothing.
            /// Jotunn's cache keeps the objects it has found, by type and name.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : Object =>
                Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
            /// <summary>
            /// This stub's clear does nothing, since it holds no cache.
            /// </summary>
            public static void Clear<T>() where T : Object { }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        public static event Action OnVanillaItemsAvailable;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        internal IEnumerable<GameObject> Prefabs => _items.Select(i => i.ItemPrefab);
        internal GameObject Find(string name) => Prefabs.FirstOrDefault(p => p != null && p.name == name);

        public bool AddItem(CustomItem customItem)
        {
            if (!customItem.IsValid() || _items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                return false;
            }
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            _items.Add(customItem);
            if (ObjectDB.instance != null)
            {
                Register(ObjectDB.instance);
                ObjectDB.instance.UpdateRegisters();
            }
            PrefabManager.Instance.RegisterToZNetScene(customItem.ItemPrefab);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (!customStatusEffect.IsValid() || _effects.Any(e => e.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                return false;
            }
            _effects.Add(customStatusEffect);
            if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(customStatusEffect.StatusEffect))
            {
                ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            }
            return true;
        }

        internal void Register(ObjectDB db)
        {
            Events.Raise(OnVanillaItemsAvailable, nameof(OnVanillaItemsAvailable));
            foreach (CustomItem item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
                if (item.Config != null && item.Recipe == null)
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + item.ItemPrefab.name;
                    recipe.m_item = item.ItemDrop;
                    recipe.m_amount = item.Config.Amount;
                    recipe.m_enabled = item.Config.Enabled;
                    recipe.m_minStationLevel = item.Config.MinStationLevel;
                    recipe.m_resources = item.Config.Requirements.Select(r => r.Build()).ToArray();
                    if (!string.IsNullOrEmpty(item.Config.Name)) item.ItemDrop.m_itemData.m_shared.m_name = item.Config.Name;
                    if (!string.IsNullOrEmpty(item.Config.Description)) item.ItemDrop.m_itemData.m_shared.m_description = item.Config.Description;
                    item.Recipe = recipe;
                    db.m_recipes.Add(recipe);
                }
            }
            foreach (CustomStatusEffect effect in _effects)
            {
                if (!db.m_StatusEffects.Contains(effect.StatusEffect))
                {
                    db.m_StatusEffects.Add(effect.StatusEffect);
                }
            }
        }

        internal void RaiseRegistered() => Events.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        internal IEnumerable<CustomPiece> Pieces => _pieces;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.IsValid() || _pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                return false;
            }
            _pieces.Add(customPiece);
            if (ZNetScene.instance != null)
            {
                Register();
            }
            return true;
        }

        public PieceTable GetPieceTable(string name) =>
            Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t.gameObject.name == name || t.name == name);

        /// <summary>Sets each piece's requirements and puts it into its table and into ZNetScene.</summary>
        internal void Register()
        {
            foreach (CustomPiece piece in _pieces)
            {
                if (piece.Config != null && piece.Config.Requirements.Length > 0)
                {
                    piece.Piece.m_resources = piece.Config.Requirements.Select(r => r.Build()).ToArray();
                }
                if (Enum.TryParse(piece.Category, out Piece.PieceCategory category))
                {
                    piece.Piece.m_category = category;
                }
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table != null && !table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
                PrefabManager.Instance.RegisterToZNetScene(piece.PiecePrefab);
            }
            Events.Raise(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        public static event Action OnVanillaLocationsAvailable;
        private readonly List<CustomLocation> _locations = new List<CustomLocation>();
        private GameObject _container;

        internal static void RaiseVanillaLocations() => Events.Raise(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));

        /// <summary>Inactive holder for made locations, so their behaviours never run.</summary>
        private GameObject Holder
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Locations");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container;
            }
        }

        /// <summary>Copies a location prefab into the inactive holder and returns the copy.</summary>
        public GameObject CreateLocationContainer(GameObject gameObject)
        {
            GameObject copy = Object.Instantiate(gameObject, Holder.transform);
            copy.name = gameObject.name;
            return copy;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (_locations.Any(l => l.Name == customLocation.Name))
            {
                return false;
            }
            // This stub only keeps the location in its list. Jotunn's also puts it into the zone
            // system's locations, so worlds can generate it.
            _locations.Add(customLocation);
            return true;
        }

        public CustomLocation GetCustomLocation(string name) => _locations.FirstOrDefault(l => l.Name == name);
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static GameObject _front;
        public static bool InputBlocked { get; private set; }
        /// <summary>
        /// This stub makes a new font object that only carries that name. Jotunn hands out the
        /// game's own font once the game's GUI has loaded.
        /// </summary>
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                {
                    // This stub makes a bare object with a canvas, outside any scene GUI. Jotunn's
                    // is a canvas set up over the game's own GUI.
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                    _front.AddComponent<Canvas>();
                }
                return _front;
            }
        }

        /// <summary>
        /// This stub only records the flag. Jotunn's also stops the game from taking player input
        /// while it is set.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        /// <summary>Puts the command into the game console.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (_commands.Any(c => c.Name == cmd.Name))
            {
                return;
            }
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, delegate(Terminal.ConsoleEventArgs args)
            {
                cmd.Run(args.Args.Skip(1).ToArray(), args.Context);
            }, cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, cmd.IsSecret, false, false, () => cmd.CommandOptionList());
        }
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        private readonly List<CustomRPC> _rpcs = new List<CustomRPC>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs.Add(rpc);
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<ZPackage>(rpc.Routed, rpc.Receive);
            }
            return rpc;
        }

        internal void Register(ZRoutedRpc routed)
        {
            foreach (CustomRPC rpc in _rpcs)
            {
                routed.Register<ZPackage>(rpc.Routed, rpc.Receive);
            }
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        private readonly List<KeyValuePair<CustomRPC, Func<ZPackage>>> _initial = new List<KeyValuePair<CustomRPC, Func<ZPackage>>>();

        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> packageGenerator) =>
            _initial.Add(new KeyValuePair<CustomRPC, Func<ZPackage>>(rpc, packageGenerator));

        /// <summary>The server sends each initial package to a peer once it has joined.</summary>
        internal void PeerJoined(ZNetPeer peer)
        {
            // This stub only sends the registered initial packages to a joining peer. Jotunn's
            // also keeps admin-only configuration values in step with the server.
            if (peer == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            foreach (var sync in _initial)
            {
                sync.Key.SendPackage(peer.m_uid, sync.Value());
            }
        }
    }
}
