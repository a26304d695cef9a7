/*
 * Keeps the room prefabs loaded from asset bundles, keyed by the RoomId on each prefab's
 * EndgameRoom. Load prepares each prefab found under a /rooms/ path, skips any that
 * RoomPrefab.Prepare returns as null, and throws on a repeated ID. The theme and room rolls
 * combine the plugin catalog's enabled rooms with the loaded ones, so a room that is enabled but
 * not loaded is never picked. ValidateEnvironments checks that every EnvZone in a loaded room
 * names an environment EnvMan defines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimEndgame
{
    internal static class RoomAssets
    {
        private static readonly Dictionary<string, GameObject> rooms = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        internal static bool HasRoom(string id)
        {
            return rooms.ContainsKey(id);
        }

        internal static bool HasLoadedRooms => rooms.Count > 0;
        internal static IEnumerable<string> LoadedRooms => rooms.Keys;

        internal static string[] AvailableRooms(string theme)
        {
            // With no plugin or catalog this is empty, so HasTheme is false and RollRoom throws.
            var catalog = Plugin.Instance?.Catalog?.Rooms;
            return catalog == null ? Array.Empty<string>() : catalog.EnabledRooms.Where(id => HasRoom(id) && catalog.ThemeFor(id) == theme).ToArray();
        }

        internal static bool HasTheme(string theme)
        {
            return theme != null && AvailableRooms(theme).Length > 0;
        }

        internal static string RollTheme()
        {
            var catalog = Plugin.Instance?.Catalog?.Rooms;
            // Distinct makes each theme equally likely whatever its room count. For example, a
            // theme with five rooms and one with a single room are each picked half the time.
            var themes = catalog == null ? Array.Empty<string>() : catalog.EnabledRooms.Where(HasRoom).Select(id => catalog.ThemeFor(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (themes.Length == 0) throw new InvalidOperationException("No configured themes have loaded rooms.");
            return themes[Random.Range(0, themes.Length)];
        }

        internal static string RollRoom(string theme)
        {
            var ids = AvailableRooms(theme);
            if (ids.Length == 0) throw new InvalidOperationException("No enabled, loaded rooms for theme: " + theme);
            return ids[Random.Range(0, ids.Length)];
        }

        internal static void Load(AssetBundle bundle)
        {
            foreach (var name in bundle.GetAllAssetNames().Where(a => a.Contains("/rooms/") && a.EndsWith(".prefab")))
            {
                var prefab = RoomPrefab.Prepare(bundle.LoadAsset<GameObject>(name));
                if (prefab == null) continue;
                var id = prefab.GetComponent<EndgameRoom>().RoomId;
                if (rooms.ContainsKey(id)) throw new InvalidOperationException("Duplicate room ID: " + id);
                rooms.Add(id, prefab);
            }
        }

        internal static GameObject GetPrefab(string id)
        {
            // The indexer throws for an unknown ID, so callers pass IDs checked with HasRoom or
            // returned by the rolls.
            return rooms[id];
        }

        internal static void ValidateEnvironments()
        {
            var env = EnvMan.instance;
            if (env == null) throw new InvalidOperationException("Room environments are not ready.");
            // Inactive children are searched too, and the first undefined environment stops
            // validation with an exception.
            foreach (var pair in rooms)
                foreach (var zone in pair.Value.GetComponentsInChildren<EnvZone>(true))
                    if (!env.m_environments.Any(e => e.m_name == zone.m_environment))
                        throw new InvalidOperationException("Room " + pair.Key + " references an undefined environment: " + zone.m_environment);
        }
    }
}
