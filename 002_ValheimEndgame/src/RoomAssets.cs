/*
 * Keeps the room prefabs loaded from an asset bundle, keyed by room ID, and crosses them with the
 * plugin's room catalog to answer which themes and rooms can be used. Load must run first: it
 * prepares each prefab, rejects duplicate IDs, tracks the largest placement radius and clears the
 * environment cache. Theme and room rolls pick at random from what is both enabled and loaded.
 * ValidateEnvironments checks every EnvZone against the live EnvMan and caches the name list that
 * passed. The hazard check warns once per catalog about boss rooms with few authored positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

internal static class RoomAssets
{
    private static readonly Dictionary<string, GameObject> rooms = new(StringComparer.Ordinal);
    internal const int RecommendedHazardPositions = 8;
    /// <summary>
    /// validatedEnvironmentNames and validatedEnvironments remember the EnvMan and environment
    /// names of the last successful validation.
    /// </summary>
    private static string[] validatedEnvironmentNames = Array.Empty<string>();
    private static EnvMan validatedEnvironments;
    /// <summary>
    /// The last catalog whose hazard positions were checked, so repeat calls with it do nothing.
    /// </summary>
    private static EncounterCatalog checkedCatalog;

    internal static bool HasRoom(string id) => rooms.ContainsKey(id);

    internal static bool HasLoadedRooms => rooms.Count > 0;

    /// <summary>
    /// Only ever grows as prefabs load; it is the largest PlacementRadius seen.
    /// </summary>
    internal static float MaximumPlacementRadius { get; private set; }

    internal static IEnumerable<string> LoadedRooms => rooms.Keys;

    /// <summary>
    /// Empty when no catalog is available; results keep the catalog's EnabledRooms order.
    /// </summary>
    internal static string[] AvailableRooms(string theme)
    {
        RoomCatalog catalog = Plugin.Instance?.Catalog?.Rooms;
        return catalog == null ? Array.Empty<string>() :
            catalog.EnabledRooms.Where(id =>
                HasRoom(id) && catalog.ThemeFor(id) == theme).ToArray();
    }

    internal static bool HasTheme(string theme)
    {
        return theme != null && AvailableRooms(theme).Length > 0;
    }

    /// <summary>
    /// Each distinct theme with at least one enabled, loaded room is equally likely, however many
    /// rooms it has.
    /// </summary>
    internal static string RollTheme()
    {
        RoomCatalog catalog = Plugin.Instance?.Catalog?.Rooms;
        string[] themes = catalog == null ? Array.Empty<string>() :
            catalog.EnabledRooms.Where(HasRoom)
                .Select(id => catalog.ThemeFor(id))
                .Distinct(StringComparer.Ordinal).ToArray();
        if (themes.Length == 0) throw new InvalidOperationException("No configured themes have loaded rooms.");
        return themes[UnityEngine.Random.Range(0, themes.Length)];
    }

    /// <summary>
    /// Removes the previous room and then the next boss room, each only if something else remains.
    /// Example: rooms {X, Y}, previous X, boss Y → {Y} after the first pass; the second pass would
    /// empty it, so Y is returned.
    /// </summary>
    internal static string RollRoom(string theme, string previousRoom, string nextBossRoom)
    {
        string[] rooms = AvailableRooms(theme);
        if (rooms.Length == 0) throw new InvalidOperationException("No enabled, loaded rooms for theme: " + theme);
        foreach (string avoided in new[] { previousRoom, nextBossRoom })
        {
            string[] remaining = rooms.Where(id => id != avoided).ToArray();
            if (remaining.Length > 0) rooms = remaining;
        }

        return rooms[UnityEngine.Random.Range(0, rooms.Length)];
    }

    /// <summary>
    /// Returns null when the theme's boss room is loaded, and otherwise a message saying why it
    /// cannot be used.
    /// </summary>
    internal static string BossRoomProblem(string theme)
    {
        string boss = Plugin.Instance?.Catalog?.Rooms?.BossRoomFor(theme);
        if (boss == null) return "Room configuration is unavailable.";
        return HasRoom(boss) ? null : "The boss room for theme " + theme + " is not loaded: " + boss;
    }

    internal static string BossRoom(string theme)
    {
        string problem = BossRoomProblem(theme);
        if (problem != null) throw new InvalidOperationException(problem);
        return Plugin.Instance.Catalog.Rooms.BossRoomFor(theme);
    }

    internal static void Load(AssetBundle bundle)
    {
        // A newly installed environment mod must be validated against a new room set.
        validatedEnvironments = null;
        validatedEnvironmentNames = Array.Empty<string>();
        // Only assets under a /rooms/ path that end in .prefab are treated as rooms.
        foreach (string name in bundle.GetAllAssetNames()
            .Where(asset => asset.Contains("/rooms/") && asset.EndsWith(".prefab")))
        {
            GameObject prefab = RoomPrefab.Prepare(bundle.LoadAsset<GameObject>(name));
            // Prefabs that RoomPrefab.Prepare rejects are skipped silently.
            if (prefab == null) continue;
            EndgameRoom room = prefab.GetComponent<EndgameRoom>();
            string id = room.RoomId;
            // A duplicate ID throws and stops the load, and rooms already added stay registered.
            if (rooms.ContainsKey(id)) throw new InvalidOperationException("Duplicate room ID: " + id);
            rooms.Add(id, prefab);
            MaximumPlacementRadius = Mathf.Max(MaximumPlacementRadius, room.PlacementRadius);
        }
    }

    /// <summary>
    /// Unknown IDs throw, as the dictionary indexer does; callers check with HasRoom first.
    /// </summary>
    internal static GameObject GetPrefab(string id) => rooms[id];

    /// <summary>
    /// Warns once per catalog about fixed-stage and boss rooms that author fewer
    /// hazard positions than a full encounter can use.
    /// </summary>
    internal static void CheckFixedRoomHazardPositions(EncounterCatalog catalog)
    {
        if (catalog?.Rooms == null || rooms.Count == 0 || checkedCatalog == catalog) return;
        checkedCatalog = catalog;
        RoomCatalog roomCatalog = catalog.Rooms;
        IEnumerable<string> bossRooms = roomCatalog.BossRooms?.Values;
        // Checks the boss rooms plus the default, without repeats, in ordinal order so warnings
        // come out in a stable order; IDs that were not loaded are skipped.
        foreach (string id in (bossRooms ?? Enumerable.Empty<string>()).Where(room => room != null)
                     .Select(room => room)
                     .Append(roomCatalog.DefaultBossRoom)
                     .Distinct(StringComparer.Ordinal)
                     .OrderBy(id => id, StringComparer.Ordinal))
        {
            if (!RoomAssets.rooms.TryGetValue(id, out GameObject prefab)) continue;
            int placed = prefab.GetComponent<EndgameRoom>().HazardSpawns.Length;
            if (placed < RecommendedHazardPositions)
            {
                Debug.LogWarning($"[Valheim Endgame] Fixed-stage or boss room {id} authors {placed} " +
                    $"hazard position(s); a full tablet can need {RecommendedHazardPositions} or more. " +
                    "Missing positions are generated from the room floor.");
            }
        }
    }

    internal static void ValidateEnvironments()
    {
        EnvMan environments = EnvMan.instance;
        if (environments == null) throw new InvalidOperationException("Room environments are not ready.");
        // Skipped when the same EnvMan still lists the same environment names in the same order.
        if (ReferenceEquals(validatedEnvironments, environments) &&
            validatedEnvironmentNames.Length == environments.m_environments.Count)
        {
            bool unchanged = true;
            for (int i = 0; unchanged && i < validatedEnvironmentNames.Length; i++)
            {
                unchanged = validatedEnvironmentNames[i] == environments.m_environments[i].m_name;
            }

            if (unchanged) return;
        }

        // The first room zone naming an undefined environment throws; the cache is left unset, so
        // the next call checks again.
        foreach (KeyValuePair<string, GameObject> room in rooms)
        {
            foreach (EnvZone zone in room.Value.GetComponentsInChildren<EnvZone>(true))
            {
                if (!environments.m_environments.Any(
                    environment => environment.m_name == zone.m_environment))
                {
                    throw new InvalidOperationException("Room " + room.Key +
                        " references an undefined environment: " + zone.m_environment);
                }
            }
        }

        validatedEnvironments = environments;
        validatedEnvironmentNames = environments.m_environments.Select(environment => environment.m_name).ToArray();
    }
}
