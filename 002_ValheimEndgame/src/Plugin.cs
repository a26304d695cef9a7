/*
 * BepInEx entry point that wires the encounter mod into the game through Jotunn and Harmony. Awake
 * binds the configuration and registers an RPC through which the server's encounter catalog, as
 * YAML, reaches each client at initial synchronization. It then applies the Harmony patches, adds
 * service components, hooks asset registration to Jotunn's prefab and location events, registers
 * console commands and starts the camera tools. On a server, the ZNet.Awake postfix loads the
 * catalog from files and keeps its YAML for CreateConfigurationPackage; clients parse that YAML in
 * ReceiveServerConfiguration. Patches on ZNet clear encounter state when leaving a world and
 * reconnect saved encounters after a world loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using static ValheimEndgame.Yaml;

namespace ValheimEndgame
{
    /// <summary>
    /// Entry point: registers configuration, encounters, and assets with Jotunn.
    /// </summary>
    [BepInPlugin(Guid, "Valheim Endgame", Version)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", "0.15.4")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.28.0")]
    [BepInDependency("modAuthorName.cameraTools", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the BepInEx plugin GUID and as the Harmony id, so UnpatchSelf removes exactly
        /// the patches made here.
        /// </summary>
        public const string Guid = "melravex.ValheimEndgame";
        public const string Version = "1.7.0";
        /// <summary>
        /// Bound in InitializeConfiguration, the first step of Awake; read by
        /// LoadServerConfiguration.
        /// </summary>
        private ConfigEntry<bool> useCustomConfiguration = null!;
        /// <summary>
        /// YAML of the catalog last loaded on this server, sent to each client at initial
        /// synchronization; empty when loading failed.
        /// </summary>
        private string serverConfigurationYaml = "";
        private readonly Harmony harmony = new Harmony(Guid);
        /// <summary>
        /// Null until a configuration loads, and null again after a rejected one.
        /// </summary>
        public EncounterCatalog? Catalog { get; private set; }
        public static Plugin? Instance { get; private set; }

        /// <summary>
        /// InitializeConfiguration runs first because LoadServerConfiguration, reached through the
        /// ZNet.Awake patch, reads useCustomConfiguration.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            InitializeConfiguration();

            ApplyPatches();
            RegisterServices();
            RegisterAssets();
            RegisterCommands();
            CameraToolsReplay.Initialize();
            CameraToolsStaging.Initialize();
        }

        /// <summary>
        /// Unity calls this every frame; queued encounter reports are flushed from here.
        /// </summary>
        private void Update()
        {
            EncounterReports.Flush();
        }

        /// <summary>
        /// Resolves a localization token through the game's Localization instance.
        /// </summary>
        internal string Text(string token) => Localization.instance.Localize(token);

        private void InitializeConfiguration()
        {
            // Admin-only setting, read only when the server loads the catalog, so a change takes
            // effect at the next startup.
            useCustomConfiguration = Config.Bind(
                "Configuration",
                "UseCustomConfiguration",
                false,
                new ConfigDescription(
                    "Use custom YAML files in config/ValheimEndgame. Takes effect on the next server/world startup.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Client settings passed straight to the overlay; strength is limited to the range
            // 0–1.
            FrozenHordeOverlay.Enabled = Config.Bind("Client", "FrozenHordeScreenEffect", true,
                "Show the frost screen effect while a frozen horde timer runs. Client setting; takes effect at once.");
            FrozenHordeOverlay.Strength = Config.Bind("Client", "FrozenHordeScreenEffectStrength", 1f,
                new ConfigDescription("Strength of the frost screen effect. Client setting; takes effect at once.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // The RPC has no server handler (null). Clients receive the YAML in
            // ReceiveServerConfiguration, and Jotunn sends CreateConfigurationPackage's output
            // when a peer first synchronizes.
            var configurationSync = NetworkManager.Instance.AddRPC(
                "EncounterConfiguration", null, ReceiveServerConfiguration);
            SynchronizationManager.Instance.AddInitialSynchronization(
                configurationSync, CreateConfigurationPackage);
        }

        /// <summary>
        /// Each PatchAll(Type) applies the Harmony attributes of that one class, so a new patch
        /// class must be added to this list.
        /// </summary>
        private void ApplyPatches()
        {
            harmony.PatchAll(typeof(Plugin));
            harmony.PatchAll(typeof(TabletItem));
            harmony.PatchAll(typeof(TabletProgression));
            harmony.PatchAll(typeof(IdolShop));
            harmony.PatchAll(typeof(TabletProgressPanel));
            harmony.PatchAll(typeof(QuestService));
            harmony.PatchAll(typeof(LeaderboardPage));
            harmony.PatchAll(typeof(EncounterRunner));
            harmony.PatchAll(typeof(EncounterReports));
            harmony.PatchAll(typeof(FrozenHorde));
            harmony.PatchAll(typeof(FrozenHordeRewardHud));
            harmony.PatchAll(typeof(FrozenHordeEnvironment));
            harmony.PatchAll(typeof(UberOwnedAttacks));
            harmony.PatchAll(typeof(UberAdditionalAttacks));
            harmony.PatchAll(typeof(UberElder));
            harmony.PatchAll(typeof(EikthyrVortexSlam));
            harmony.PatchAll(typeof(LightningRunner));
            harmony.PatchAll(typeof(ProtectiveNests));
            harmony.PatchAll(typeof(BossHealer));
            harmony.PatchAll(typeof(UberModer));
            harmony.PatchAll(typeof(IceChunk));
            harmony.PatchAll(typeof(PlayerTargetedCalls));
            harmony.PatchAll(typeof(UberQueen));
            harmony.PatchAll(typeof(VampiricTick));
            harmony.PatchAll(typeof(ElderMovementCurse));
            harmony.PatchAll(typeof(ElderRoot));
            harmony.PatchAll(typeof(EncounterObjects));
            harmony.PatchAll(typeof(EncounterRewardCollection));
            harmony.PatchAll(typeof(PlayerDataCleanup));
            harmony.PatchAll(typeof(EncounterShield));
            harmony.PatchAll(typeof(TotemEffects));
            harmony.PatchAll(typeof(RoomHazards));
            harmony.PatchAll(typeof(RoomHazard));
            harmony.PatchAll(typeof(RoomPortal));
            harmony.PatchAll(typeof(RoomWater));
            harmony.PatchAll(typeof(AltarPanel));
            harmony.PatchAll(typeof(EncounterMap));
            harmony.PatchAll(typeof(EncounterTombstone));
            harmony.PatchAll(typeof(GiveTabletCommand));
            harmony.PatchAll(typeof(ValkyrieRide));
            harmony.PatchAll(typeof(ValkyriePlatform));
        }

        /// <summary>
        /// Services are added as components on the plugin's GameObject, so they share its lifetime.
        /// </summary>
        private void RegisterServices()
        {
            gameObject.AddComponent<LeaderboardService>();
            gameObject.AddComponent<QuestService>();
            gameObject.AddComponent<EncounterTravel>();
            gameObject.AddComponent<ValkyrieRide>();
            RoomOccupancy.Register();
        }

        /// <summary>
        /// Most registrations wait for Jotunn's vanilla prefab or location events, because they
        /// need game assets that are not yet available during Awake.
        /// </summary>
        private static void RegisterAssets()
        {
            TabletItem.Register();
            PrefabManager.OnVanillaPrefabsAvailable += MapRoomDoor.RegisterKey;
            PrefabManager.OnVanillaPrefabsAvailable += EncounterController.Register;
            PrefabManager.OnVanillaPrefabsAvailable += HazardAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable += UberBossAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable += OfferingAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable += ValkyrieRide.RegisterEffect;
            PrefabManager.OnVanillaPrefabsAvailable += EpicLootIntegration.Refresh;
            EpicLootIntegration.Register();
            ZoneManager.OnVanillaLocationsAvailable += RoomMusic.RegisterFortress;
            ZoneManager.OnVanillaLocationsAvailable += ShrineLocation.Register;
        }

        private static void RegisterCommands()
        {
            CommandManager.Instance.AddConsoleCommand(new EndEncounterCommand());
            CommandManager.Instance.AddConsoleCommand(new ClearRoomCommand());
            CommandManager.Instance.AddConsoleCommand(new SetPlayerTierCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveTabletCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveOfferingCommand());
            CommandManager.Instance.AddConsoleCommand(new RewardOddsCommand());
            CommandManager.Instance.AddConsoleCommand(new UberLookCommand());
            CommandManager.Instance.AddConsoleCommand(new UberTuneCommand());
            CommandManager.Instance.AddConsoleCommand(new NextWaveCommand());
            CommandManager.Instance.AddConsoleCommand(new NextRoomCommand());
        }

        /// <summary>
        /// Server side. Catalog and the YAML are cleared first so a failure at any step leaves both
        /// empty. Config.Reload picks up edits to the config file, which is how a
        /// UseCustomConfiguration change applies at the next start. Catalog is set only after
        /// serialization succeeds; the same object is then checked for fixed hazard positions, and
        /// the EpicLoot integration is refreshed.
        /// </summary>
        private void LoadServerConfiguration()
        {
            Catalog = null;
            serverConfigurationYaml = "";
            try
            {
                Config.Reload();
                var configuration = Path.Combine(Paths.ConfigPath, "ValheimEndgame");
                var catalog = ConfigurationLoader.Load(configuration, useCustomConfiguration.Value);
                serverConfigurationYaml = ConfigurationWriter.Serialize(catalog);
                Catalog = catalog;
                RoomAssets.CheckFixedRoomHazardPositions(Catalog);
                EpicLootIntegration.Refresh();
                Logger.LogInfo($"Loaded {(useCustomConfiguration.Value ? "custom" : "embedded")} server configuration with {catalog.Events.Count} endgame encounter(s).");
            }
            catch (Exception error)
            {
                Catalog = null;
                serverConfigurationYaml = "";
                Logger.LogError("Server endgame configuration rejected; encounters disabled: " + error.Message);
            }
        }

        /// <summary>
        /// Packs the YAML captured by the last server load, or an empty string if that load was
        /// rejected.
        /// </summary>
        private ZPackage CreateConfigurationPackage()
        {
            var package = new ZPackage();
            package.Write(serverConfigurationYaml);
            return package;
        }

        /// <summary>
        /// Client side. Packages not sent by the server peer are dropped; otherwise the YAML is
        /// parsed with no file paths, and any error leaves Catalog null.
        /// </summary>
        private IEnumerator ReceiveServerConfiguration(long sender, ZPackage package)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) yield break;
            try
            {
                Catalog = EncounterCatalog.Load(package.ReadString(), null, null);
                RoomAssets.CheckFixedRoomHazardPositions(Catalog);
                EpicLootIntegration.Refresh();
                Logger.LogInfo("Received server endgame configuration.");
            }
            catch (Exception error)
            {
                Catalog = null;
                Logger.LogError("Server endgame configuration rejected; shrine disabled: " + error.Message);
            }
        }

        /// <summary>
        /// Only the server loads configuration files; clients get their catalog through the sync
        /// RPC.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        [HarmonyPostfix]
        private static void EnterWorld(ZNet __instance)
        {
            if (__instance.IsServer()) Instance?.LoadServerConfiguration();
        }

        /// <summary>
        /// Prefix, so travel operations, tracked objects and reports are cleared before ZNet's own
        /// teardown runs.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        [HarmonyPrefix]
        private static void LeaveWorld()
        {
            EncounterTravel.Instance?.CancelOperations();
            EncounterObjects.Clear();
            EncounterReports.Clear();
        }

        /// <summary>
        /// Reconnects saved encounters only on a server whose world loaded without error.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
        [HarmonyPostfix]
        private static void RestoreEncounterLinks(ZNet __instance)
        {
            if (__instance.IsServer() && !ZNet.m_loadError) EncounterController.ReconnectSavedEncounters();
        }

        /// <summary>
        /// Detaches the prefab and location handlers listed here and removes every patch made under
        /// this Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            ZoneManager.OnVanillaLocationsAvailable -= ShrineLocation.Register;
            PrefabManager.OnVanillaPrefabsAvailable -= MapRoomDoor.RegisterKey;
            PrefabManager.OnVanillaPrefabsAvailable -= HazardAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable -= UberBossAssets.Register;
            PrefabManager.OnVanillaPrefabsAvailable -= ValkyrieRide.RegisterEffect;
            PrefabManager.OnVanillaPrefabsAvailable -= EncounterController.Register;
            PrefabManager.OnVanillaPrefabsAvailable -= EpicLootIntegration.Refresh;
            harmony.UnpatchSelf();
            EncounterReports.Clear();
            Instance = null;
        }
    }
}
