/*
 * Keeps a goblin shaman shield on a creature across reloads and ownership changes by storing its
 * state on the network record. That state is an expiry time set once by the owner, a broken flag,
 * and the damage absorbed so far. Give stamps the expiry and attaches the component, and the
 * Character.Start patch reattaches it on load. Update reapplies and tracks the effect on the
 * owning peer.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

public sealed class EncounterShield : MonoBehaviour
{
    private const string ExpiryKey = "VE_ShieldExpiry";
    private const string BrokenKey = "VE_ShieldBroken";
    private static readonly int ShieldHash = "GoblinShaman_shield".GetStableHashCode();
    private Character creature;
    private ZNetView view;
    private bool restored;
    private StatusEffect shield;

    internal static void Give(Character target)
    {
        var view = target.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        // The expiry is written once, by the owner. Later calls, including those on reload, only
        // attach the component, so the original end time is kept.
        if (view.GetZDO().GetLong(ExpiryKey) == 0)
        {
            if (!view.IsOwner()) return;
            var status = ObjectDB.instance.GetStatusEffect(ShieldHash);
            if (status == null) throw new InvalidOperationException("GoblinShaman_shield is unavailable.");
            view.GetZDO().Set(ExpiryKey, ZNet.instance.GetTime().AddSeconds(status.m_ttl).Ticks);
        }
        if (target.GetComponent<EncounterShield>() == null) target.gameObject.AddComponent<EncounterShield>();
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Start")]
    [HarmonyLib.HarmonyPostfix]
    private static void Restore(Character __instance)
    {
        var data = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (data != null && data.GetLong(ExpiryKey) != 0) Give(__instance);
    }

    private void Awake()
    {
        creature = GetComponent<Character>();
        view = GetComponent<ZNetView>();
    }
    private void Update()
    {
        // Clearing restored makes the effect be reapplied when this peer gains ownership again.
        if (view == null || !view.IsValid() || !view.IsOwner()) { restored = false; return; }
        var data = view.GetZDO();
        if (data.GetBool(BrokenKey)) return;
        long expiryTicks = data.GetLong(ExpiryKey);
        // Remaining lifetime from the stored expiry. Once it reaches zero, the shield is no longer
        // reapplied.
        double seconds = TimeSpan.FromTicks(expiryTicks - ZNet.instance.GetTime().Ticks).TotalSeconds;
        if (seconds <= 0) return;
        // On the first owned frame, the effect is reused or added, its lifetime set to the time
        // left, its clock reset, and its absorbed damage restored.
        if (!restored)
        {
            shield = creature.GetSEMan().GetStatusEffect(ShieldHash) ?? creature.GetSEMan().AddStatusEffect(ShieldHash, false);
            if (shield == null) throw new InvalidOperationException("Could not apply shaman shield.");
            shield.m_ttl = (float)seconds;
            shield.m_time = 0f;
            if (shield is SE_Shield absorbing) absorbing.m_damage = data.GetFloat("VE_ShieldDamage", 0);
            restored = true;
        }
        // An effect gone before expiry marks the shield broken for good. Otherwise the absorbed
        // damage is saved every frame for the next owner.
        if (!creature.GetSEMan().HaveStatusEffect(ShieldHash)) data.Set(BrokenKey, true);
        else if (shield is SE_Shield active) data.Set("VE_ShieldDamage", active.m_damage);
    }
}
