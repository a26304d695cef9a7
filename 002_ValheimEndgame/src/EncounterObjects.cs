/*
 * Keeps a server-side index from each encounter run string to the ZDOIDs of objects whose
 * "VE_Encounter" string carries that run, so one run's objects can be found without scanning the
 * world. Harmony postfixes on ZDO.Set(int, string) and ZDO.Deserialize feed Track, and a prefix on
 * ZDO.Reset removes the record first. Reset binds the index to one ZDOMan, and Ready gates every
 * operation: on a client, or after the manager changes, Track does nothing and Records throws.
 * Records rechecks each stored id against the live ZDO and repairs entries whose tag no longer
 * matches.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame
{
    // Keep one live reference for every tagged encounter object instead of
    // querying whole regions.
    internal static class EncounterObjects
    {
        private const string Tag = "VE_Encounter";
        /// <summary>
        /// Compared with the hash passed to ZDO.Set, so only writes of this key cause reindexing.
        /// </summary>
        private static readonly int TagHash = Tag.GetStableHashCode();
        /// <summary>
        /// Run string to member ids, compared ordinally; holds only runs that still have at least
        /// one member.
        /// </summary>
        private static readonly Dictionary<string, HashSet<ZDOID>> runs =
            new Dictionary<string, HashSet<ZDOID>>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map from id to the exact ZDO instance and the run it was filed under, so Remove
        /// can find the right set even after the record's tag has changed.
        /// </summary>
        private static readonly Dictionary<ZDOID, (ZDO Record, string Run)> members =
            new Dictionary<ZDOID, (ZDO, string)>();
        private static ZDOMan world;
        internal static bool Available => Ready;

        /// <summary>
        /// Requires the bound manager to be the current ZDOMan.instance, so an index built for a
        /// previous world stays inert until Reset rebinds it.
        /// </summary>
        private static bool Ready =>
            world != null && world == ZDOMan.instance
            && ZNet.instance != null && ZNet.instance.IsServer();

        internal static void Clear()
        {
            world = null;
            runs.Clear();
            members.Clear();
        }

        internal static void Reset(ZDOMan manager)
        {
            // Clearing before binding guarantees no entry from the previous manager survives.
            Clear();
            world = manager;
        }

        // The ZDO already carries the canonical relationship. Keep a bounded set so
        // cleanup is one member's cost, never a region query. Tracking is server
        // metadata only.
        internal static void Track(ZDO record)
        {
            // Save clones are ignored, and only the instance the manager returns for that uid is
            // indexed, so another object sharing the uid cannot replace the live one.
            if (record.SaveClone || !Ready || world.GetZDO(record.m_uid) != record) return;
            var run = record.GetString(Tag);
            // A record already filed under the same run as the same instance is left alone;
            // otherwise its old entry is removed first, so a record sits in at most one run set.
            if (members.TryGetValue(record.m_uid, out var previous))
            {
                if (previous.Run == run && ReferenceEquals(previous.Record, record)) return;
                Remove(previous.Record);
            }
            // An empty tag means the record has left every run; it is removed above and not
            // refiled.
            if (run.Length == 0) return;
            if (!runs.TryGetValue(run, out var uids)) runs.Add(run, uids = new HashSet<ZDOID>());
            uids.Add(record.m_uid);
            members[record.m_uid] = (record, run);
        }

        private static void Remove(ZDO record)
        {
            // Removes only when the stored reference is this very instance; a different ZDO with
            // the same uid leaves the entry untouched.
            if (!members.TryGetValue(record.m_uid, out var member) || member.Record != record)
                return;
            members.Remove(record.m_uid);
            var ids = runs[member.Run];
            ids.Remove(record.m_uid);
            if (ids.Count == 0) runs.Remove(member.Run);
        }

        internal static ZDO[] Records(string run)
        {
            // Throws instead of returning an empty array, so callers cannot mistake an unbuilt
            // index for a run with no objects.
            if (!Ready) throw new InvalidOperationException("Saved encounter objects have not been indexed for this world.");
            if (string.IsNullOrEmpty(run)) throw new InvalidOperationException("Encounter identity is missing.");
            if (!runs.TryGetValue(run, out var uids)) return Array.Empty<ZDO>();
            var records = new List<ZDO>();
            // Iterates a copy because Remove and Track below can modify this set during the loop.
            foreach (var uid in uids.ToArray())
            {
                var record = world.GetZDO(uid);
                if (record != null && record.IsValid() && record.GetString(Tag) == run)
                {
                    records.Add(record);
                    continue;
                }
                // If the live record is gone or now carries another tag, its entry is dropped. A
                // still-valid record is then tracked again under whatever run it now holds, or
                // left out if its tag is empty.
                if (members.TryGetValue(uid, out var stale))
                {
                    Remove(stale.Record);
                    if (record != null && record.IsValid()) Track(record);
                }
            }
            return records.ToArray();
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(string) })]
        [HarmonyPostfix]
        private static void TagChanged(ZDO __instance, int hash)
        {
            // The patched overload runs for every string key, so only writes to the encounter tag
            // are tracked.
            if (hash == TagHash) Track(__instance);
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
        [HarmonyPostfix]
        private static void Received(ZDO __instance) { Track(__instance); }

        /// <summary>
        /// A prefix, so Remove sees the record before ZDO.Reset runs on it.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Reset))]
        [HarmonyPrefix]
        private static void Released(ZDO __instance)
        {
            if (!__instance.SaveClone) Remove(__instance);
        }
    }
}
