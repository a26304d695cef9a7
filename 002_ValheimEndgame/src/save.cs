/*
 * Defines the persistent controller prefab that carries an encounter's RoomRun, and the world-load
 * pass that reattaches saved controllers to the altars that started them. ReconnectSavedEncounters
 * clears altar links and rebuilds the EncounterObjects, PlayerDataCleanup and EncounterPlacement
 * indexes from every loaded ZDO. It then relinks each controller whose altar identity is shared by
 * exactly one controller and one altar, and closes flagged altars whose controller is gone.
 * EncounterIdentity maps run strings to the loaded RoomRun or the ZDO holding that run id, caching
 * ids per ZDOMan.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class EncounterController : MonoBehaviour
    {
        internal const string PrefabName = "VE_EncounterController";
        internal const string AltarKey = "VE_SourceAltar";
        internal const string LinkKey = PrefabName;
        internal const string PendingKey = "VE_PendingController";
        internal const string ReturnKey = "VE_ReturnPosition";
        internal const string ReturnRotationKey = "VE_ReturnRotation";
        internal const string RecoveryKey = "VE_RecoveryPosition";
        internal const string MapKey = "VE_ExteriorPosition";
        internal const string SourceIdentityKey = "VE_AltarIdentity";
        internal const string ClosureReadyKey = "VE_ClosureReady";

        /// <summary>
        /// Returns early when the prefab already exists, so it can be called repeatedly. The empty
        /// prefab loses its collider and mesh components, leaving an invisible networked object,
        /// and m_persistent keeps it in the save.
        /// </summary>
        internal static void Register()
        {
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
            var controller = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            DestroyImmediate(controller.GetComponent<Collider>());
            DestroyImmediate(controller.GetComponent<MeshRenderer>());
            DestroyImmediate(controller.GetComponent<MeshFilter>());
            controller.GetComponent<ZNetView>().m_persistent = true;
            controller.AddComponent<EncounterController>();
            controller.AddComponent<RoomRun>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(controller, false));
        }

        internal static bool IsController(ZDO record)
        {
            return record.GetPrefab() == PrefabName.GetStableHashCode();
        }

        // Saved controllers are matched to their source altars by the shared altar
        // identity, and the altar's controller link is rebuilt from that match.
        internal static void ReconnectSavedEncounters()
        {
            PlayerDataCleanup.ClearSavedRuns();
            // Altars are records that are not controllers, carry a non-empty altar identity and
            // pass IsAltar; they are grouped by that identity.
            var interrupted = ZDOMan.instance.m_objectsByID.Values
                .Where(record => !IsController(record)
                    && record.GetString(SourceIdentityKey).Length != 0
                    && IsAltar(record))
                .GroupBy(record => record.GetString(SourceIdentityKey))
                .ToDictionary(group => group.Key, group => group.ToArray());
            // Every such altar loses its links first, so only matches made below restore them.
            foreach (var record in interrupted.Values.SelectMany(records => records))
            {
                record.Set(LinkKey, ZDOID.None);
                record.Set(PendingKey, ZDOID.None);
            }
            var controllers = new List<ZDO>();
            // Reset must precede the Track calls, because Track does nothing until the index is
            // bound to this manager.
            EncounterObjects.Reset(ZDOMan.instance);
            foreach (var record in ZDOMan.instance.m_objectsByID.Values)
            {
                EncounterObjects.Track(record);
                PlayerDataCleanup.RememberSavedRun(record);
                if (IsController(record)) controllers.Add(record);
            }
            // Called only after every record has been passed to RememberSavedRun.
            PlayerDataCleanup.SavedRunsReady();
            EncounterPlacement.Reset(ZDOMan.instance, controllers);
            foreach (var group in controllers.GroupBy(record =>
                record.GetString(SourceIdentityKey)))
            {
                var matches = group.ToArray();
                // AltarKey is cleared on every controller in the group, so any controller left
                // unresolved ends with no altar. Controllers with an empty identity form a group
                // that has no altar entry.
                foreach (var record in matches) record.Set(AltarKey, ZDOID.None);
                // Example: two controllers sharing one identity, or an identity with no altar or
                // two altars, only logs a warning and keeps the controller unlinked.
                if (matches.Length != 1
                    || !interrupted.TryGetValue(group.Key, out var altars)
                    || altars.Length != 1)
                {
                    UnityEngine.Debug.LogWarning("[Valheim Endgame] Saved encounter retained: source altar is missing or ambiguous.");
                    continue;
                }
                var controller = matches[0];
                var altar = altars[0];
                controller.Set(AltarKey, altar.m_uid);
                // Prepared controllers are handed to EncounterTravel.FinishStart; unprepared ones
                // get the altar's controller link back.
                if (controller.GetBool("VE_Prepared"))
                {
                    EncounterTravel.FinishStart(altar, controller);
                }
                else
                {
                    altar.Set(LinkKey, controller.m_uid);
                }
            }
            foreach (var altar in interrupted.Values.SelectMany(records => records))
            {
                // An altar is closed only when it is flagged closure-ready and no controller in
                // the world still carries its identity.
                if (!altar.GetBool(ClosureReadyKey)
                    || ZDOMan.instance.m_objectsByID.Values.Any(record =>
                        IsController(record) && record.GetString(SourceIdentityKey)
                        == altar.GetString(SourceIdentityKey)))
                {
                    continue;
                }
                FinishClosure(altar);
            }
        }

        internal static void FinishClosure(ZDO altar)
        {
            // The server takes ownership before resetting the room keys, then ForceSendZDO pushes
            // the altar's new state out.
            altar.SetOwner(ZNet.GetUID());
            altar.Set(LinkKey, ZDOID.None);
            altar.Set("VE_Room_State", 0);
            altar.Set("VE_Room_Player", 0L);
            altar.Set("VE_Room_CleanupStatus", "");
            altar.Set(ClosureReadyKey, false);
            ZDOMan.instance.ForceSendZDO(altar.m_uid);
        }

        // Identify the source altar by its location proxy and its MapRoom location.
        internal static bool IsAltar(ZDO record)
        {
            // A null prefab yields false. Otherwise the record must have a LocationProxy and a
            // stored location hash equal to that location name's stable hash.
            var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
            var location = record.GetInt(ZDOVars.s_location);
            return prefab != null && prefab.GetComponent<LocationProxy>() != null
                && location == "MWL_MapRoom1".GetStableHashCode();
        }

        internal static Transform Marker(Transform parent, string name, Vector3 position, Vector3 rotation = default)
        {
            var marker = new GameObject(name).transform;
            // Parenting with worldPositionStays false and then assigning position and rotation
            // places the marker in world space under the room.
            marker.SetParent(parent, false);
            marker.position = position;
            marker.rotation = Quaternion.Euler(rotation);
            return marker;
        }

        // Loading any room scene must reject a damaged controller instead of falling
        // back to a plausible entrance point.
        internal static void Bind(RoomRun run, ZDO record)
        {
            // A room that already has a ReturnPoint has been bound, so later calls change nothing.
            if (run.ReturnPoint != null) return;
            var returnPosition = record.GetVec3(ReturnKey, Vector3.zero);
            // Only the return position is required; a missing recovery position yields a Recovery
            // marker at the origin.
            if (returnPosition == Vector3.zero) throw new InvalidOperationException("Encounter return position is missing.");
            run.ReturnPoint = Marker(run.transform, "Return",
                returnPosition, record.GetVec3(ReturnRotationKey, Vector3.zero));
            run.RecoveryPoint = Marker(run.transform, "Recovery", record.GetVec3(RecoveryKey, Vector3.zero));
        }
    }

    internal static class EncounterIdentity
    {
        internal const string ObjectKey = "VE_EncounterCreature";
        internal static RoomRun LoadedOwner(ZDO record)
        {
            var run = record.GetString("VE_Encounter");
            // Only a loaded room with a network id and the same run id counts as the owner.
            return run.Length == 0 ? null : RoomRun.Loaded.FirstOrDefault(room =>
                room.NetworkId != ZDOID.None && room.RunId == run);
        }

        internal static string AssignObject(ZDO record)
        {
            var identity = record.GetString(ObjectKey);
            if (identity.Length != 0) return identity;
            // Assigned once: a stored identity is returned unchanged, otherwise a new GUID without
            // hyphens is written.
            identity = Guid.NewGuid().ToString("N");
            record.Set(ObjectKey, identity);
            return identity;
        }

        // Cache look-ups per world; a cached entry is used only while it still
        // carries the requested run identity.
        private static readonly Dictionary<string, ZDOID> owners =
            new Dictionary<string, ZDOID>();
        private static ZDOMan manager;
        internal static ZDO Owner(string run)
        {
            if (string.IsNullOrEmpty(run) || ZDOMan.instance == null) return null;
            // The cache is emptied whenever ZDOMan.instance differs from the manager it was filled
            // for.
            if (manager != ZDOMan.instance)
            {
                owners.Clear();
                manager = ZDOMan.instance;
            }
            if (owners.TryGetValue(run, out var identity))
            {
                var cached = manager.GetZDO(identity);
                // A cached id is used only while that record still carries the requested run id;
                // otherwise it is dropped and looked up again.
                if (cached != null && cached.GetString("VE_Room_RunId") == run) return cached;
                owners.Remove(run);
            }
            // A loaded room's HazardData is preferred; otherwise every object is scanned for the
            // run id.
            var record = RoomRun.Loaded.FirstOrDefault(room =>
                    room.NetworkId != ZDOID.None && room.RunId == run)?.HazardData
                ?? ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(candidate =>
                    candidate.GetString("VE_Room_RunId") == run);
            if (record != null) owners[run] = record.m_uid;
            return record;
        }
    }
}
