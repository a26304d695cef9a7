/*
 * TabletEffects is the parsed result of one tablet's magic, filled by EpicLootIntegration.Read and
 * then used when a ritual starts. It holds population multipliers, the extra boss count, hazard
 * flags, totem counts, forced creature modifiers and the loot bonus with its labelled
 * contributions. RewardContribution records one labelled bonus, and ForcedCreatureModifier names
 * one SLS creature modifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ValheimEndgame.Yaml;

namespace ValheimEndgame
{
    /// <summary>All directly supported modifiers from one tablet.</summary>
    public sealed class TabletEffects
    {
        /// <summary>
        /// Maps a counted totem effect ID to the kind key that TotemCounts and TotemCount use.
        /// </summary>
        internal static readonly Dictionary<string, string> CountedTotems = new Dictionary<string, string>
        {
            ["VE_SlowTotems"] = "movement",
            ["VE_AttackSlowTotems"] = "attack",
            ["VE_EitrTotems"] = "eitr",
            ["VE_HealthTotems"] = "health",
            ["VE_ProtectionTotems"] = "protection",
            ["VE_FrostTotems"] = "frost",
            ["VE_FireTotems"] = "flame",
            ["VE_FireballTotems"] = "fireball",
            ["VE_IceShardTotems"] = "iceshard",
            ["VE_MistileTotems"] = "mistile"
        };

        internal bool HasModifiers { get; set; }
        /// <summary>
        /// An unselected totem gives 0 and a selected totem without a stored count gives 1. A
        /// stored count outside 1–4 throws.
        /// </summary>
        internal int TotemCount(bool selected, string kind)
        {
            if (!selected)
            {
                return 0;
            }
            var count = TotemCounts.TryGetValue(kind, out var configured) ? configured : 1;
            if (count is < 1 or > 4)
            {
                throw new System.InvalidOperationException("Totem count must be between 1 and 4.");
            }
            return count;
        }

        // Additive loot bonus from magic rolled onto this tablet.
        public double LootBonusPercent { get; set; }
        /// <summary>
        /// One entry per effect read, holding the display label and its share of LootBonusPercent.
        /// </summary>
        internal List<RewardContribution> RewardContributions { get; } = new List<RewardContribution>();
        public int ExtraBossesPerWave { get; set; }
        /// <summary>
        /// Maps a role key to a count multiplier, where 1.25 means 25% more of that role.
        /// </summary>
        public Dictionary<string, float> PopulationByRole { get; set; } = new Dictionary<string, float>();
        /// <summary>
        /// These flag names must match the hazard keys in EpicLootIntegration, because Read sets
        /// them by property name.
        /// </summary>
        public bool BearTraps { get; set; }
        public bool Ballistae { get; set; }
        public bool Tentacles { get; set; }
        public bool BroodPods { get; set; }
        public bool Roots { get; set; }
        public bool ShamanShields { get; set; }
        public bool SlowTotems { get; set; }
        public bool AttackSlowTotems { get; set; }
        public bool EitrTotems { get; set; }
        public bool HealthTotems { get; set; }
        public bool ProtectionTotems { get; set; }
        public bool FrostTotems { get; set; }
        public bool FireTotems { get; set; }
        public bool FireballTotems { get; set; }
        public bool IceShardTotems { get; set; }
        public bool MistileTotems { get; set; }
        public Dictionary<string, int> TotemCounts { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// These defaults match TabletBalance, but Read overwrites each of them with the configured
        /// balance.
        /// </summary>
        public float ProtectionReductionPercent { get; set; } = 20f;
        public float TotemRadius { get; set; } = 12f;
        public float MovementSlowPercent { get; set; } = 20f;
        public float AttackSlowPercent { get; set; } = 20f;
        public float EitrDrainPercent { get; set; } = 5f;
        public float HealthDrainPercent { get; set; } = 5f;
        public float FireDamage { get; set; } = 100f;
        public float FrostDamage { get; set; } = 90f;
        public float HazardDamagePerTierPercent { get; set; } = 10f;
        public float FireballOrbDamage { get; set; } = 100f;
        public float IceShardOrbDamage { get; set; } = 100f;
        public float MistileOrbDamage { get; set; } = 100f;
        public List<ForcedCreatureModifier> ForcedModifiers { get; set; } = new List<ForcedCreatureModifier>();
    }

    /// <summary>One configured Epic Loot contribution to a rolled tablet.</summary>
    internal sealed class RewardContribution
    {
        internal RewardContribution(string label, double percent) { Label = label; Percent = percent; }
        internal string Label { get; }
        internal double Percent { get; }
    }

    /// <summary>
    /// Read copies Name and Type into a new instance instead of sharing the registered one.
    /// </summary>
    public sealed class ForcedCreatureModifier
    {
        public string Name { get; set; } = "";
        public int Type { get; set; }
    }
}
