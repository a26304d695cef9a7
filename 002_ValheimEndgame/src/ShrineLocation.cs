/*
 * Loads the mod's embedded asset bundles and registers the map-room location as a custom Mistlands
 * location. The main bundle supplies the room kit, door, Dungeon Master, room assets, portal
 * assets and the location prefab. Three more room bundles add their kits and assets. Register only
 * marks itself done after every step succeeds, so an exception leaves it able to run again. Each
 * bundle is unloaded with false in a finally block, which frees the bundle but keeps the objects
 * already loaded from it. RegisterLocation destroys its partly built container on any failure and
 * rethrows.
 */
using System.Linq;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class ShrineLocation
    {
        internal const string Name = "MWL_MapRoom1";
        /// <summary>
        /// Set only at the end of a fully successful Register; any exception before that leaves it
        /// false.
        /// </summary>
        private static bool registered;

        internal static void Register()
        {
            if (registered) return;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimEndgame.locations");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // AssetBundle.LoadFromMemory takes a byte array, so the resource stream is first
            // copied into a MemoryStream.
            var bundle = AssetBundle.LoadFromMemory(memory.ToArray());
            if (bundle == null) throw new System.InvalidOperationException("Cannot load the Endgame location bundle.");
            try
            {
                // The main bundle's kit and assets are registered before the three room bundles.
                // The hazard-position check runs only after all four bundles are loaded, so it
                // sees every room. A null plugin instance passes a null catalog through the
                // null-conditional.
                RoomKit.Register(bundle); MapRoomDoor.Register(); PreparationArea.RegisterDungeonMaster(); RoomAssets.Load(bundle);
                LoadRoomBundle("ValheimEndgame.mines"); LoadRoomBundle("ValheimEndgame.crownfall"); LoadRoomBundle("ValheimEndgame.elder"); RoomAssets.CheckFixedRoomHazardPositions(Plugin.Instance?.Catalog);

                // Portal assets and the location prefab are read here, before the finally block
                // unloads the bundle.
                RoomPortalAssets.Load(bundle);
                RegisterLocation(bundle);
                registered = true;
            }
            finally { bundle.Unload(false); }
        }

        private static void LoadRoomBundle(string resourceName)
        {
            using var roomStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ?? throw new System.InvalidOperationException("Room bundle is missing: " + resourceName);
            using var roomMemory = new MemoryStream(); roomStream.CopyTo(roomMemory);
            var roomBundle = AssetBundle.LoadFromMemory(roomMemory.ToArray()) ?? throw new System.InvalidOperationException("Cannot load room bundle: " + resourceName);
            // The finally block unloads the room bundle even when registration throws.
            try { RoomKit.Register(roomBundle); RoomAssets.Load(roomBundle); } finally { roomBundle.Unload(false); }
        }

        private static void RegisterLocation(AssetBundle bundle)
        {
            // A second registration under the same name throws instead of replacing the first.
            if (CustomLocation.IsCustomLocation(Name)) throw new System.InvalidOperationException("Location MWL_MapRoom1 is already registered.");
            // Declared outside the try so the catch can destroy a container that was only partly
            // set up.
            GameObject roomMapEntrance = null;
            try
            {
                var roomMapEntranceAsset = bundle.LoadAsset<GameObject>(Name);
                if (roomMapEntranceAsset == null) throw new System.InvalidOperationException("Map room prefab missing from the bundle.");
                // Every later change is made to this container, not to the bundle asset, which is
                // unloaded once Register finishes.
                roomMapEntrance = ZoneManager.Instance.CreateLocationContainer(roomMapEntranceAsset);
            roomMapEntrance.GetComponent<Location>().m_noBuild = false;
            LocationRunestones.Register("VE_MapRoomRunestone", "Drelthor's Machine", "Beyond this door waits Drelthor, the Dungeon Master. Bring a tablet to the altar inside, then activate it to open seven portals.\n\nEach portal is one shared attempt. Clear each room to open its exit. Survive the encounter, then return to Drelthor to collect your rewards and any belongings recovered from the encounter.");
            PrefabExtension.FixReferences(roomMapEntrance, true);

            var teleporter = roomMapEntrance.transform.Find("Exterior/Blueprint/Gateway").GetComponent<Teleport>();
            teleporter.m_enterText = "Drelthor's Machine";
            var landing = roomMapEntrance.transform.Find("Exterior/ValkyrieLanding");
            if (landing == null) throw new System.InvalidOperationException("The map room has no ValkyrieLanding marker.");
            // Records the landing marker relative to the container root. ValkyrieRide later
            // applies this offset to each spawned copy's position and rotation.
            ValkyrieRide.SetLanding(roomMapEntrance.transform, landing);
            PreparationArea.Configure(roomMapEntrance);
            // MinDistanceFromSimilar keeps copies 1024 m apart. The very large MaxTerrainDelta
            // lets any slope pass.
            var location = new LocationConfig
            {
                Quantity = 0,
                Biome = Heightmap.Biome.Mistlands,
                Group = string.Empty,
                Priotized = true,
                RandomRotation = false,
                ExteriorRadius = 48f,
                ClearArea = true,
                MinDistanceFromSimilar = 1024f,
                MaxTerrainDelta = 100000f,
                MinAltitude = 4f,
                MinDistance = 0f,
                InForest = false,
                BiomeArea = Heightmap.BiomeArea.Median
            };
            // A false return is turned into an exception so the catch below destroys the
            // container.
            if (!ZoneManager.Instance.AddCustomLocation(new CustomLocation(roomMapEntrance, false, location))) throw new System.InvalidOperationException("Endgame location registration failed.");
            Debug.Log($"[Valheim Endgame] Registered {Name}; quantity=0; biome={location.Biome}; Dungeon Master and room altar ready.");
            }
            catch { if (roomMapEntrance != null) Object.Destroy(roomMapEntrance); throw; }
        }
    }
}
