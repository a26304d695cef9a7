/*
 * Chooses positions far outside the playable world for encounter rooms, each reserving a circle of
 * some radius. Allocate measures the horizontal extent of every loaded room prefab and pads it by
 * simulation distance. It then searches rings beyond the world edge for a slot that stays on the
 * save grid and clears every known controller's circle. The occupied list is rebuilt when
 * ZDOMan.instance changes and pruned of stale records, and Remember adds new controllers to it.
 * ValidateExisting throws when a stored controller no longer sits clear of the world edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimEndgame;

internal static class EncounterPlacement
{
    internal const string RadiusKey = "VE_EncounterRadius";
    private static readonly List<ZDO> occupied = new List<ZDO>();
    private static ZDOMan world;

    internal static void Remember(ZDO controller)
    {
        occupied.Add(controller);
    }

    private static float WorldRadius()
    {
        // Finds the Expand World Size plugin through reflection by type name. Without it, the
        // radius is 10500.
        Assembly mod = Chainloader.PluginInfos.Values.Select(plugin => plugin.Instance.GetType().Assembly)
            .FirstOrDefault(assembly => assembly.GetType("ExpandWorldSize.Configuration") != null);
        if (mod == null) return 10500f;
        object radius = mod.GetType("ExpandWorldSize.Configuration")
            .GetProperty("WorldTotalRadius", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        // A missing property, a non-float value, a non-finite value or a value below 1 throws
        // instead of guessing a boundary.
        if (!(radius is float value) || float.IsNaN(value) || float.IsInfinity(value) || value < 1f)
            throw new InvalidOperationException("Cannot read Expand World Size's effective world boundary.");
        return value;
    }

    internal static void ValidateExisting(ZDO controller)
    {
        float reserved = controller.GetFloat(RadiusKey, 0f);
        // The controller must sit at least the world radius plus its own reserved radius from the
        // origin, and its reserved square must still fit the save grid.
        if (Utils.DistanceXZ(Vector3.zero, controller.GetPosition()) < WorldRadius() + reserved ||
            !FitsSaveGrid(controller.GetPosition(), reserved))
            throw new InvalidOperationException("The world boundary now overlaps this encounter. Recover it at the altar before starting another.");
    }

    internal static Vector3 Allocate(out float reservedRadius)
    {
        // Uses the larger of the maximum setting's simulation distance and the synced value, so
        // the reservation covers the worst case.
        int simulationDistance = Math.Max(SimulationDistance.GetSimulationDistance(((GraphicsSettingInt)8192).GetRange().m_maxValue).TotalSimulationDistance,
            ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance);
        float measuredRadius = 0f;
        foreach (string id in RoomAssets.LoadedRooms)
        {
            GameObject prefab = RoomAssets.GetPrefab(id);
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null) IncludeBounds(prefab.transform, filter.transform, filter.sharedMesh.bounds, ref measuredRadius);
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                Bounds bounds;
                switch (collider)
                {
                    case BoxCollider value: bounds = new Bounds(value.center, value.size); break;
                    case MeshCollider value when value.sharedMesh != null: bounds = value.sharedMesh.bounds; break;
                    // A MeshCollider without a mesh is skipped. Any other unlisted collider type
                    // throws, so unmeasured geometry cannot shrink the reservation.
                    case MeshCollider _: continue;
                    case SphereCollider value: bounds = new Bounds(value.center, Vector3.one * value.radius * 2f); break;
                    case CapsuleCollider value:
                        Vector3 size = Vector3.one * value.radius * 2f;
                        // For a capsule, every axis gets the diameter, and the axis along its
                        // direction gets the height if that is larger.
                        size[value.direction] = Mathf.Max(size[value.direction], value.height);
                        bounds = new Bounds(value.center, size); break;
                    default: throw new InvalidOperationException("Unsupported room collider: " + collider.GetType().Name);
                }
                IncludeBounds(prefab.transform, collider.transform, bounds, ref measuredRadius);
            }
        }
        if (measuredRadius <= 0f) throw new InvalidOperationException("Room bounds are unavailable.");
        // Rounded up to a multiple of 64. With a measured extent of 100 and a simulation distance
        // of 4: 100 + 12 + 320 + 64 = 496, which becomes 512.
        reservedRadius = Mathf.Ceil((measuredRadius + 12f + (simulationDistance + 1) * 64f + 64f) / 64f) * 64f;
        // With a world radius of 10500 and a reserved radius of 512, the first ring sits at 11012,
        // rounded up to 11072.
        float shell = Mathf.Ceil((WorldRadius() + reservedRadius) / 64f) * 64f;
        if (world != ZDOMan.instance)
        {
            world = ZDOMan.instance; occupied.Clear();
            occupied.AddRange(world.m_objectsByID.Values.Where(EncounterController.IsController));
        }
        // Drops records that are invalid or are no longer the manager's current record for their
        // ID.
        occupied.RemoveAll(record => !record.IsValid() || world.GetZDO(record.m_uid) != record);
        int tested = 0;
        // The search stops after 4096 candidates in total, across all rings.
        for (int ring = 0; tested < 4096; ring++)
        {
            // Rings are two reserved radii apart, so circles in neighbouring rings do not overlap.
            float radius = shell + ring * reservedRadius * 2f;
            // Slots sit at least two reserved radii apart along the chord. With 512 and 11072, π
            // divided by asin(0.0462) is about 67.9, which gives 67 slots.
            int count = Mathf.Max(1, Mathf.FloorToInt(Mathf.PI / Mathf.Asin(reservedRadius / radius)));
            for (int slot = 0; slot < count && tested++ < 4096; slot++)
            {
                float angle = slot * Mathf.PI * 2f / count;
                Vector3 candidate = new Vector3(radius * Mathf.Cos(angle), 5000f, radius * Mathf.Sin(angle));
                if (!FitsSaveGrid(candidate, reservedRadius)) continue;
                float minimum = reservedRadius;
                // The required gap is the sum of both radii. If the other controller has no stored
                // radius, this one's radius is used for it.
                if (occupied.All(record => Utils.DistanceXZ(candidate, record.GetPosition()) >= minimum + record.GetFloat(RadiusKey, minimum))) return candidate;
            }
        }
        throw new InvalidOperationException("No separated encounter position fits the world's save grid.");
    }

    /// <summary>
    /// Checks the four corners of the reserved square. Each corner's 64-unit cell must fit in a
    /// short and come back unchanged from a round trip through ZoneSystem's sector index.
    /// </summary>
    private static bool FitsSaveGrid(Vector3 position, float radius)
    {
        for (int index = 0; index < 4; index++)
        {
            int x = Mathf.FloorToInt((position.x + ((index & 1) == 0 ? -radius : radius) + 32f) / 64f);
            int y = Mathf.FloorToInt((position.z + ((index & 2) == 0 ? -radius : radius) + 32f) / 64f);
            if (x < short.MinValue || x > short.MaxValue || y < short.MinValue || y > short.MaxValue) return false;
            Vector2s sector = ZoneSystem.IndexToSector(ZoneSystem.SectorToIndex(x, y).Sector);
            if (sector.x != x || sector.y != y) return false;
        }
        return true;
    }

    private static void IncludeBounds(Transform root, Transform child, Bounds bounds, ref float radius)
    {
        // Maps the eight box corners from child space into the root's local space and grows the
        // radius to the largest horizontal distance from the root's origin.
        for (int index = 0; index < 8; index++)
        {
            Vector3 point = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((index & 1) == 0 ? -1 : 1, (index & 2) == 0 ? -1 : 1, (index & 4) == 0 ? -1 : 1));
            point = root.InverseTransformPoint(child.TransformPoint(point));
            radius = Mathf.Max(radius, new Vector2(point.x, point.z).magnitude);
        }
    }
}
