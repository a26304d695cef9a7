/*
 * Helpers for clearing out a room's networked objects. Records gathers ZDOs from the zone sectors
 * around the bounds and keeps the ones positioned inside them. HasPlayers checks both local Player
 * objects and the server's player list. Classify sorts a prefab into an Action by tests applied in
 * order, and the Remove and Recover helpers then act on individual records. Remove destroys a
 * record and its loaded instance. Recover moves a record and its instance to a new position and
 * clears the encounter tags.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class RoomCleanup
    {
        internal enum Action { Player, Recover, Remove, Retain }

        internal static ZDO[] Records(Bounds bounds)
        {
            var center = ZoneSystem.GetZone(bounds.center);
            var low = ZoneSystem.GetZone(bounds.min);
            var high = ZoneSystem.GetZone(bounds.max);
            // The search radius in zones is the largest offset from the centre zone to either
            // corner zone. For example, centre (5,5), min (4,5) and max (6,7) give max(1,1,0,2) =
            // 2.
            var distance = Mathf.Max(center.x - low.x, high.x - center.x, center.y - low.y, high.y - center.y);
            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(center, new SimulationDistance(distance, 0, true), objects, null);
            // Distinct drops any record the sector search returned more than once.
            return objects.Where(record => bounds.Contains(record.GetPosition())).Distinct().ToArray();
        }

        internal static bool HasPlayers(Bounds bounds)
        {
            foreach (var player in Player.GetAllPlayers())
                if (bounds.Contains(player.transform.position)) return true;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                // Entries without a character are skipped.
                if (info.m_characterID.IsNone()) continue;
                var record = ZDOMan.instance.GetZDO(info.m_characterID);
                // A player whose character record is not found is treated as inside, so the area
                // counts as occupied.
                if (record == null || bounds.Contains(record.GetPosition())) return true;
            }
            return false;
        }

        internal static Action Classify(GameObject prefab)
        {
            // An unknown prefab is kept.
            if (prefab == null) return Action.Retain;
            // Hazards are checked first, so they are removed even if they also carry items or
            // containers.
            if (prefab.GetComponent<RoomHazard>() != null) return Action.Remove;
            if (prefab.GetComponent<Player>() != null) return Action.Player;
            if (prefab.GetComponentInChildren<ItemDrop>(true) != null || prefab.GetComponentInChildren<TombStone>(true) != null || prefab.GetComponentInChildren<Container>(true) != null || prefab.GetComponentInChildren<Ragdoll>(true) != null)
                return Action.Recover;
            if (prefab.GetComponent<Character>() != null || prefab.GetComponent<Projectile>() != null || prefab.GetComponent<TimedDestruction>() != null || prefab.GetComponentInChildren<Aoe>(true) != null)
                return Action.Remove;
            var nview = prefab.GetComponent<ZNetView>();
            // A non-persistent object whose behaviours are only networking, sound, light or fade
            // effects is removed; any other component keeps it.
            if (nview != null && !nview.m_persistent)
            {
                var transient = prefab.GetComponentsInChildren<MonoBehaviour>(true).All(component => component is ZNetView || component is ZSyncTransform || component is ZSFX || component is LightFlicker || component is EffectFade || component is TimedDestruction);
                if (transient) return Action.Remove;
            }
            return Action.Retain;
        }

        internal static void Remove(ZDO record)
        {
            // Ownership is taken before the record is changed or destroyed.
            record.SetOwner(ZNet.GetUID());
            var instance = ZNetScene.instance.FindInstance(record.m_uid);
            // A loaded instance is destroyed through ZNetScene; otherwise only the record is
            // destroyed.
            if (instance != null) ZNetScene.instance.Destroy(instance);
            else ZDOMan.instance.DestroyZDO(record);
        }

        internal static void Recover(ZDO record, Vector3 position, bool distant = false)
        {
            record.SetOwner(ZNet.GetUID());
            var instance = ZNetScene.instance.FindInstance(record.m_uid);
            var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
            if (distant) record.Persistent = true;
            // Tombstones also get their spawn point moved to the new position.
            if (prefab.GetComponent<TombStone>() != null) record.Set(ZDOVars.s_spawnPoint, position);
            record.SetPosition(position);
            if (instance != null)
            {
                // Rigidbody targets are computed before the root moves and written back
                // afterwards, so each body keeps its offset. For example, a body at root+(0,1,0)
                // ends up at position+(0,1,0).
                var delta = position - instance.transform.position;
                var bodies = instance.GetComponentsInChildren<Rigidbody>(true);
                var positions = new Vector3[bodies.Length];
                for (var i = 0; i < bodies.Length; i++) positions[i] = bodies[i].position + delta;
                instance.transform.position = position;
                for (var i = 0; i < bodies.Length; i++)
                {
                    bodies[i].position = positions[i];
                    bodies[i].linearVelocity = Vector3.zero;
                    bodies[i].angularVelocity = Vector3.zero;
                }
                instance.GetComponent<ZSyncTransform>()?.SyncNow();
                // For a distant move, an instance whose destination area is not yet ready is
                // deactivated.
                if (distant && !ZNetScene.instance.IsAreaReady(position)) instance.SetActive(false);
            }
            record.Set("VE_Encounter", ""); record.Set("VE_EncounterOwner", ZDOID.None);
            // Distant recoveries push the record out to clients immediately.
            if (distant) ZDOMan.instance.ForceSendZDO(record.m_uid);
        }
    }
}
