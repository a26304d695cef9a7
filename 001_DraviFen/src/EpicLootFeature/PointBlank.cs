/*
 * Scales the damage of a player's bow or crossbow shot by the distance it travelled before it hit.
 * When a projectile is set up with a positive PointBlank value, it gets a component that records
 * its launch point and that value. On hit, a high-priority prefix saves the damage and multiplies
 * it by the distance factor. The finalizer then writes the saved damage back.
 */
using HarmonyLib;
using UnityEngine;

namespace DraviFen.EpicLootFeature;

internal sealed class PointBlankProjectile : MonoBehaviour
{
    internal Vector3 LaunchPosition;
    internal float CloseBonus;

    internal float Multiplier(Vector3 hitPoint)
    {
        var distance = Vector3.Distance(LaunchPosition, hitPoint);
        // Under 2 m the full CloseBonus applies, and at 20 m or more the penalty is -25%. For
        // example, with CloseBonus 30, a hit at 11 m gives weight 0.5, percent 2.5 and multiplier
        // 1.025.
        var weight = Mathf.InverseLerp(2f, 20f, distance);
        var percent = Mathf.Lerp(CloseBonus, -25f, weight);
        return 1f + (percent * 0.01f);
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class PointBlankSetupPatch
{
    private static void Postfix(
        Projectile __instance,
        Character owner,
        ItemDrop.ItemData item
    )
    {
        if (
            owner is not Player player
            || item is null
            || (
                item.m_shared.m_skillType != Skills.SkillType.Bows
                && item.m_shared.m_skillType
                    != Skills.SkillType.Crossbows
            )
        )
            return;

        var value = EpicLootApiBridge.GetTotalActiveMagicEffectValueForWeapon(
            player,
            item,
            "PointBlank",
            1f
        );
        // Without a component, the OnHit prefix leaves this shot's damage untouched.
        if (value <= 0f)
            return;

        var projectile =
            __instance.gameObject.AddComponent<PointBlankProjectile>();
        projectile.LaunchPosition = __instance.transform.position;
        projectile.CloseBonus = value;
    }
}

/// <summary>
/// Runs at high priority so the point-blank multiplier is applied to the projectile's damage early in
/// OnHit; the finalizer restores the original damage afterwards.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
internal static class PointBlankHitPatch
{
    [HarmonyPriority(Priority.High)]
    private static void Prefix(
        Projectile __instance,
        Vector3 hitPoint,
        out HitData.DamageTypes? __state
    )
    {
        __state = null;

        if (__instance.TryGetComponent(out PointBlankProjectile projectile))
        {
            // The nullable struct holds a copy taken before Modify scales the damage in place. The
            // finalizer can restore it even if OnHit throws.
            __state = __instance.m_damage;
            __instance.m_damage.Modify(projectile.Multiplier(hitPoint));
        }
    }

    private static void Finalizer(
        Projectile __instance,
        HitData.DamageTypes? __state
    )
    {
        if (__state.HasValue)
        {
            __instance.m_damage = __state.Value;
        }
    }
}
