/*
 * Connects encounter records to rooms and run IDs. LoadedOwner maps a record's run ID to a
 * networked loaded RoomRun. AssignCreature gives a record a random ID once and keeps it. Owner
 * finds the record that holds a run's room state and caches its ID for as long as the same ZDOMan
 * instance is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimEndgame;

internal static class EncounterIdentity
{
    internal const string CreatureKey = "VE_EncounterCreature";
    private static ZDOMan manager;
    /// <summary>
    /// Maps run ID to record ID. It is cleared whenever ZDOMan.instance changes, so entries from an
    /// earlier world never resolve in a new one.
    /// </summary>
    private static readonly Dictionary<string, ZDOID> owners = new();

    internal static RoomRun LoadedOwner(ZDO record)
    {
        string run = record.GetString("VE_Encounter");
        return run.Length == 0 ? null : RoomRun.Loaded.FirstOrDefault(room => room.NetworkId != ZDOID.None && room.RunId == run);
    }

    internal static string AssignCreature(ZDO record)
    {
        string id = record.GetString(CreatureKey);
        if (id.Length != 0) return id;
        // The "N" format gives 32 hex digits with no dashes.
        id = Guid.NewGuid().ToString("N");
        record.Set(CreatureKey, id);
        return id;
    }

    internal static ZDO Owner(string run)
    {
        if (string.IsNullOrEmpty(run) || ZDOMan.instance == null) return null;
        if (manager != ZDOMan.instance) { owners.Clear(); manager = ZDOMan.instance; }
        if (owners.TryGetValue(run, out ZDOID id))
        {
            ZDO record = manager.GetZDO(id);
            // A cached ID is trusted only if its record still exists and still carries the same
            // run ID. Otherwise the entry is dropped and the lookup is redone.
            if (record != null && record.GetString("VE_Room_RunId") == run) return record;
            owners.Remove(run);
        }
        // Prefers a loaded, networked room's HazardData and falls back to scanning every record. A
        // null HazardData also falls through to the scan. A miss is not cached, so the next call
        // scans again.
        ZDO resolved = RoomRun.Loaded.FirstOrDefault(room => room.NetworkId != ZDOID.None && room.RunId == run)?.HazardData ??
            manager.m_objectsByID.Values.FirstOrDefault(record => record.GetString("VE_Room_RunId") == run);
        if (resolved != null) owners[run] = resolved.m_uid;
        return resolved;
    }
}
