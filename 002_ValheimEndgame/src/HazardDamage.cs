/*
 * Sets the damage of fire and frost pulse area attacks from the run's tablet effects, scaled by a
 * multiplier that rises with the room tier.
 */
namespace ValheimEndgame;

using UnityEngine;

/// <summary>Applies tablet damage and the common room tier multiplier to hazard attacks.</summary>
internal static class HazardDamage
{
    internal static void Configure(Aoe area, string kind, RoomRun run)
    {
        // All other hazard kinds keep the damage set by their prefab.
        if (kind != "fire_pulse" && kind != "frost_pulse") return;
        TabletEffects effects = run.Effects;
        float multiplier = TierMultiplier(run);
        area.m_useAttackSettings = false;
        area.m_damagePerLevel = default;
        area.m_damage = kind == "fire_pulse"
            ? new HitData.DamageTypes { m_fire = effects.FireDamage * multiplier }
            : new HitData.DamageTypes { m_frost = effects.FrostDamage * multiplier };
    }

    internal static float TierMultiplier(RoomRun run)
    {
        int tier = Mathf.Clamp(run.HazardData.GetInt("VE_Room_Tier", 1), 1, 15);
        // The tier is clamped to 1..15, then the multiplier is 1 + (tier − 1) × percent / 100:
        // tier 5 at 10% gives 1.4, and tier 1 always gives 1.
        return 1f + (tier - 1) * run.Effects.HazardDamagePerTierPercent / 100f;
    }
}
