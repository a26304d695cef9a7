/*
 * Surrounds the elder boss with protective nests when it wakes. On each new attack trigger it
 * reacts according to the weapon's drop prefab name: the scream weapon starts a curse sent to each
 * eligible player, and the shockwave weapon shoves around the boss. The Harmony postfix runs for
 * every Humanoid and acts only on owned objects carrying this component. Each curse carries a
 * sequence number kept in the boss ZDO, together with its start tick.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberElder : MonoBehaviour
    {
        private const string CurseSequenceKey = "VE_ElderCurseSequence";
        private const string StompWeapon = "VE_Elder_Shockwave";
        private const string CurseWeapon = "gd_king_scream";
        private static readonly ElderSettings Defaults = new ElderSettings();
        private Character character;
        private ZNetView view;
        private Attack lastAttack;

        internal ElderSettings Settings => Plugin.Instance?.Catalog?.UberElder ?? Defaults;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            ProtectiveNests nests = gameObject.AddComponent<ProtectiveNests>();
            nests.NestPrefab = "VE_Elder_ProtectiveNest";
            nests.Count = Settings.NestCount;
            nests.Radius = Settings.NestRadius;
            nests.Health = Settings.NestHealth;
            nests.RespawnFraction = Settings.NestRespawnHealthFraction;
        }

        private void OnEnable() => UberBossRegistry.Loaded.Add(character);
        private void OnDisable() => UberBossRegistry.Loaded.Remove(character);

        internal bool Eligible(Player player) => UberBossRegistry.Eligible(character, player);

        // Each eligible player is told through an RPC sent to the owner of that player.
        private void BroadcastCurse()
        {
            // Only the owner of a living boss in an active encounter sends a curse.
            if (!view.IsOwner() || character.IsDead() || !UberBossRegistry.EncounterActive(view.GetZDO())) return;
            // The counter is read back from the ZDO, so each curse gets a number one higher than
            // the last stored one, starting at 1.
            int sequence = view.GetZDO().GetInt(CurseSequenceKey, 0) + 1;
            view.GetZDO().Set(CurseSequenceKey, sequence);
            long started = ZNet.instance.GetTime().Ticks;
            foreach (Player player in Player.GetAllPlayers())
                if (Eligible(player))
                    player.m_nview.InvokeRPC(
                        player.m_nview.GetZDO().GetOwner(), "VE_ElderCurse", view.GetZDO().m_uid, sequence, started);
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        [HarmonyPostfix]
        private static void TriggerCurse(Humanoid __instance)
        {
            // Remembering the Attack object means a repeated trigger for the same attack does
            // nothing, so one attack gives at most one curse or one shove.
            if (!__instance.TryGetComponent(out UberElder king) || !__instance.IsOwner()
                || __instance.m_currentAttack == null || king.lastAttack == __instance.m_currentAttack) return;
            king.lastAttack = __instance.m_currentAttack;
            // A missing weapon or drop prefab becomes an empty name, which matches neither weapon.
            string weapon = __instance.GetCurrentWeapon()?.m_dropPrefab?.name ?? "";
            if (weapon == CurseWeapon) king.BroadcastCurse();
            else if (weapon == StompWeapon) king.GetComponent<BossShove>()
                .Trigger(king.transform.position, king.Settings.StompShoveRadius, king.Settings.StompShoveForce);
        }
    }
}
