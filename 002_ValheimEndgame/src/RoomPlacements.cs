/*
 * Turns a room's authored hazard anchors into lists of hazard and totem positions, with one lazily
 * added component per room. PrepareHazards runs Prepare once. Prepare builds requests from the
 * tablet effects and snaps anchors to the floor. It then fills each request's minimum from
 * authored anchors, falling back to generated ring samples, and after that tops each request up
 * towards its maximum from authored anchors alone. Every pick stays at least MinimumSpacing from
 * all earlier picks. Results become child Transforms keyed by request path and are read back
 * through Get, while EventCandidates offers further floor sites clear of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>Room-specific hazard and totem coordinates loaded from the bundle.</summary>
internal sealed class RoomPlacements : MonoBehaviour
{
    /// <summary>
    /// Set only after Prepare returns, so a repeat call is skipped; running Prepare twice would
    /// make markers.Add throw on duplicate family keys.
    /// </summary>
    private bool prepared;
    /// <summary>
    /// Compared squared (4) against sqrMagnitude, so it is a full 3D distance in metres.
    /// </summary>
    private const float MinimumSpacing = 2f;
    /// <summary>
    /// Rings lie at 2.5, 5, … 20 metres from each origin, with 12 samples per ring, giving up to 96
    /// samples per origin.
    /// </summary>
    private const float GeneratedRingStep = 2.5f;
    private const int GeneratedRings = 8;
    private const int GeneratedSamplesPerRing = 12;
    /// <summary>
    /// Horizontal distance that generated positions must keep from creature spawns, entrance and
    /// exit.
    /// </summary>
    private const float Clearance = 4f;
    /// <summary>
    /// Filled only for requested paths, so a family whose effect is off has no key at all.
    /// </summary>
    private readonly Dictionary<string, Transform[]> markers = new();

    /// <summary>
    /// Reuses the component already on the room or adds one; if validation or Prepare throws,
    /// prepared stays false and the next call retries.
    /// </summary>
    internal static void PrepareHazards(GameObject room, TabletEffects effects)
    {
        RoomPlacements placements = room.GetComponent<RoomPlacements>() ?? room.AddComponent<RoomPlacements>();
        if (placements.prepared) return;
        EndgameRoom definition = room.GetComponent<EndgameRoom>();
        definition.ValidateReferences();
        placements.Prepare(definition, effects);
        placements.prepared = true;
    }

    /// <summary>
    /// Throws both for an unprepared room and for any family that was never requested by the
    /// tablet.
    /// </summary>
    internal Transform[] Get(string path)
    {
        if (!markers.TryGetValue(path, out Transform[] found)) throw new InvalidOperationException($"Room hazard positions were not prepared for {path}");
        return found;
    }

    private void Prepare(EndgameRoom definition, TabletEffects effects)
    {
        // A working copy; anchors are removed as they are used, so each authored anchor serves at
        // most one position.
        List<Transform> available = definition.HazardSpawns.ToList();
        List<(string Path, int Minimum, int Maximum)> requests = new();
        // Hazard families ask for at least 1 and at most 8 positions.
        void Add(bool enabled, string path, int minimum = 1, int maximum = 8) { if (enabled) requests.Add((path, minimum, maximum)); }
        // Totems ask for an exact count (minimum equals maximum); a count of 0 adds no request.
        void Totems(bool enabled, string kind, string path) { int count = effects.TotemCount(enabled, kind); Add(count > 0, path, count, count); }
        Add(effects.BearTraps, "HazardPositions/BearTraps");
        Add(effects.Ballistae, "HazardPositions/Ballistae");
        Add(effects.Tentacles, "HazardPositions/Tentacles");
        Add(effects.BroodPods, "HazardPositions/BroodPods");
        Add(effects.Roots, "HazardPositions/Roots");
        Totems(effects.SlowTotems, "movement", "TotemPositions/Movement");
        Totems(effects.AttackSlowTotems, "attack", "TotemPositions/Attack");
        Totems(effects.EitrTotems, "eitr", "TotemPositions/Eitr");
        Totems(effects.HealthTotems, "health", "TotemPositions/Health");
        Totems(effects.ProtectionTotems, "protection", "TotemPositions/Protection");
        Totems(effects.FrostTotems, "frost", "TotemPositions/Frost");
        Totems(effects.FireTotems, "flame", "TotemPositions/Fire");
        Totems(effects.FireballTotems, "fireball", "TotemPositions/Fireball");
        Totems(effects.IceShardTotems, "iceshard", "TotemPositions/IceShard");
        Totems(effects.MistileTotems, "mistile", "TotemPositions/Mistile");
        // Holds only anchors whose floor point was found, and stays empty when nothing is
        // requested.
        Dictionary<Transform, Vector3> positions = new();
        if (requests.Count > 0)
            foreach (Transform anchor in available)
                if (RoomFloor.Find(gameObject, anchor.position, out Vector3 floor)) positions.Add(anchor, floor);
        Dictionary<string, List<(Vector3, Quaternion)>> assigned = requests.ToDictionary(request => request.Path, _ => new List<(Vector3, Quaternion)>());
        List<Vector3> selectedPositions = new();
        IEnumerator<(Transform Transform, Vector3 Position)> generated = null;
        int generatedCount = 0;
        // Checks a candidate against every position chosen so far in all families, not just its
        // own.
        bool IsSpaced(Vector3 position)
        {
            if (!selectedPositions.All(selected => (selected - position).sqrMagnitude >= MinimumSpacing * MinimumSpacing)) return false;
            return true;
        }
        bool TrySurvey((string Path, int Minimum, int Maximum) request)
        {
            // Takes the first spaced anchor in authored order, so earlier requests claim anchors
            // first.
            Transform candidate = available.FirstOrDefault(item => positions.TryGetValue(item, out Vector3 position) && IsSpaced(position));
            if (candidate == null) return false;
            available.Remove(candidate);
            assigned[request.Path].Add((positions[candidate], candidate.rotation));
            selectedPositions.Add(positions[candidate]);
            return true;
        }
        bool TryGenerated((string Path, int Minimum, int Maximum) request)
        {
            // Created on first need and shared by all requests, so samples already consumed or
            // rejected are never offered again.
            generated ??= GenerateFloorPositions(definition).GetEnumerator();
            while (generated.MoveNext())
            {
                var item = generated.Current;
                if (!IsSpaced(item.Position)) continue;
                assigned[request.Path].Add((item.Position, item.Transform.rotation));
                selectedPositions.Add(item.Position);
                generatedCount++;
                return true;
            }
            return false;
        }
        List<string> shortages = new();
        // Each request's minimum is filled before the next request starts. On the first failure
        // the shortage is recorded and that request stops, e.g. a fire totem count of 3 with two
        // placed records "TotemPositions/Fire 2/3". Once the generator is exhausted, every later
        // request that also lacks authored anchors fails.
        foreach ((string path, int minimum, int maximum) in requests)
            for (int index = 0; index < minimum; index++)
                if (!TrySurvey((path, minimum, maximum)) && !TryGenerated((path, minimum, maximum)))
                {
                    shortages.Add($"{path} {assigned[path].Count}/{minimum}");
                    break;
                }
        generated?.Dispose();
        bool added;
        // Round-robin top-up: each pass gives every request under its maximum at most one more
        // authored anchor, and the loop ends after a pass that adds nothing.
        do
        {
            added = false;
            foreach ((string path, int minimum, int maximum) in requests)
                if (assigned[path].Count < maximum && TrySurvey((path, minimum, maximum))) added = true;
        } while (added);
        int required = requests.Sum(request => request.Minimum);
        if (generatedCount > 0)
            Debug.LogWarning($"[Valheim Endgame] Room {definition.RoomId} authors {definition.HazardSpawns.Length} hazard " +
                             $"position(s); this tablet requires {required}. Added {generatedCount} generated floor position(s).");
        if (shortages.Count > 0)
            Debug.LogError($"[Valheim Endgame] Room {definition.RoomId} has too few safe hazard positions at least " +
                           $"{MinimumSpacing:0} metres apart. Placed fewer than required: {string.Join(", ", shortages)}.");
        // Positions are world space, so each marker is parented first and then placed with world
        // coordinates.
        foreach (KeyValuePair<string, List<(Vector3, Quaternion)>> family in assigned)
        {
            List<Transform> selected = new();
            foreach ((Vector3 position, Quaternion rotation) in family.Value)
            {
                Transform item = new GameObject("Hazard position").transform;
                item.SetParent(transform, false);
                item.SetPositionAndRotation(position, rotation);
                selected.Add(item);
            }
            markers.Add(family.Key, selected.ToArray());
        }
    }

    /// <summary>
    /// Distance on the XZ plane only, ignoring height.
    /// </summary>
    private static float Horizontal(Vector3 offset) => new Vector2(offset.x, offset.z).magnitude;

    /// <summary>
    /// Yields authored event markers first and then generated floor positions, skipping any within
    /// MinimumSpacing of a hazard or totem marker. A null EventMarkers array counts as empty, and
    /// the occupied snapshot is taken when enumeration starts.
    /// </summary>
    internal IEnumerable<(Vector3 Position, Quaternion Rotation)> EventCandidates()
    {
        EndgameRoom room = GetComponent<EndgameRoom>();
        Vector3[] occupied = markers.Values.SelectMany(points => points).Select(point => point.position).ToArray();
        bool AtSite(Vector3 position) => occupied.All(point => (point - position).sqrMagnitude >= MinimumSpacing * MinimumSpacing);
        foreach (Transform anchor in room.EventMarkers ?? Array.Empty<Transform>())
            if (anchor != null && RoomFloor.Find(gameObject, anchor.position, out Vector3 position) && AtSite(position))
                yield return (position, anchor.rotation);
        foreach ((Transform anchor, Vector3 position) in GenerateFloorPositions(room))
            if (AtSite(position)) yield return (position, anchor.rotation);
    }

    /// <summary>
    /// Samples rings around the floor point of every distinct non-null creature spawn, hazard
    /// spawn, entrance and exit. The loop order is ring, then sample, then origin, so all nearer
    /// rings come out before any farther one. Each sample must land on the exact floor, inside the
    /// room bounds, clear of spawns and doors, and in line of sight of its origin.
    /// </summary>
    private IEnumerable<(Transform Transform, Vector3 Position)> GenerateFloorPositions(EndgameRoom definition)
    {
        List<Transform> anchors = definition.CreatureSpawns.Concat(definition.HazardSpawns)
            .Append(definition.Entrance).Append(definition.Exit).Where(anchor => anchor != null).Distinct().ToList();
        Bounds bounds = definition.BoundsAt(transform.position);
        Vector3[] keepClear = definition.CreatureSpawns.Where(spawn => spawn != null).Select(spawn => spawn.position)
            .Append(definition.Entrance.position).Append(definition.Exit.position).ToArray();
        List<(Transform Anchor, Vector3 Position)> origins = new();
        foreach (Transform anchor in anchors)
            if (RoomFloor.Find(gameObject, anchor.position, out Vector3 floor)) origins.Add((anchor, floor));
        for (int ring = 1; ring <= GeneratedRings; ring++)
            for (int sample = 0; sample < GeneratedSamplesPerRing; sample++)
                foreach ((Transform anchor, Vector3 origin) in origins)
                {
                    // Stagger alternating rings so added hazards form a dense mesh, not bundled rings.
                    float angle = (sample + ring % 2 * 0.5f) * 2f * Mathf.PI / GeneratedSamplesPerRing;
                    Vector3 requested = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                        * ring * GeneratedRingStep;
                    if (!RoomFloor.FindExact(gameObject, requested, out Vector3 position) || !bounds.Contains(position) ||
                        keepClear.Any(point => Horizontal(point - position) < Clearance)) continue;
                    if (Physics.Linecast(origin + Vector3.up, position + Vector3.up, RoomFloor.Mask, QueryTriggerInteraction.Ignore)) continue;
                    yield return (anchor, position);
                }
    }
}
