/*
 * Registers the map-room location and the older shrine location from an embedded bundle, together
 * with the assets they share. Register runs in this order: room kit, door, Dungeon Master,
 * encounter rooms (from this bundle and then the mines bundle), portal assets, then locations. The
 * static flag is set only after every step succeeds, so a failed attempt runs again on the next
 * call. Each location is wrapped in a Jotunn container, set up as a preparation area and added
 * with Quantity 0.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Reflection;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    // Registers the Endgame locations out of an embedded asset bundle rather
    // than from files on disk, so the mod ships as one DLL.
    internal static class ShrineLocation
    {
        internal const string Name = "MWL_MapRoom1";
        private const string PreviousLocationName = "MWL_ShrineEvent1";
        /// <summary>
        /// Set only after a full registration. Later event firings then return at once.
        /// </summary>
        private static bool registered;

        internal static void Register()
        {
            if (registered)
                return;
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ValheimEndgame.locations"))
            using (MemoryStream data = new MemoryStream())
            {
                stream.CopyTo(data);
                AssetBundle bundle = AssetBundle.LoadFromMemory(data.ToArray());
                if (bundle == null)
                    throw new InvalidOperationException("Cannot load the Endgame location bundle.");
                try
                {
                    RoomKit.Register(bundle);
                    // Throws unless MapRoomDoor.RegisterKey has already registered the key prefab.
                    MapRoomDoor.Register();
                    PreparationArea.RegisterDungeonMaster();
                    RoomAssets.Load(bundle);
                    MineRoom.LoadEncounterRooms();
                    RoomPortalAssets.Load(bundle);
                    RegisterLocation(bundle, Name, 48f);
                    // Skipped when the shrine is already a custom location, because
                    // RegisterLocation throws on a duplicate.
                    if (!Jotunn.Entities.CustomLocation.IsCustomLocation(PreviousLocationName))
                        RegisterLocation(bundle, PreviousLocationName, 8f);
                    registered = true;
                }
                finally
                {
                    // Unload(false) keeps the cloned prefabs usable after the bundle is released.
                    bundle.Unload(false);
                }
            }
        }

        /// <summary>
        /// exteriorRadius is 48 for the map room and 8 for the shrine. If any step fails, the
        /// partly built container is destroyed and the exception is rethrown.
        /// </summary>
        private static void RegisterLocation(AssetBundle bundle, string name, float exteriorRadius)
        {
            if (Jotunn.Entities.CustomLocation.IsCustomLocation(name))
                throw new InvalidOperationException("Location " + name + " is already registered.");
            GameObject prefab = null;
            try
            {
                GameObject source = bundle.LoadAsset<GameObject>(name);
                if (source == null)
                    throw new InvalidOperationException("Shrine prefab missing from the bundle.");
                prefab = ZoneManager.Instance.CreateLocationContainer(source);
                // Only the map room allows building, gets the runestone and has its gateway text
                // set. Both locations share the PreparationArea setup.
                bool isMap = name == Name;
                if (isMap)
                    prefab.GetComponent<Location>().m_noBuild = false;
                if (isMap)
                {
                    LocationRunestones.Register("VE_MapRoomRunestone", "Drelthor's Machine",
                        "Beyond this door waits Drelthor, the Dungeon Master. Bring a tablet to the altar inside, then activate it to open seven portals.\n\n"
                        + "Each portal is one shared attempt. Clear each room to open its exit. Survive the encounter, then return to Drelthor to collect your rewards and any belongings recovered from the encounter.\n\n"
                        + "The Infested Mines hold a smaller trial. Its altar accepts a Mistlands Tablet and opens three portals to a challenge ending in the Queen's hall.");
                }
                // References are resolved before the gateway lookup below and before
                // PreparationArea.Configure reads components.
                prefab.FixReferences(true);
                // The Exterior/Blueprint/Gateway path must exist and carry a Teleport. Otherwise
                // the access throws and the container is destroyed.
                if (isMap)
                    prefab.transform.Find("Exterior/Blueprint/Gateway").GetComponent<Teleport>()
                        .m_enterText = "Drelthor's Machine";
                PreparationArea.Configure(prefab);
                // Map room: Mistlands, no group, a terrain delta of 100000 (effectively no limit),
                // altitude of at least 4 and no minimum distance. Shrine: Plains in the
                // PlainsInterior group, a terrain delta of at most 4, altitude of at least 8 and a
                // minimum distance of 500.
                LocationConfig settings = new LocationConfig
                {
                    Quantity = 0,
                    Biome = isMap ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains,
                    Group = isMap ? string.Empty : "PlainsInterior",
                    Priotized = true,
                    RandomRotation = false,
                    ExteriorRadius = exteriorRadius,
                    ClearArea = true,
                    MinDistanceFromSimilar = 1024f,
                    MaxTerrainDelta = isMap ? 100000f : 4f,
                    MinAltitude = isMap ? 4f : 8f,
                    MinDistance = isMap ? 0f : 500f,
                    InForest = false,
                    BiomeArea = Heightmap.BiomeArea.Median
                };
                if (!ZoneManager.Instance.AddCustomLocation(new Jotunn.Entities.CustomLocation(
                    prefab, false, settings)))
                    throw new InvalidOperationException("Endgame location registration failed.");
                Debug.Log(string.Format(
                    "[Valheim Endgame] Registered {0}; quantity=0; biome={1}; Dungeon Master and room altar ready.",
                    name, settings.Biome));
            }
            catch
            {
                // The container is destroyed so no half-configured location prefab remains. The
                // bare throw keeps the original stack trace.
                if (prefab != null)
                    UnityEngine.Object.Destroy(prefab);
                throw;
            }
        }
    }
}
