/*
 * Harmony postfix on Aoe.Initiate that turns an explosion carrying this component into one Eikthyr
 * slam at the explosion's position. It runs only on the explosion's owner, with a living boss and
 * an active encounter.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class EikthyrVortexSlam : MonoBehaviour
{
    private const string FiredKey = "VE_VortexSlamFired";

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Initiate))]
    [HarmonyPostfix]
    private static void OnExplosion(Aoe __instance)
    {
        if (!__instance.TryGetComponent(out EikthyrVortexSlam vortex)) return;
        var view = __instance.m_nview; var owner = __instance.m_owner;
        if (view == null || !view.IsValid() || !view.IsOwner() || owner == null || owner.IsDead()
            || !owner.TryGetComponent(out UberEikthyr boss) || !UberBossRegistry.EncounterActive(owner.m_nview.GetZDO())) return;
        // The fired flag on the explosion's object makes a repeated Initiate slam at most once.
        var zdo = view.GetZDO(); if (zdo.GetBool(FiredKey, false)) return;
        zdo.Set(FiredKey, true); boss.Slam(__instance.transform.position);
    }
}
