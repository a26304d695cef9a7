/*
 * Registers and applies Yagluth's curse effects. Enervation is a brief status whose Setup, on the
 * owning client, cuts health to a configured fraction and then applies the Encumbrance status,
 * which slows movement and raises run stamina drain. Both durations and the fraction come from the
 * plugin's Yagluth settings, with defaults used when the catalog is missing.
 */
using System;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

// The Yagluth curse: slower movement, and running drains stamina a hundredfold.
internal static class Encumbrance
{
    internal const string Name = "VE_Encumbrance";
    internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(Name);
    private static bool registered;

    internal static void Register()
    {
        if (registered) return;
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = Name;
        effect.m_name = "Encumbered";
        effect.m_tooltip = "Yagluth's curse weighs on you. You cannot run.";
        // The registered length uses default settings; Apply replaces it with the catalog value
        // every time.
        effect.m_ttl = new YagluthSettings().CurseEncumberSeconds;
        // -0.35 makes the player move at 65% speed.
        effect.m_speedModifier = -0.35f;
        effect.m_runStaminaDrainModifier = 100f;
        effect.m_icon = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Encumbered"))?.m_icon;
        if (!Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false)))
            throw new InvalidOperationException("Could not register the encumbrance effect.");
        registered = true;
    }

    internal static void Apply(Character character)
    {
        // Passing true resets the timer, so a second curse restarts the effect instead of
        // stacking.
        var status = character.GetSEMan().AddStatusEffect(Hash, true);
        // Length is curated data (YagluthSettings.CurseEncumberSeconds).
        if (status != null) status.m_ttl = (Plugin.Instance?.Catalog?.UberYagluth ?? new YagluthSettings()).CurseEncumberSeconds;
    }
}

// Cast by Yagluth's curse. Cuts health to a set fraction now, then applies
// the encumbrance.
public sealed class Enervation : StatusEffect
{
    internal const string Name = "VE_Enervation";
    private static bool registered;

    internal static void Register()
    {
        // Called outside the guard, so registering Enervation always makes sure Encumbrance
        // exists, and Encumbrance's own guard keeps that cheap.
        Encumbrance.Register();
        if (registered) return;
        var effect = ScriptableObject.CreateInstance<Enervation>();
        effect.name = Name;
        effect.m_name = "Enervated";
        effect.m_tooltip = "Yagluth's curse has drained you.";
        // Half a second is enough, because the work happens once in Setup.
        effect.m_ttl = 0.5f;
        effect.m_icon = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Encumbered"))?.m_icon;
        if (!Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false)))
            throw new InvalidOperationException("Could not register the enervation effect.");
        registered = true;
    }

    public override bool CanAdd(Character character) => character is Player && !character.IsDead();

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Only the owner changes health, so it is applied once and not on every peer.
        if (!character.IsOwner()) return;
        float fraction = (Plugin.Instance?.Catalog?.UberYagluth ?? new YagluthSettings()).CurseHealthFraction;
        float health = character.GetHealth();
        // With 200 health and a fraction of 0.4 the result is 80. A fraction above 1 keeps health
        // unchanged, and health never drops below 1.
        character.SetHealth(Mathf.Max(1f, Mathf.Min(health, health * fraction)));
        Encumbrance.Apply(character);
    }
}
