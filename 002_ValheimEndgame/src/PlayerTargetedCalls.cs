/*
 * Spawns a per-player attack when a registered boss's owner triggers an attack with one of the
 * mapped weapons: the weapon's drop-prefab name selects a prefab, and one copy is placed on the
 * floor under each eligible player.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class PlayerTargetedCalls
    {
        /// <summary>
        /// Keys are weapon drop-prefab names and values are the prefab spawned per player; any
        /// other weapon is ignored.
        /// </summary>
        private static readonly Dictionary<string, string> Callers = new Dictionary<string, string>
        {
            { "VE_Eikthyr_Meteors", "VE_LightningMeteors" },
            { "VE_Moder_Icicles", "VE_FrostCircle" }
        };

        private static readonly int Floor = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        [HarmonyPostfix]
        private static void CallOnEveryPlayer(Humanoid __instance)
        {
            // Only the owning client continues, so each attack spawns one set of projectiles
            // rather than one per client.
            if (!__instance.IsOwner() || __instance.m_currentAttack == null || !UberBossRegistry.Loaded.Contains(__instance))
            {
                return;
            }

            var item = __instance.GetCurrentWeapon()?.m_dropPrefab?.name ?? "";
            if (!Callers.TryGetValue(item, out var caller))
            {
                return;
            }

            var prefab = PrefabManager.Instance.GetPrefab(caller);
            foreach (var player in Player.GetAllPlayers())
            {
                if (!UberBossRegistry.Eligible(__instance, player))
                {
                    continue;
                }

                var point = player.transform.position;
                // Casts from 2 m above the player down 6 m, so floor up to 4 m below is found; on
                // a miss the player's own position is used.
                if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var floor, 6f, Floor, QueryTriggerInteraction.Ignore))
                {
                    point = floor.point;
                }

                var projectile = Object.Instantiate(prefab, point + Vector3.up * 0.1f, Quaternion.identity);
                // Given zero velocity and the boss as owner.
                projectile.GetComponent<IProjectile>()?.Setup(__instance, Vector3.zero, -1f, null, null, null);
            }
        }
    }
}
