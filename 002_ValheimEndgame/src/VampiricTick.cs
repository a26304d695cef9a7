/*
 * Works through an Awake tint and two static Harmony patches on Character damage handling; each
 * patch first looks for this component on the character involved. Settings are read on every call
 * from the plugin catalog, or from a new QueenSettings when that is not available.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame
{
    /// <summary>
    /// Takes a fixed share of its maximum health from every damaging hit,
    /// heals its boss by a fraction of the damage it deals to players and
    /// tints its renderers.
    /// </summary>
    internal sealed class VampiricTick : MonoBehaviour
    {
        internal const string DisplayName = "Vampiric Tick";

        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly Color Shade = new Color(0.18f, 0.1f, 0.22f);

        private static QueenSettings Settings { get { return Plugin.Instance?.Catalog?.UberQueen ?? new QueenSettings(); } }

        private Character character;

        private void Awake()
        {
            character = GetComponent<Character>();
            // One block is reused for every renderer; reading each renderer's block first keeps
            // values already set on it.
            var block = new MaterialPropertyBlock();
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.GetPropertyBlock(block);
                block.SetColor(ColorProperty, Shade);
                renderer.SetPropertyBlock(block);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void FixedShare(Character __instance, HitData hit)
        {
            if (!__instance.TryGetComponent<VampiricTick>(out _) || hit.GetTotalDamage() <= 0f) return;
            var maxHealth = __instance.GetMaxHealth();
            // Example: 100 max health and TickHitsToKill 5 give 20.01 per hit, so five hits total
            // 100.05 and reach zero despite float rounding.
            var damage = maxHealth / Settings.TickHitsToKill + 0.01f;
            // All typed damage becomes plain damage and the status effect is dropped; hits with no
            // damage pass unchanged.
            hit.m_damage = new HitData.DamageTypes { m_damage = damage };
            hit.m_statusEffectHash = 0;
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPostfix]
        private static void HealQueen(Character __instance, HitData hit)
        {
            if (!__instance.IsPlayer() || hit.m_attacker == ZDOID.None) return;
            var shooter = ZNetScene.instance.FindInstance(hit.m_attacker);
            // The attacker must carry both this component and an owner link, whose BossId names
            // the boss to heal.
            if (shooter == null || !shooter.TryGetComponent<VampiricTick>(out _) ||
                !shooter.TryGetComponent<UberBossOwnedObject>(out var tick)) return;
            var provoker = ZNetScene.instance.FindInstance(tick.BossId);
            var queen = provoker == null ? null : provoker.GetComponent<Character>();
            if (queen == null || queen.IsDead()) return;
            // The heal is the hit's total damage times TickHealRatio; a dead boss, or one not
            // found in the scene, gets nothing.
            queen.Heal(hit.GetTotalDamage() * Settings.TickHealRatio, false);
        }
    }
}
