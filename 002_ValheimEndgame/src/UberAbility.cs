/*
 * Provides the helpers that boss ability objects share, plus two components that run on those
 * objects. Times are ZNet time ticks, so Spawn stamps an absolute expiry that UberSummonLifetime
 * checks on the owner. Owner maps a spawned object back to its boss through UberBossOwnedObject,
 * and Target and Hit both filter players with UberBossRegistry.Eligible. LightningRunner replaces
 * its object's monster AI: it chases the nearest eligible player of its boss and detonates once in
 * range.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    /// <summary>
    /// Shared helpers for summoned abilities: timing, ownership, targeting,
    /// floor checks, spawning, effects and area hits.
    /// </summary>
    internal static class UberAbility
    {
        internal static readonly int FloorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// Ticks are 100 ns units, so After(1.5f) is Now plus 15,000,000.
        /// </summary>
        internal static long Now { get { return ZNet.instance.GetTime().Ticks; } }
        internal static long After(float seconds) { return Now + (long)(seconds * TimeSpan.TicksPerSecond); }

        internal static Character Owner(GameObject instance)
        {
            var owner = instance.GetComponent<UberBossOwnedObject>();
            // Null when the object has no owner component or its boss instance is not found in the
            // scene.
            var root = owner == null ? null : ZNetScene.instance.FindInstance(owner.BossId);
            return root == null ? null : root.GetComponent<Character>();
        }

        internal static Player Target(Character boss, Vector3 from)
        {
            Player best = null;
            var distance = float.MaxValue;
            foreach (var player in Player.GetAllPlayers())
            {
                if (!UberBossRegistry.Eligible(boss, player)) continue;
                var squared = (player.transform.position - from).sqrMagnitude;
                // Squared distances rank players the same way real distances do, so the nearest
                // eligible player wins; null when none is eligible.
                if (squared < distance) { best = player; distance = squared; }
            }
            return best;
        }

        internal static bool Floor(Character boss, Vector3 point, out Vector3 result)
        {
            result = point;
            // Casts from 8 m above down 20 m, finding floor up to 12 m below; on a miss result
            // keeps the input point.
            if (!Physics.Raycast(point + Vector3.up * 8f, Vector3.down, out var hit,
                20f, FloorMask, QueryTriggerInteraction.Ignore))
                return false;
            result = hit.point;
            var zdo = boss.m_nview.GetZDO();
            // A boss with no encounter id accepts any hit point; result already holds the floor
            // point even when the room check below fails.
            if (zdo.GetString("VE_Encounter", "").Length == 0) return true;
            // Inside an encounter the point must lie within its active room.
            var encounter = EncounterIdentity.LoadedOwner(zdo);
            return encounter != null && encounter.ContainsActiveRoom(result);
        }

        internal static GameObject Spawn(string prefab, Character boss, Vector3 point, float lifetime)
        {
            var spawned = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefab),
                point, Quaternion.identity);
            // Only spawns that carry a Character are handed to SlsIntegration.
            if (spawned.TryGetComponent<Character>(out _)) SlsIntegration.ManageSpawn(spawned.GetComponent<Character>());
            UberBossOwnedObject.Configure(spawned, boss);
            // Stores an absolute tick count that UberSummonLifetime compares with Now.
            spawned.GetComponent<ZNetView>().GetZDO().Set("VE_AbilityExpires", After(lifetime));
            return spawned;
        }

        internal static void Visual(string name, Vector3 point)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return;
            var effect = new EffectList();
            effect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } };
            // A one-off EffectList lets a prefab looked up by name play as an effect; a missing
            // prefab is skipped without error.
            effect.Create(point, Quaternion.identity, null, 1f, -1);
        }

        internal static void Hit(Character boss, Vector3 point, float radius, float lightning = 0f, float blunt = 0f, float fire = 0f)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                // Range uses full 3D distance to the player's position, while the hit lands on the
                // player's center point.
                if (!UberBossRegistry.Eligible(boss, player) || Vector3.Distance(player.transform.position, point) > radius) continue;
                var hit = new HitData { m_point = player.GetCenterPoint() };
                // Points from the blast center to the player.
                hit.m_dir = (player.transform.position - point).normalized;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_damage = new HitData.DamageTypes { m_lightning = lightning, m_blunt = blunt, m_fire = fire };
                hit.SetAttacker(boss);
                player.Damage(hit);
            }
        }
    }

    internal sealed class UberSummonLifetime : MonoBehaviour
    {
        private void Update()
        {
            var view = GetComponent<ZNetView>();
            // Only the owner destroys, through ZNetScene; an expiry of 0 means the object never
            // expires.
            if (!view.IsValid() || !view.IsOwner()) return;
            var expires = view.GetZDO().GetLong("VE_AbilityExpires", 0L);
            if (expires != 0 && UberAbility.Now >= expires) ZNetScene.instance.Destroy(gameObject);
        }
    }

    internal sealed class LightningRunner : MonoBehaviour
    {
        private static float triggerDistance { get { return 1.8f; } }
        private static float radius { get { return 4f; } }
        private static float damage { get { return 1000f; } }

        [HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyLib.HarmonyPrefix]
        private static bool Chase(MonsterAI __instance, float dt, ref bool __result)
        {
            // Objects without this component keep the normal AI; for runners, returning false
            // skips UpdateAI and Tick supplies its result.
            if (!__instance.TryGetComponent<LightningRunner>(out var runner)) return true;
            __result = runner.Tick(dt);
            return false;
        }

        private bool Tick(float dt)
        {
            var me = GetComponent<Character>();
            // Non-owners return false at once and do nothing.
            if (!me.m_nview.IsValid() || !me.IsOwner()) return false;
            var ai = GetComponent<MonsterAI>();
            var owner = UberAbility.Owner(gameObject);
            var target = owner == null ? null : UberAbility.Target(owner, transform.position);
            // A boss that is not found also leaves no target, so the runner stands still until one
            // appears.
            if (me.IsDead() || target == null) { ai.StopMoving(); return true; }
            if (Vector3.Distance(transform.position, target.transform.position) > triggerDistance)
            {
                ai.MoveTo(dt, target.transform.position, 0.5f, true);
                return true;
            }
            var zdo = me.m_nview.GetZDO();
            // The ZDO flag makes the blast happen once, even if Tick runs again before death
            // completes.
            if (zdo.GetBool("VE_Detonated", false)) return true;
            zdo.Set("VE_Detonated", true);
            UberAbility.Visual("VE_fx_LightningNeckDetonation", transform.position);
            UberAbility.Hit(owner, transform.position, radius, lightning: damage);
            ai.StopMoving();
            // Health 0 plus CheckDeath ends the runner right after its blast.
            me.SetHealth(0f);
            me.CheckDeath();
            return true;
        }
    }
}
