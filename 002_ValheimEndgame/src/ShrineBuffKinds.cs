/*
 * Maps shrine buff kind strings to display names, tooltip text and stat-effect settings. All lists
 * the five kinds that EncounterBuffShrine accepts. Name falls back to the raw kind, while
 * Description throws on an unknown one.
 */
using System.Globalization;
using UnityEngine;

namespace ValheimEndgame;

internal static class ShrineBuffKinds
{
    internal const string Acceleration = "acceleration";
    internal const string Health = "health";
    internal const string Eitr = "eitr";
    internal const string Experience = "experience";
    internal const string Endurance = "endurance";

    internal static readonly string[] All =
        [Acceleration, Health, Eitr, Experience, Endurance];

    internal static string Name(string kind) => kind switch
    {
        Acceleration => "Acceleration",
        Health => "Health Regeneration",
        Eitr => "Eitr Regeneration",
        Experience => "Experience",
        Endurance => "Endurance",
        _ => kind
    };

    internal static string Description(
        string kind,
        int strengthPercent)
    {
        string percent = strengthPercent.ToString(CultureInfo.InvariantCulture);
        return kind switch
        {
            Acceleration => "+" + percent + "% movement speed",
            Health => "+" + percent + "% health regeneration",
            Eitr => "+" + percent + "% Eitr regeneration",
            Experience => "+" + percent + "% skill experience",
            Endurance when strengthPercent != 100 =>
                "-" + percent + "% stamina cost for running, jumping, attacking, blocking and "
                + "dodging",
            Endurance => "Running, jumping, attacking, blocking and dodging cost no stamina",
            _ => throw new System.ArgumentException($"unknown shrine buff {kind}.")
        };
    }

    internal static void Apply(
        EncounterShrineBuff effect,
        string kind,
        float strength)
    {
        // Every modifier is set on each call, so only the chosen kind's fields differ from
        // neutral: speed 0, multipliers 1 and no skill raise.
        effect.m_speedModifier = kind == Acceleration ? strength : 0f;
        effect.m_healthRegenMultiplier = kind == Health ? 1f + strength : 1f;
        effect.m_eitrRegenMultiplier = kind == Eitr ? 1f + strength : 1f;
        // Experience raises every skill; a strength of 0.25 becomes a 0.25 raise modifier.
        effect.m_raiseSkill = kind == Experience
            ? Skills.SkillType.All
            : Skills.SkillType.None;
        effect.m_raiseSkillModifier = kind == Experience ? strength : 0f;
        // Endurance negates the strength, so 0.4 gives -0.4 on all five stamina modifiers and 1.0
        // gives -1.
        float enduranceDrain = kind == Endurance ? -strength : 0f;
        effect.m_runStaminaDrainModifier = enduranceDrain;
        effect.m_jumpStaminaUseModifier = enduranceDrain;
        effect.m_attackStaminaUseModifier = enduranceDrain;
        effect.m_blockStaminaUseModifier = enduranceDrain;
        effect.m_dodgeStaminaUseModifier = enduranceDrain;
    }
}
