/*
 * Chooses where new encounter rooms are placed: slots on rings outside the world radius, spaced so
 * that reserved circles never overlap each other or existing controllers, and kept inside the
 * range the zone system's sector index can represent. A set of occupied controller ids is seeded
 * by Reset at world load and extended by Remember. Allocate prunes that set before testing
 * candidates, and ValidateExisting rechecks a saved controller against the current boundary.
 * EncounterPopulation.Counts scales a wave's creature amounts by role and hands out extra bosses.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class EncounterPlacement
    {
        internal const string RadiusKey = "VE_EncounterRadius";
        /// <summary>
        /// The manager the occupied set was built for; Allocate refuses to run once the current
        /// manager differs.
        /// </summary>
        private static ZDOMan world;
        private static readonly System.Collections.Generic.HashSet<ZDOID> occupied =
            new System.Collections.Generic.HashSet<ZDOID>();
        internal static void Remember(ZDO controller) { occupied.Add(controller.m_uid); }

        internal static void Reset(ZDOMan manager, System.Collections.Generic.IEnumerable<ZDO> controllers)
        {
            world = manager;
            occupied.Clear();
            foreach (var controller in controllers) occupied.Add(controller.m_uid);
        }

        private static float WorldRadius()
        {
        // Read Expand World Size's configuration without making that soft mod a
        // hard dependency.
            var assembly = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                .Select(plugin => plugin.Instance.GetType().Assembly)
                .FirstOrDefault(candidate => candidate.GetType("ExpandWorldSize.Configuration") != null);
            // Without a plugin exposing that configuration type, a 10500 m radius is used.
            if (assembly == null) return 10500f;
            var value = assembly.GetType("ExpandWorldSize.Configuration")
                .GetProperty("WorldTotalRadius", System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Static)?.GetValue(null);
            // When the plugin is present but its radius cannot be read as a finite value of at
            // least 1, placement stops rather than guessing.
            if (!(value is float radius) || float.IsNaN(radius) || float.IsInfinity(radius) || radius < 1f) throw new InvalidOperationException("Cannot read Expand World Size's effective world boundary.");
            return radius;
        }

        internal static void ValidateExisting(ZDO controller)
        {
            var radius = controller.GetFloat(RadiusKey);
            // The controller must lie at least world radius plus its own reserved radius from the
            // origin in XZ, and its full square must fit the save grid.
            if (Utils.DistanceXZ(Vector3.zero, controller.GetPosition()) < WorldRadius() + radius
                || !FitsSaveGrid(controller.GetPosition(), radius))
                throw new InvalidOperationException("The world boundary now overlaps this encounter. Recover it at the altar before starting another.");
        }

        internal static Vector3 Allocate(out float reservedRadius)
        {
            // Use the larger of the maximum configurable and the server's synced
            // simulation distance.
            var simulationZones = Math.Max(
                SimulationDistance.GetSimulationDistance(
                    GraphicsSettingIntExtentions.GetRange((GraphicsSettingInt)8192).m_maxValue).TotalSimulationDistance,
                ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance);
            var roomRadius = RoomAssets.MaximumPlacementRadius;
            if (roomRadius <= 0f) throw new InvalidOperationException("Room bounds are unavailable.");
            // Reserve the simulated zones plus one zone and a 64 m margin around the
            // room bounds, rounded up to whole 64 m sectors.
            reservedRadius = Mathf.Ceil((roomRadius + (simulationZones + 1) * 64f + 64f) / 64f) * 64f;
            var worldRadius = WorldRadius();
            // Example: world radius 10500 plus 576 is 11076, and 11076 / 64 rounds up to 174
            // sectors, or 11136 m.
            var minimumDistance = Mathf.Ceil((worldRadius + reservedRadius) / 64f) * 64f;
            if (world != ZDOMan.instance)
                throw new InvalidOperationException("Saved encounter positions have not been read for this world.");
            // Drop index entries whose controllers no longer exist.
            var controllersNow = new System.Collections.Generic.List<ZDO>();
            // Ids whose record is missing, invalid, mismatched or not a controller are pruned from
            // the set.
            foreach (var uid in occupied.ToArray())
            {
                var record = world.GetZDO(uid);
                if (record == null || !record.IsValid() || record.m_uid != uid || !EncounterController.IsController(record))
                    occupied.Remove(uid);
                else controllersNow.Add(record);
            }
            var attempts = 0;
            var discarded = 0;
            // Try evenly spaced slots on rings outside the world boundary, moving
            // outward until a slot fits the save grid and clears every reservation.
            for (var ring = 0; attempts < 4096; ring++)
            {
                // Rings are 2r apart, so circles on neighbouring rings cannot overlap.
                var ringRadius = minimumDistance + ring * reservedRadius * 2f;
                var alignedCount = Mathf.Max(1,
                    Mathf.FloorToInt(Mathf.PI / Mathf.Asin(reservedRadius / ringRadius)));
                // The 4096-attempt cap covers all rings together and ends both loops.
                for (var slot = 0; slot < alignedCount && attempts++ < 4096; slot++)
                {
                    var angle = slot * Mathf.PI * 2f / alignedCount;
                    var candidate = new Vector3(ringRadius * Mathf.Cos(angle), 5000f,
                        ringRadius * Mathf.Sin(angle));
                    if (!FitsSaveGrid(candidate, reservedRadius)) { discarded++; continue; }
                    var radius = reservedRadius;
                    // A controller with no stored radius is treated as if it had the candidate's
                    // own reserved radius.
                    if (controllersNow.All(record =>
                            Utils.DistanceXZ(candidate, record.GetPosition())
                            >= radius + record.GetFloat(RadiusKey, radius)))
                        return candidate;
                }
            }
            var fallbackRadius = reservedRadius;
            // At most 32 reservations are listed in the warning before the exception is thrown.
            var occupiedRooms = string.Join("; ", controllersNow.Take(32).Select(record =>
                record.m_uid + " at " + record.GetPosition().ToString("F2")
                + " radius=" + record.GetFloat(RadiusKey, fallbackRadius)));
            UnityEngine.Debug.LogWarning("[Valheim Endgame] Encounter placement failed: worldRadius="
                + worldRadius + ", roomRadius=" + roomRadius
                + ", simulationZones=" + simulationZones
                + ", reservedRadius=" + reservedRadius
                + ", outsideGrid=" + discarded + "/" + attempts
                + ", occupied=" + controllersNow.Count
                + ". Reservations: " + occupiedRooms);
            throw new InvalidOperationException("No separated encounter position fits the world's save grid. See the server log for reservation details.");
        }

        // A room can straddle a 64 m sector seam, so test every corner and
        // round-trip the sector index to reject overflow and aliasing.
        private static bool FitsSaveGrid(Vector3 position, float radius)
        {
            // Bit 0 of corner picks the minus or plus x side and bit 1 the z side, covering all
            // four corners of the square around the position.
            for (var corner = 0; corner < 4; corner++)
            {
                // Adding 32 before dividing by 64 gives the sector whose centre is nearest.
                // Example: x = 100 and radius 0 give 132 / 64 = 2.06, so sector 2.
                var x = Mathf.FloorToInt((position.x
                    + ((corner & 1) == 0 ? -radius : radius) + 32f) / 64f);
                var y = Mathf.FloorToInt((position.z
                    + ((corner & 2) == 0 ? -radius : radius) + 32f) / 64f);
                if (x < short.MinValue || x > short.MaxValue || y < short.MinValue
                    || y > short.MaxValue) return false;
                // A corner fails unless converting the sector to its index and back returns the
                // same coordinates.
                var indexed = ZoneSystem.SectorToIndex(x, y);
                var sector = ZoneSystem.IndexToSector(indexed.Sector);
                if (sector.x != x || sector.y != y) return false;
            }
            return true;
        }
    }

    internal static partial class EncounterPopulation
    {
        internal static int[] Counts(System.Collections.Generic.IReadOnlyList<CreatureEntry> wave,
            TabletEffects effects)
        {
            // Each amount is multiplied by its role's multiplier, or 1 if the role has none, and
            // rounded up. Example: amount 3 with 1.5 gives 4.5, so 5.
            var counts = wave.Select(entry =>
            {
                var role = entry.Role; return Mathf.CeilToInt(entry.Amount
                    * (effects.PopulationByRole.TryGetValue(role, out var multiplier)
                        ? multiplier : 1f));
            }).ToArray();
            // Leaders are boss or miniboss entries whose scaled count is above zero.
            var leaders = Enumerable.Range(0, wave.Count).Where(index => counts[index] > 0
                && (wave[index].Role == "boss" || wave[index].Role == "miniboss")).ToArray();
            if (leaders.Length != 0)
                for (var extra = 0; extra < effects.ExtraBossesPerWave; extra++)
                    counts[leaders[extra % leaders.Length]]++;
            return counts;
        }
    }
}
