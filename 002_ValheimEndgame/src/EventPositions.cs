/*
 * Hands out encounter-event spawn points inside one room and caches the decoded event snapshots of
 * that room's record. AvoidPlaced seeds the taken list once with event hazards already placed for
 * the current run. Take then steps through the room's candidate sequence, resuming where the
 * previous call stopped, and keeps each accepted point at least Spacing apart from every earlier
 * one. The shared enumerator is disposed when the component is destroyed.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>One authored encounter-event position set per loaded room.</summary>
internal sealed class EventPositions : MonoBehaviour
{
    private const float Spacing = 2f;
    private readonly List<Vector3> taken = new List<Vector3>();
    private IEnumerator<(Vector3 Position, Quaternion Rotation)> candidates;
    private string snapshotSource = "";
    private List<EventSnapshot> snapshots = new List<EventSnapshot>();
    private bool placedAvoided;

    internal List<EventSnapshot> Snapshots(ZDO record)
    {
        string source = record.GetString("VE_Room_Events", "");
        // The raw event string is the cache key: while it is unchanged, the same list object is
        // returned without reading the record again.
        if (source == snapshotSource) return snapshots;
        snapshots = EncounterEvents.Read(record);
        snapshotSource = source;
        return snapshots;
    }

    internal void AvoidPlaced(RoomRun run)
    {
        if (placedAvoided) return;
        placedAvoided = true;
        foreach (ZDO record in run.ActiveRoomRecords())
            if (record.GetString("VE_Encounter", "") == run.RunId && record.GetString("VE_HazardSlot", "").StartsWith("Event/", StringComparison.Ordinal))
                taken.Add(record.GetPosition());
    }

    internal bool Take(GameObject room, out Vector3 position, out Quaternion rotation)
    {
        // The enumerator is created on the first call only, so the room passed to later calls is
        // ignored and exhausted candidates are never revisited.
        candidates ??= room.GetComponent<RoomPlacements>().EventCandidates().GetEnumerator();
        while (candidates.MoveNext())
        {
            (Vector3 candidate, Quaternion candidateRotation) = candidates.Current;
            // Squared distances are compared against 2 × 2 = 4, so a candidate 1.5 units from a
            // taken point is skipped and one 2 units away is accepted.
            if (taken.Any(point => (point - candidate).sqrMagnitude < Spacing * Spacing)) continue;
            // The unlifted candidate is recorded, so spacing checks ignore the 0.05 lift applied
            // below.
            taken.Add(candidate);
            position = candidate + Vector3.up * 0.05f;
            rotation = candidateRotation;
            return true;
        }
        position = default;
        rotation = Quaternion.identity;
        return false;
    }

    private void OnDestroy() => candidates?.Dispose();
}
