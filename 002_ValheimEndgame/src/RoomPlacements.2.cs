/*
 * Picks hazard and totem marker positions inside a room for the hazards a tablet enables.
 * PrepareHazards attaches or reuses the component and runs Prepare once; Get then returns the
 * markers for a path and throws when none exist. Prepare snaps each HazardSpawns point to the
 * floor, gives each request its minimum count first and then tops requests up in turns toward
 * their maximum, keeping every chosen point at least 2 m from all others. Chosen points become new
 * child transforms, so the room's own spawn markers stay unchanged.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal sealed class RoomPlacements : MonoBehaviour
{
    private readonly Dictionary<string, Transform[]> markers = new();
    private bool prepared;

    internal static void PrepareHazards(GameObject room, TabletEffects effects)
    {
        // The prepared flag makes later calls a no-op; running Prepare again would Add the same
        // paths to markers and throw.
        var placements = room.GetComponent<RoomPlacements>() ?? room.AddComponent<RoomPlacements>();
        if (placements.prepared) return;
        var definition = room.GetComponent<EndgameRoom>();
        definition.ValidateReferences();
        placements.Prepare(definition, effects);
        placements.prepared = true;
    }

    internal Transform[] Get(string path)
    {
        if (!markers.TryGetValue(path, out var points) || points.Length == 0)
            throw new InvalidOperationException("Room hazard positions missing: " + path);
        return points;
    }

    private void Prepare(EndgameRoom definition, TabletEffects effects)
    {
        // Squared distance, so 4 means 2 m.
        const int minDistanceSq = 4;
        var available = definition.HazardSpawns.ToList();
        var requests = new List<(string path, int min, int max, int quadrant)>();
        // Defaults allow 1 to 8 points; quadrant -1 means any quadrant.
        void Request(bool enabled, string path, int minimum = 1, int maximum = 8, int quadrant = -1)
        {
            if (enabled) requests.Add((path, minimum, maximum, quadrant));
        }

        Request(effects.BearTraps, "HazardPositions/BearTraps");
        Request(effects.Ballistae, "HazardPositions/Ballistae");
        Request(effects.Tentacles, "HazardPositions/Tentacles");
        Request(effects.BroodPods, "HazardPositions/BroodPods");
        Request(effects.Roots, "HazardPositions/Roots");
        Request(effects.BurningGround, "HazardPositions/BurningGround");
        Request(effects.SlowTotems, "TotemPositions/Movement", 1, 1);
        Request(effects.AttackSlowTotems, "TotemPositions/Attack", 1, 1);
        Request(effects.EitrTotems, "TotemPositions/Eitr", 1, 1);
        Request(effects.HealthTotems, "TotemPositions/Health", 1, 1);
        Request(effects.ProtectionTotems, "TotemPositions/Protection", 1, 1);
        Request(effects.FrostTotems, "TotemPositions/Frost", 1, 1);
        Request(effects.MistTotems, "TotemPositions/Mist", 1, 1);
        // Fire gets one request per quadrant, each needing 1 to 4 points inside that quadrant.
        for (var quadrant = 0; quadrant < 4; ++quadrant)
            Request(effects.FireQuadrants, "FireQuadrants/" + quadrant, 1, 4, quadrant);
        var positions = new Dictionary<Transform, Vector3>();
        // Only spawn points where RoomFloor.Find succeeds become candidates; others can never be
        // assigned.
        if (requests.Count > 0)
            foreach (var point in available)
                if (RoomFloor.Find(gameObject, point.position, out var floor))
                    positions.Add(point, floor);
        var assigned = requests.ToDictionary(request => request.path, _ => new List<Transform>());
        var selectedPositions = new List<Vector3>();

        bool Assign((string path, int min, int max, int quadrant) request)
        {
            // Takes the first candidate in spawn order that has a floor position, lies in the
            // requested quadrant of room-local space and is at least 2 m from every point chosen
            // so far.
            var point = available.FirstOrDefault(candidate => positions.TryGetValue(candidate, out var position) &&
                (request.quadrant < 0 || Quadrant(transform.InverseTransformPoint(position)) == request.quadrant) &&
                selectedPositions.All(selected => (selected - position).sqrMagnitude >= minDistanceSq));
            if (point == null) return false;
            available.Remove(point);
            assigned[request.path].Add(point);
            selectedPositions.Add(positions[point]);
            return true;
        }

        // Descending quadrant puts the quadrant-bound requests (3 to 0) before the unrestricted
        // ones (-1), so an unrestricted hazard cannot take the only points a quadrant has.
        foreach (var request in requests.OrderByDescending(request => request.quadrant))
            for (var count = 0; count < request.min; ++count)
            {
                if (Assign(request)) continue;
                // A minimum that cannot be met aborts Prepare, so PrepareHazards leaves prepared
                // false and no markers are stored.
                throw new InvalidOperationException("Not enough safe hazard positions at least 2 metres apart for " + request.path + ".");
            }
        bool assignedCandidate;
        // Each pass gives every request at most one more point and stops after a pass adds none;
        // with two open requests and 5 points left they alternate 3 and 2.
        do
        {
            assignedCandidate = false;
            foreach (var request in requests)
            {
                if (assigned[request.path].Count >= request.max || !Assign(request)) continue;
                assignedCandidate = true;
            }
        } while (assignedCandidate);
        foreach (var pair in assigned)
        {
            var points = new List<Transform>();
            foreach (var source in pair.Value)
            {
                // Markers sit at the floor-snapped position with the spawn point's rotation and
                // are parented to the room so they move with it.
                var marker = new GameObject("Hazard position").transform;
                marker.SetParent(transform, false);
                marker.SetPositionAndRotation(positions[source], source.rotation);
                points.Add(marker);
            }
            markers.Add(pair.Key, points.ToArray());
        }
    }

    /// <summary>
    /// Room-local quadrants: z &gt;= 0 with x &gt;= 0 is 0, x &lt; 0 is 1; z &lt; 0 with x &lt; 0
    /// is 2, otherwise 3, so (1, 0, -2) is quadrant 3.
    /// </summary>
    private static int Quadrant(Vector3 position)
    {
        if (position.z >= 0) return position.x >= 0 ? 0 : 1;
        return position.x < 0 ? 2 : 3;
    }
}
