/*
 * Context for one event on one stage, passed to BuildStage. SpawnOnce places an event object at
 * most once per event slot, key and room in a run, using a saved flag and the object's own tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class EventStage(
    RoomRun run,
    GameObject geometry,
    EventSnapshot snapshot,
    EventPositions positions)
{
    private readonly EventPositions positions = positions;

    internal RoomRun Run { get; } = run;
    internal GameObject Geometry { get; } = geometry;
    internal EventSnapshot Snapshot { get; } = snapshot;
    internal int RoomIndex => Run.RoomIndex;
    internal IReadOnlyDictionary<string, string> Parameters => Snapshot.Parameters;

    internal bool SpawnOnce(string key, string prefabName,
        Action<GameObject>? configure = null)
    {
        // Event "buff_shrine", slot 0, key "shrine1" in room 2 gives
        // "Event/buff_shrine/0/shrine1/Room/2".
        string slot = $"Event/{Snapshot.Id}/{Snapshot.Slot}/{key}/Room/{RoomIndex}";
        string hazardFlag = "VE_Hazard_" + slot;
        // A flag equal to this RunId means the object was already spawned or adopted in this run;
        // a flag left by another run does not match.
        if (Run.HazardData.GetString(hazardFlag, "") == Run.RunId)
        {
            return false;
        }
        // Without the flag, an object already tagged with this run and slot is adopted: it is
        // registered as an objective again and flagged, not spawned a second time.
        ZDO? existing = Run.ActiveRoomRecords().FirstOrDefault(z =>
            z.GetString("VE_Encounter", "") == Run.RunId
            && z.GetString("VE_HazardSlot", "") == slot);
        if (existing != null)
        {
            Run.RegisterObjective(existing, Snapshot, RoomIndex, key);
            Run.SaveEventFlag(hazardFlag);
            return false;
        }
        // Existing placed objects are reserved before a free position is taken; if none is left,
        // the build throws with the room's name.
        positions.AvoidPlaced(Run);
        if (!positions.Take(Geometry, out Vector3 point, out Quaternion rotation))
        {
            throw new InvalidOperationException(
                $"Room {RoomLayout.Room(Run.SavedData, RoomIndex)} has no free event position.");
        }
        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName)
            ?? throw new InvalidOperationException("Event prefab unavailable: " + prefabName);
        GameObject instance = UnityEngine.Object.Instantiate(prefab, point, rotation);
        ZDO data = instance.GetComponent<ZNetView>().GetZDO();
        // The object is tagged and registered before configure runs and flagged only after it, so
        // if configure throws, a later call can find the tagged object rather than depend on the
        // flag.
        RoomHazards.Tag(data, Run, slot);
        Run.RegisterObjective(data, Snapshot, RoomIndex, key);
        configure?.Invoke(instance);
        Run.SaveEventFlag(hazardFlag);
        return true;
    }
}
