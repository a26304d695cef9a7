/*
 * Registers a 6-second stat effect that cuts movement speed by 40% and borrows the vanilla Wet
 * icon. A guard makes repeat calls do nothing, and a refused registration throws.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal static class PiercedFoot
{
    internal const string Name = "VE_PiercedFoot";
    private static bool registered;

    internal static void Register()
    {
        if (registered) return;
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = Name;
        effect.m_name = "Pierced foot";
        effect.m_tooltip = "A thorn through the foot. Movement speed reduced.";
        effect.m_ttl = 6f;
        effect.m_speedModifier = -0.4f;
        effect.m_icon = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Wet"))?.m_icon;
        if (!ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false)))
            throw new InvalidOperationException("Could not register the pierced foot effect.");
        registered = true;
    }
}
