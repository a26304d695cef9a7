using BepInEx;
using BepInEx.Logging;
using DraviFen.BodyBounties;
using HarmonyLib;
using Jotunn.Managers;

namespace DraviFen
{
    /// <summary>
    /// The plugin the mod loader starts. Epic Loot is a hard dependency because the Epic Loot patch
    /// classes bind its types; Valheim Endgame is soft, so it loads first when present.
    /// </summary>
    [BepInPlugin(Guid, "DraviFen", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("randyknapp.mods.epicloot")]
    [BepInDependency(EndgameCompatibility.EndgameGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class DraviFenPlugin : BaseUnityPlugin
    {
        internal const string Guid = "melravex.DraviFen";
        internal const string Version = "1.0.0";
        internal static ManualLogSource Log;
        private readonly Harmony _harmony = new Harmony(Guid);

        private void Awake()
        {
            Log = Logger;
            _harmony.PatchAll(typeof(DraviFenPlugin).Assembly);
            FreeBuildFlight.Register();
            PrefabManager.OnVanillaPrefabsAvailable += FreeBuildWard.Register;
            FreeBuildBuilders.RegisterCommand();
            BountyWindow.Initialize();
            PrefabManager.OnVanillaPrefabsAvailable += BountyStart.AddPrefabs;
            EndgameCompatibility.Initialize();
        }

        private void Update()
        {
            FreeBuildBuilders.Update();
            FreeBuildFlight.CheckBoundary();
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= BountyStart.AddPrefabs;
            EndgameCompatibility.Shutdown();
            _harmony.UnpatchSelf();
        }
    }
}
