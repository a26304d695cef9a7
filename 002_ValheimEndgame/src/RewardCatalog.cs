/*
 * Reads the reward catalog from camelCase YAML, validates it, and then answers reward questions
 * for a tier from 1 to 15. Rarity tables are ordered. A rarity with no enabled, in-tier entry
 * hands its probability to the next table in the list that has one. Validate must run before the
 * query methods, because they rely on its guarantees: unique item IDs, resolvable references, 15
 * tier rows and a reachable fallback table. Budget turns a tier's difficulty and the modifier
 * percentages into a roll count, and Odds spreads each rarity's share across item weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace ValheimEndgame;

public sealed class RewardCatalog
{
    public int SchemaVersion { get; set; } = 2;
    public List<RewardItem> Items { get; set; } = new();
    public List<RewardRarity> Rarities { get; set; } = new();
    public RewardRules Rules { get; set; } = new();
    public Dictionary<string, PopulationModifier> PopulationModifiers { get; set; } = new();

    /// <summary>
    /// Validate accepts an empty populationModifiers mapping, but Load rejects it. A loaded catalog
    /// therefore always carries all four population entries.
    /// </summary>
    public static RewardCatalog Load(string yaml)
    {
        // An empty document deserializes to null and is reported here rather than as a null
        // reference.
        var c = Yaml.ConfigurationReader.Deserialize<RewardCatalog>(yaml) ?? throw new ArgumentException("rewards.yaml must contain a reward catalog.");
        c.Validate();
        Require(c.PopulationModifiers.Count == 4, "populationModifiers", "requires the four tablet population effects");
        return c;
    }

    public void Validate()
    {
        // This runs before any check, so every rule below applies to the catalog as this call
        // leaves it.
        RemovedUberItems.RemoveRewards(this);
        Require(SchemaVersion == 2, "schemaVersion", "must be 2; replace the old base/wave roll settings with difficulty budgets");
        if (Items == null) throw new ArgumentException("rewards.yaml items must contain item definitions.");
        Require(Items.Count > 0 && Items.All(i => i != null), "items", "must contain item definitions");
        // Uniqueness here is what lets Eligible resolve each entry with Single.
        Require(Items.Select(i => i.Id).Distinct().Count() == Items.Count, "items", "IDs must be unique");
        foreach (var item in Items)
        {
            var p = "items." + item.Id;
            Require(!string.IsNullOrWhiteSpace(item.Id) && (item.RandomLegendarySetRune || !string.IsNullOrWhiteSpace(item.Prefab)), p, "requires id and prefab, or a random set reward");
            // A random set reward must leave prefab and tablet theme as empty strings and the
            // tablet tier at 0. Both quantities must be exactly 1.
            if (item.RandomLegendarySetRune) Require(item.Prefab == "" && item.MinQuantity == 1 && item.MaxQuantity == 1 && item.TabletTier == 0 && item.TabletTheme == "", p, "random set rewards require quantity 1 and no prefab or tablet settings");
            Require(item.MinTier >= 1 && item.MaxTier <= 15 && item.MinTier <= item.MaxTier, p, "tier range must be within 1–15");
            Require(item.MinQuantity >= 1 && item.MaxQuantity >= item.MinQuantity && item.MaxQuantity <= 1000, p, "quantity range must be within 1–1000");
            Require(item.TabletTier is >= 0 and <= 15, p + ".tabletTier", "must be 0 (encounter tier) or 1–15");
            Require(item.TabletTheme != null, p + ".tabletTheme", "must be a theme name or an empty string");
        }
        if (Rarities == null) throw new ArgumentException("rewards.yaml rarities must contain ordered rarity tables.");
        Require(Rarities.Count > 0 && Rarities.All(r => r != null), "rarities", "must contain ordered rarity tables");
        Require(Rarities.Select(r => r.Id).Distinct().Count() == Rarities.Count, "rarities", "IDs must be unique");
        foreach (var r in Rarities)
        {
            var p = "rarities." + r.Id;
            Require(!string.IsNullOrWhiteSpace(r.Id) && Finite(r.Probability) && r.Probability is >= 0 and <= 1, p, "requires an id and probability between 0 and 1");
            if (r.Entries == null) throw new ArgumentException("rewards.yaml " + p + ".entries must be a list.");
            Require(r.Entries.All(e => e != null), p + ".entries", "must be a list");
            Require(r.Entries.Select(e => e.Item).Distinct().Count() == r.Entries.Count, p, "item references must be unique");
            // A weight must be strictly positive, so any eligible table has a nonzero total weight
            // for Odds to divide by.
            foreach (var entry in r.Entries) Require(Items.Any(i => i.Id == entry.Item) && Finite(entry.Weight) && entry.Weight is > 0 and <= 1e6, p + "." + entry.Item, "must reference an item with a positive weight no greater than 1000000");
        }
        // A tolerance of 1e-6 absorbs floating error. For example, 0.1 + 0.3 + 0.6 may not sum to
        // exactly 1.
        Require(Math.Abs(Rarities.Sum(r => r.Probability) - 1) < 1e-6, "rarities", "overall probabilities must sum to 1");
        if (Rules == null) throw new ArgumentException("rewards.yaml rules are required.");
        Require(Finite(Rules.BudgetPerRoll) && Rules.BudgetPerRoll is >= .01 and <= 1e6 && Rules.MaxRolls is >= 1 and <= 10000, "rules", "budgetPerRoll must be 0.01–1000000 and maxRolls must be 1–10000");
        // Exactly 15 rows are required because Budget indexes the row as tier - 1.
        Require(Rules.Tiers != null && Rules.Tiers.Count == 15 && Rules.Tiers.All(t => t != null && Finite(t.Difficulty) && t.Difficulty is >= 0 and <= 1e6 && Finite(t.BonusPercent) && t.BonusPercent is >= 0 and <= 1e3), "rules.tiers", "requires 15 finite difficulty and bonus rows");
        if (Rules.CategoryDifficulty == null || Rules.ModifierDifficulty == null) throw new ArgumentException("rewards.yaml rules require categoryDifficulty and modifierDifficulty.");
        // These four keys are mandatory. Other keys are allowed and are not range-checked.
        foreach (var k in new[] { "population", "hazards", "totems", "creatures" })
        {
            Require(Rules.CategoryDifficulty.TryGetValue(k, out var v) && Finite(v) && v is >= 0 and <= 500, "rules.categoryDifficulty." + k, "must be between 0 and 500 percent");
        }
        Require(Rules.ModifierDifficulty.All(p => !string.IsNullOrWhiteSpace(p.Key) && Finite(p.Value) && p.Value is >= 0 and <= 500), "rules.modifierDifficulty", "requires named contributions between 0 and 500 percent");
        Require(PopulationModifiers != null, "populationModifiers", "must be a mapping");
        if (PopulationModifiers.Count > 0)
        {
            var populationIds = new[] { "VE_PopulationStandard", "VE_PopulationSupport", "VE_PopulationElite", "VE_PopulationBosses" };
            Require(PopulationModifiers.Count == populationIds.Length && populationIds.All(id => PopulationModifiers.TryGetValue(id, out var modifier) && modifier != null), "populationModifiers", "requires all four population effects");
            // Only the bosses entry is validated with true.
            foreach (var id in populationIds) PopulationModifiers[id].Validate(id == "VE_PopulationBosses");
        }
        // Each rarity with a positive probability must reach an eligible table at every tier.
        // Without this, Fallback could return -1 and EffectiveProbabilities would index out of
        // range.
        for (int tier = 1; tier <= 15; tier++)
            for (int rarity = 0; rarity < Rarities.Count; rarity++)
                if (Rarities[rarity].Probability > 0) Require(Fallback(rarity, tier) >= 0, "rarities." + Rarities[rarity].Id, $"tier {tier} needs an eligible entry in this table or a lower rarity table");
    }

    /// <summary>
    /// Resolves each entry to its item and keeps only enabled items whose tier range contains the
    /// tier. For example, an item with MinTier 5 and MaxTier 10 drops out at tier 4.
    /// </summary>
    internal List<(RewardItem item, double weight)> Eligible(int rarity, int tier) => Rarities[rarity].Entries
        .Select(e => (item: Items.Single(i => i.Id == e.Item), weight: e.Weight))
        .Where(e => e.item.Enabled && tier >= e.item.MinTier && tier <= e.item.MaxTier)
        .ToList();

    /// <summary>
    /// Searches from the given table toward the end of the list, so a table only ever falls back to
    /// tables listed after it. Returns -1 when none qualifies.
    /// </summary>
    internal int Fallback(int rarity, int tier)
    {
        for (var r = rarity; r < Rarities.Count; r++) if (Eligible(r, tier).Count > 0) return r;
        return -1;
    }

    /// <summary>
    /// Moves each rarity's probability onto the table that will actually be rolled. Suppose
    /// rarities are [legendary 0.1, rare 0.3, common 0.6] and legendary has nothing eligible at
    /// tier 1. The result is then legendary 0, rare 0.4, common 0.6.
    /// </summary>
    public Dictionary<string, double> EffectiveProbabilities(int tier)
    {
        var probabilities = Rarities.ToDictionary(r => r.Id, _ => 0.0);
        for (var r = 0; r < Rarities.Count; r++) if (Rarities[r].Probability > 0) probabilities[Rarities[Fallback(r, tier)].Id] += Rarities[r].Probability;
        return probabilities;
    }

    internal RewardRollBudget Budget(int tier, double modifierDifficulty)
    {
        // Tier and modifier difficulty are checked here because callers pass them directly, not
        // through the YAML.
        if (tier is < 1 or > 15 || !Finite(modifierDifficulty) || modifierDifficulty < 0) throw new ArgumentException("Reward rolls require tier 1–15 and finite nonnegative modifier difficulty.");
        var row = Rules.Tiers[tier - 1];
        // Both percentages scale the budget multiplicatively. For example, difficulty 100 with a
        // 50% modifier and a 20% bonus gives 100 × 1.5 × 1.2 = 180.
        var budget = row.Difficulty * (1 + modifierDifficulty / 100) * (1 + row.BonusPercent / 100);
        // Rounding to 10 decimals keeps floating noise such as 18.0000000001 from ceiling up to
        // 19. With BudgetPerRoll 10, a budget of 180 gives 18 rolls and 181 gives 19.
        var exact = Math.Round(budget / Rules.BudgetPerRoll, 10, MidpointRounding.AwayFromZero);
        // The result is capped when the exact count exceeds MaxRolls, and rolls are then clamped
        // to MaxRolls. A zero-difficulty tier yields 0 rolls.
        return new(row.Difficulty, row.BonusPercent, modifierDifficulty, budget, Rules.BudgetPerRoll, Rules.MaxRolls, exact > Rules.MaxRolls, (int)Math.Min(Rules.MaxRolls, Math.Ceiling(exact)));
    }
    internal int Rolls(int tier, double modifierDifficulty) => Budget(tier, modifierDifficulty).Rolls;

    internal List<RewardOdds> Odds(int tier)
    {
        var probabilities = EffectiveProbabilities(tier);
        var result = new List<RewardOdds>();
        for (var r = 0; r < Rarities.Count; r++)
        {
            var probability = probabilities[Rarities[r].Id];
            // Tables whose probability was handed on have no eligible entries, so skipping them
            // also avoids a zero total weight.
            if (probability <= 0) continue;
            var eligible = Eligible(r, tier);
            var total = eligible.Sum(c => c.weight);
            // Each item's chance is the rarity's share times its weight fraction. For example,
            // with rarity 0.4 and weights 3 and 1, the items get 0.3 and 0.1.
            result.Add(new(Rarities[r].Id, probability, eligible.Select(c => (c.item, probability * c.weight / total)).ToList()));
        }
        return result;
    }

    /// <summary>
    /// This is the chance of at least one hit over independent rolls. For example, p = 0.1 over 3
    /// rolls gives 1 − 0.9³ = 0.271. With 0 rolls it is 0.
    /// </summary>
    internal double AtLeastOne(int tier, double modifierDifficulty, double probability) => 1 - Math.Pow(1 - probability, Rolls(tier, modifierDifficulty));

    private static bool Finite(double n) => !(double.IsNaN(n) || double.IsInfinity(n));
    private static void Require(bool valid, string path, string correction)
    {
        // Messages take the form "rewards.yaml <path>: <correction>.", so the path points at the
        // offending YAML key.
        if (!valid) throw new ArgumentException("rewards.yaml " + path + ": " + correction + ".");
    }
}

/// <summary>
/// Carries the inputs used by Budget alongside the resulting roll count and whether MaxRolls
/// clamped it.
/// </summary>
internal sealed class RewardRollBudget(double tierDifficulty, double tierBonusPercent, double modifierPercent, double budget, double costPerRoll, int maxRolls, bool capped, int rolls)
{
    internal double TierDifficulty { get; } = tierDifficulty;
    internal double TierBonusPercent { get; } = tierBonusPercent;
    internal double ModifierPercent { get; } = modifierPercent;
    internal double Budget { get; } = budget;
    internal double CostPerRoll { get; } = costPerRoll;
    internal int MaxRolls { get; } = maxRolls;
    internal bool Capped { get; } = capped;
    internal int Rolls { get; } = rolls;
}
/// <summary>
/// Per-rarity odds at one tier, from Odds. Each item probability already includes the rarity's
/// share.
/// </summary>
internal sealed class RewardOdds(string rarity, double probability, List<(RewardItem item, double probability)> items)
{
    internal string Rarity { get; } = rarity;
    internal double Probability { get; } = probability;
    internal List<(RewardItem item, double probability)> Items { get; } = items;
}

public sealed class RewardItem
{
    public string Id { get; set; } = "";
    public string Prefab { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int MinTier { get; set; } = 1;
    public int MaxTier { get; set; } = 15;
    public int MinQuantity { get; set; } = 1;
    public int MaxQuantity { get; set; } = 1;
    public string TabletTheme { get; set; } = "";
    public bool RandomLegendarySetRune { get; set; }
    /// <summary>
    /// 0 means the encounter's own tier. 1 to 15 selects a fixed tier.
    /// </summary>
    public int TabletTier { get; set; }
}

public sealed class RewardWeight
{
    public string Item { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when omitted. Validation requires a value greater than 0 and at most
    /// 1,000,000.
    /// </summary>
    public double Weight { get; set; } = 1;
}

/// <summary>
/// The position of a rarity in the catalog's list decides which tables it can fall back to.
/// </summary>
public sealed class RewardRarity
{
    public string Id { get; set; } = "";
    public double Probability { get; set; }
    public List<RewardWeight> Entries { get; set; } = new();
}

public sealed class RewardRules
{
    public double BudgetPerRoll { get; set; } = 10;
    public int MaxRolls { get; set; } = 10000;
    public List<RewardTier> Tiers { get; set; } = new();
    public Dictionary<string, double> CategoryDifficulty { get; set; } = new();
    public Dictionary<string, double> ModifierDifficulty { get; set; } = new();
}

public sealed class RewardTier
{
    public double Difficulty { get; set; }
    public double BonusPercent { get; set; }
}
