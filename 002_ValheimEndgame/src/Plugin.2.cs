/*
 * Entry point of the mod under BepInEx. Awake stores the singleton, binds two admin-only settings,
 * creates a configuration RPC, applies Harmony patches, adds services, hooks asset registration to
 * Jotunn events and adds console commands. On a server, the ZNet.Awake postfix loads the encounter
 * catalog from YAML, applies the Mistlands toggle and keeps the serialized text, which Jotunn's
 * initial synchronization sends to each joining peer. Clients rebuild the catalog from that text
 * and accept it only from the server peer. A failed load or receive leaves Catalog null.
 */
using System.Collections;
using System.Linq;
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
namespace ValheimEndgame
{
    /// <summary>
    /// Every peer must run the mod, with versions matching down to the patch number.
    /// </summary>
    [BepInPlugin(Guid, "Valheim Endgame", Version)]
    [BepInDependency("MidnightsFX.StarLevelSystem")]
    [BepInDependency("randyknapp.mods.epicloot", "0.15.4")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.28.0")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "melravex.ValheimEndgame";
        public const string Version = "0.11.0";

        /// <summary>
        /// This Harmony instance is keyed by the plugin Guid, so UnpatchSelf removes only the
        /// patches made through it.
        /// </summary>
        private readonly Harmony harmony = new Harmony(Guid);
        private ConfigEntry<bool> useCustomConfiguration;
        private ConfigEntry<bool> enableMistlandsTablet;
        /// <summary>
        /// Holds the YAML sent to clients. It stays empty until a server load succeeds and is reset
        /// to empty when a load fails.
        /// </summary>
        private string serverConfigurationYaml = "";

        public EventCatalog Catalog { get; private set; }
        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            // Set first because the static ZNet patches reach the plugin through Instance.
            Instance = this;
            InitializeConfiguration();
            ApplyPatches();
            RegisterServices();
            RegisterAssets();
            RegisterCommands();
        }

        private void InitializeConfiguration()
        {
            enableMistlandsTablet = Config.Bind("Features", "EnableMistlandsTablet", false,
                new ConfigDescription(
                    "Allow crafting and using the Mistlands Tablet. The server controls availability. Takes effect on the next server/world startup. Existing items are preserved.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            useCustomConfiguration = Config.Bind("Configuration", "UseCustomConfiguration", false,
                new ConfigDescription(
                    "Use custom YAML files in config/ValheimEndgame. Takes effect on the next server/world startup.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // There is no server-side handler. Packages are handled on receipt by
            // ReceiveServerConfiguration.
            CustomRPC rpc = NetworkManager.Instance.AddRPC("Events", null, ReceiveServerConfiguration);
            // The package is built per joining peer from whatever serverConfigurationYaml holds at
            // that moment, which may be empty.
            SynchronizationManager.Instance.AddInitialSynchronization(rpc, CreateConfigurationPackage);
        }

        private void ApplyPatches()
        {
            // Each type's Harmony-annotated methods are applied. For Plugin itself, these are the
            // three ZNet patches below.
            harmony.PatchAll(typeof(Plugin));
            harmony.PatchAll(typeof(TabletItem));
            harmony.PatchAll(typeof(TabletProgression));
            harmony.PatchAll(typeof(LeaderboardPage));
            harmony.PatchAll(typeof(EncounterRunner));
            harmony.PatchAll(typeof(EncounterShield));
            harmony.PatchAll(typeof(TotemEffects));
            harmony.PatchAll(typeof(RoomHazards));
            harmony.PatchAll(typeof(RoomHazard));
            harmony.PatchAll(typeof(RoomPortal));
            harmony.PatchAll(typeof(EncounterMap));
            harmony.PatchAll(typeof(EncounterTombstone));
            harmony.PatchAll(typeof(GiveTabletCommand));
        }

        private void RegisterServices()
        {
            gameObject.AddComponent<LeaderboardService>();
            gameObject.AddComponent<EncounterTravel>();
            RoomOccupancy.Register();
        }

        /// <summary>
        /// Most registration waits for Jotunn events because the handlers clone vanilla prefabs,
        /// rooms or locations. ShrineLocation.Register throws unless the key from
        /// MapRoomDoor.RegisterKey is already registered.
        /// </summary>
        private static void RegisterAssets()
        {
            TabletItem.Register();
            PrefabManager.OnVanillaPrefabsAvailable += MapRoomDoor.RegisterKey;
            PrefabManager.OnVanillaPrefabsAvailable += RewardChest.Register;
            PrefabManager.OnVanillaPrefabsAvailable += EncounterController.Register;
            DungeonManager.OnVanillaRoomsAvailable += MineRoom.RegisterRoom;
            PrefabManager.OnVanillaPrefabsAvailable += HazardAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable += EpicLootIntegration.Refresh;
            EpicLootIntegration.Register();
            ZoneManager.OnVanillaLocationsAvailable += ShrineLocation.Register;
        }

        private static void RegisterCommands()
        {
            CommandManager.Instance.AddConsoleCommand(new EndEncounterCommand());
            CommandManager.Instance.AddConsoleCommand(new ClearRoomCommand());
            CommandManager.Instance.AddConsoleCommand(new SetPlayerTierCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveTabletCommand());
            CommandManager.Instance.AddConsoleCommand(new RewardOddsCommand());
            CommandManager.Instance.AddConsoleCommand(new NextWaveCommand());
        }

        /// <summary>
        /// Both outputs are cleared first, so a failure never leaves a stale catalog or YAML.
        /// Config.Reload picks up edits to the two toggles made since startup.
        /// </summary>
        private void LoadServerConfiguration()
        {
            Catalog = null;
            serverConfigurationYaml = "";
            try
            {
                Config.Reload();
                // The boolean chooses between custom files in config/ValheimEndgame and the
                // embedded set, as the log line reports.
                EventCatalog catalog = ApplyFeatureSettings(ConfigurationLoader.Load(
                    Path.Combine(Paths.ConfigPath, "ValheimEndgame"), useCustomConfiguration.Value));
                ISerializer serializer = new SerializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
                // Serialization happens after ApplyFeatureSettings, so clients receive events
                // already disabled by the toggle.
                serverConfigurationYaml = serializer.Serialize(catalog);
                // Catalog is set only after the YAML was produced. Any later exception clears both
                // through the catch block.
                Catalog = catalog;
                TabletItem.RegisterConfigured(Catalog);
                EpicLootIntegration.Refresh();
                Logger.LogInfo(string.Format(
                    "Loaded {0} server configuration with {1} endgame encounter(s).",
                    useCustomConfiguration.Value ? "custom" : "embedded", catalog.Events.Count));
            }
            catch (Exception exception)
            {
                Catalog = null;
                serverConfigurationYaml = "";
                Logger.LogError("Server endgame configuration rejected; encounters disabled: " + exception.Message);
            }
        }

        /// <summary>
        /// When the toggle is off, this disables in place every event whose tablet prefab is
        /// ve_tablet_mistlands. Events without a tablet pass the ?. check untouched. It returns the
        /// same catalog object.
        /// </summary>
        internal EventCatalog ApplyFeatureSettings(EventCatalog catalog)
        {
            if (!enableMistlandsTablet.Value)
                foreach (EventDefinition definition in catalog.Events)
                    if (definition.Tablet?.Prefab == "ve_tablet_mistlands")
                        definition.Enabled = false;
            return catalog;
        }

        private ZPackage CreateConfigurationPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(serverConfigurationYaml);
            return package;
        }

        /// <summary>
        /// Runs as an RPC coroutine. Packages arriving before routed RPC exists, or from any peer
        /// other than the server, are dropped and Catalog is left unchanged.
        /// </summary>
        private IEnumerator ReceiveServerConfiguration(long sender, ZPackage package)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) yield break;
            try
            {
                // Clients do not call ApplyFeatureSettings, because the received YAML already
                // carries the server's Enabled flags.
                Catalog = EventCatalog.Load(package.ReadString());
                TabletItem.RegisterConfigured(Catalog);
                EpicLootIntegration.Refresh();
                Logger.LogInfo("Received server endgame configuration.");
            }
            catch (Exception exception)
            {
                Catalog = null;
                Logger.LogError("Server endgame configuration rejected; shrine disabled: " + exception.Message);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void EnterWorld(ZNet __instance)
        {
            // ZNet.Awake runs on both sides, but only the server reads configuration from disk.
            if (__instance.IsServer()) Instance?.LoadServerConfiguration();
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        private static void LeaveWorld()
        {
            // A prefix, so travel operations are cancelled before ZNet's own teardown runs.
            EncounterTravel.Instance?.CancelOperations();
        }

        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
        [HarmonyPostfix]
        private static void RestoreEncounterLinks(ZNet __instance)
        {
            // Skipped when the world failed to load, so saved encounters are reconnected only in a
            // world that loaded.
            if (__instance.IsServer() && !ZNet.m_loadError)
            {
                EncounterController.ReconnectSavedEncounters();
            }
        }

        private void OnDestroy()
        {
            ZoneManager.OnVanillaLocationsAvailable -= ShrineLocation.Register;
            PrefabManager.OnVanillaPrefabsAvailable -= MapRoomDoor.RegisterKey;
            PrefabManager.OnVanillaPrefabsAvailable -= HazardAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable -= EncounterController.Register;
            DungeonManager.OnVanillaRoomsAvailable -= MineRoom.RegisterRoom;
            PrefabManager.OnVanillaPrefabsAvailable -= EpicLootIntegration.Refresh;
            harmony.UnpatchSelf();
            Instance = null;
        }
    }
}
