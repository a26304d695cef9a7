/*
 * Holds the per-run modifiers a tablet gives: switches for each hazard and totem kind, totem
 * tuning with defaults, a list of forced creature modifiers and population values keyed by role.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEndgame;

public sealed class TabletEffects
{
    public float LootBonusPercent { get; set; }
    public bool BearTraps { get; set; }
    public bool Ballistae { get; set; }
    public bool Tentacles { get; set; }
    public bool BroodPods { get; set; }
    public bool Roots { get; set; }
    public bool BurningGround { get; set; }
    public bool FireQuadrants { get; set; }
    public bool ShamanShields { get; set; }
    public bool SlowTotems { get; set; }
    public bool AttackSlowTotems { get; set; }
    public bool EitrTotems { get; set; }
    public bool HealthTotems { get; set; }
    public bool ProtectionTotems { get; set; }
    public bool FrostTotems { get; set; }
    public bool MistTotems { get; set; }
    /// <summary>
    /// TotemArea uses this radius for both the trigger sphere and the mist size. It clamps the two
    /// slow percents to 0 to 90, while the drains apply once per second as given.
    /// </summary>
    public float TotemRadius { get; set; } = 12f;
    public float MovementSlowPercent { get; set; } = 25f;
    public float AttackSlowPercent { get; set; } = 20f;
    public float EitrDrainPerSecond { get; set; } = 5f;
    public float HealthDrainPerSecond { get; set; } = 5f;
    public List<ForcedCreatureModifier> ForcedModifiers { get; set; } = new();
    public Dictionary<string, float> PopulationByRole { get; set; } = new();
}

public sealed class ForcedCreatureModifier
{
    public string Name { get; set; } = "";
    public int Type { get; set; }
}
