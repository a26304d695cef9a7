/*
 * Holds the configurable loot rules for an encounter, each with a default: a tier bonus, category
 * and modifier bonus percentages, per-role weights and the item pool. Validate checks all values
 * at once and throws one generic ArgumentException if any condition fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimEndgame;

public sealed class LootSettings
{
    /// <summary>
    /// Percent added per tier above 1; Validate allows 0 to 100.
    /// </summary>
    public float TierBonusPercent { get; set; } = 15f;
    /// <summary>
    /// All six keys must be present, each from 0 to 500; extra keys are not checked.
    /// </summary>
    public Dictionary<string, float> CategoryBonuses { get; set; } =
        new()
        {
            ["population"] = 20f, ["hazards"] = 20f, ["environment"] = 10f,
            ["totems"] = 25f, ["creatures"] = 30f, ["player"] = 15f
        };
    /// <summary>
    /// May be empty, but every key must be non-blank and every value from 0 to 500.
    /// </summary>
    public Dictionary<string, float> ModifierBonuses { get; set; } = new();
    /// <summary>
    /// Relative weight of a creature role in the pool; all five keys are required, each above 0 and
    /// at most 100.
    /// </summary>
    public Dictionary<string, float> RoleWeights { get; set; } =
        new()
        {
            ["standard"] = 1f, ["magic"] = 2f, ["rare"] = 4f,
            ["miniboss"] = 8f, ["boss"] = 12f
        };
    /// <summary>
    /// At most 32 items with distinct prefabs, matching the 32-entry limit Drop applies to saved
    /// loot.
    /// </summary>
    public List<LootEntry> Items { get; set; } = new() { new() { Prefab = "EssenceRare" } };

    internal void Validate()
    {
        if (!Valid(TierBonusPercent, 100f) || CategoryBonuses == null ||
            new[] { "population", "hazards", "environment", "totems", "creatures", "player" }
                .Any(category => !CategoryBonuses.TryGetValue(category, out var value) ||
                    !Valid(value, 500f)) || ModifierBonuses == null ||
            ModifierBonuses.Any(p => string.IsNullOrWhiteSpace(p.Key) ||
                !Valid(p.Value, 500f)) || RoleWeights == null ||
            new[] { "standard", "magic", "rare", "miniboss", "boss" }.Any(r =>
                !RoleWeights.TryGetValue(r, out var value) || !Valid(value, 100f) || value <= 0f) ||
            Items == null || Items.Count > 32 ||
            Items.Any(i => i == null || string.IsNullOrWhiteSpace(i.Prefab) ||
                i.Min < 0 || i.Max < i.Min || i.Max > 1000) ||
            Items.Select(i => i.Prefab).Distinct().Count() != Items.Count)
        {
            throw new ArgumentException("Invalid encounter loot settings.");
        }
    }

    /// <summary>
    /// Accepts finite values from 0 to max inclusive.
    /// </summary>
    private static bool Valid(float value, float max) =>
        !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= max;
}

/// <summary>
/// Min and Max bound the base roll before share and bonuses; Validate requires 0 &lt;= Min &lt;=
/// Max &lt;= 1000.
/// </summary>
public sealed class LootEntry { public string Prefab { get; set; } = ""; public int Min { get; set; } = 8; public int Max { get; set; } = 12; }
