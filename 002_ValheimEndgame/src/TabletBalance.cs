/*
 * Holds configurable tablet numbers. TabletBalance defaults are copied into each TabletEffects by
 * EpicLootIntegration.Read. PopulationModifier and PopulationRange give per-rarity count limits
 * and reward scaling for population effects, checked by Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimEndgame
{
    /// <summary>Exported values for effects applied when a tablet ritual starts.</summary>
    public sealed class TabletBalance
    {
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
    }

    /// <summary>One population category's increment and minimum/maximum count per wave rarity.</summary>
    public sealed class PopulationModifier
    {
        /// <summary>
        /// Divides the rolled value in EpicLootIntegration.RewardBonus, so larger values lower the
        /// reward per unit of population.
        /// </summary>
        public double DifficultyPer { get; set; }
        public Dictionary<string, PopulationRange> Ranges { get; set; } = new Dictionary<string, PopulationRange>();
        /// <summary>
        /// The order matters: counted totem limits come from the index, and boss modifiers skip the
        /// first two entries.
        /// </summary>
        internal static readonly string[] Rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
        /// <summary>
        /// Bosses need exactly the four entries from Epic upward, and other effects need all six.
        /// Every range needs Min of at least 1 and Max no lower than Min, with Max capped at 20 for
        /// bosses and 500 otherwise. For example, a boss Max of 25 throws.
        /// </summary>
        internal void Validate(bool bosses)
        {
            var expected = bosses ? Rarities.Skip(2).ToArray() : Rarities;
            if (double.IsNaN(DifficultyPer) || double.IsInfinity(DifficultyPer) || DifficultyPer < .01 || DifficultyPer > 500
                || Ranges == null || Ranges.Count != expected.Length || expected.Any(rarity => !Ranges.ContainsKey(rarity))
                || Ranges.Values.Any(range => range == null || range.Min < 1 || range.Max < range.Min || range.Max > (bosses ? 20 : 500)))
            {
                throw new ArgumentException("Population modifiers require a positive difficultyPer and whole-number ranges for each allowed rarity; boss counts are limited to 20 per wave.");
            }
        }
    }
    /// <summary>
    /// Inclusive count limits for one rarity, passed to Epic Loot as min and max.
    /// </summary>
    public sealed class PopulationRange { public int Min { get; set; } public int Max { get; set; } }
}
