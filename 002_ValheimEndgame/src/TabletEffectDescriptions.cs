/*
 * Builds the English tooltip text for tablet rewards, hazards and creature modifiers from fixed
 * templates and tuning values. The reward wording depends on whether the effect is a population
 * modifier. Hazard text fills in range, percentages and damage from TabletBalance. Creature text
 * maps Star Level System modifier names to sentences. Every number passes through Number, so
 * formatting does not depend on culture and shows at most three decimals.
 */
using System;
using System.Globalization;

namespace ValheimEndgame
{
    // Keeps tablet details consistent anywhere the same effect is presented.
    internal static class TabletEffectDescriptions
    {
        internal static string Reward(string effect, RewardCatalog rewards)
        {
            // Population effects are described per step of DifficultyPer; all other effects report
            // the bonus for a single unit.
            if (rewards.PopulationModifiers.TryGetValue(effect, out PopulationModifier population)) {
                string basis = effect == "VE_PopulationBosses" ? "additional boss/miniboss per wave" : "population increase";
                // The boss effect counts creatures while the other population effects count
                // percent. DifficultyPer 10 reads "per 10% population increase", and the boss
                // effect with 1 reads "per 1 additional boss/miniboss per wave".
                string unit = Number(population.DifficultyPer) + (effect == "VE_PopulationBosses" ? " " : "% ");
                // The bonus is computed for DifficultyPer units, which matches the step named in
                // the text.
                return " +" + Number(EpicLootIntegration.RewardBonus(rewards, effect, population.DifficultyPer)) + "% to rewards budget per " + unit + basis;
            }
            double bonus = EpicLootIntegration.RewardBonus(rewards, effect, 1);
            // Effects in the totems category get "per totem" added to the sentence.
            return " +" + Number(bonus) + "% to rewards budget" + (EpicLootIntegration.ModifierCategory(effect) == "totems" ? " per totem" : "");
        }

        internal static string Hazard(string name, TabletBalance balance)
        {
            // This range is used by the aura totems (slow, attack slow, eitr, health and
            // protection); the pulse and orb texts use their own fixed distances.
            string spacing = Number(balance.TotemRadius);
            // The 80% cap is written into the text here and is not read from balance.
            string cap = Number(80);
            string description;
            switch (name)
            {
                case "BearTraps": description = "Armed traps trigger when a player steps on them. Avoid the traps or destroy them."; break;
                case "Ballistae": description = "Hostile ballistae fire at players without running out of ammunition. Destroy them to stop their attacks."; break;
                case "Tentacles": description = "Hostile tentacles attack players in the room. Kill them to remove the threat."; break;
                case "BroodPods": description = "Seeker eggs hatch when a player comes within 5 meters. Destroy the eggs before approaching or fight the Seeker brood."; break;
                case "Roots": description = "Hostile Elder roots attack players in the room. Kill the roots or stay out of their reach."; break;
                case "ShamanShields": description = "Monsters start with a Fuling Shaman shield that absorbs damage until it breaks or expires."; break;
                case "SlowTotems": description = "Each totem reduces the movement speed of players within " + spacing + " meters by " + Number(balance.MovementSlowPercent) + "%. Reductions add, up to " + cap + "% in total. The reduction is halved while swimming."; break;
                case "AttackSlowTotems": description = "Each totem reduces the attack animation speed of players within " + spacing + " meters by " + Number(balance.AttackSlowPercent) + "%. Reductions add, up to " + cap + "% in total."; break;
                case "EitrTotems": description = "Each totem drains " + Number(balance.EitrDrainPercent) + "% of maximum Eitr per second from players within " + spacing + " meters. Drains add."; break;
                case "HealthTotems": description = "Each totem drains " + Number(balance.HealthDrainPercent) + "% of maximum health per second from players within " + spacing + " meters. Armor does not reduce it. Drains add."; break;
                case "ProtectionTotems": description = "Each totem reduces damage taken by encounter monsters within " + spacing + " meters by " + Number(balance.ProtectionReductionPercent) + "%. Reductions add, up to " + cap + "% in total. This affects direct damage and damage over time. Destroy each totem or move monsters out of range to remove its contribution."; break;
                case "FrostTotems": description = Pulse("frost", balance.FrostDamage, balance); break;
                case "FireTotems": description = Pulse("fire", balance.FireDamage, balance); break;
                case "FireballTotems": description = Orbs("fireballs", balance.FireballOrbDamage, "fire", "set players on fire", balance); break;
                case "IceShardTotems": description = Orbs("ice shards", balance.IceShardOrbDamage, "frost", "slow players", balance); break;
                case "MistileTotems": description = Orbs("Mistiles", balance.MistileOrbDamage, "blunt", "stagger and knock back players", balance); break;
                // An unknown name throws ArgumentOutOfRangeException instead of producing text.
                default: throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown tablet hazard.");
            }
            // Names ending in Totems, checked case-sensitively, get an extra sentence containing a
            // literal {0} placeholder that this method does not fill. Names such as BearTraps or
            // Roots get nothing added.
            return description + (name.EndsWith("Totems", StringComparison.Ordinal) ? " Spawns {0} totems per wave (maximum four). Destroy each totem with chop or pickaxe damage to stop its effect." : "");
        }

        private static string Pulse(string element, float damage, TabletBalance balance)
        {
            // The 4 second interval and the 12 meter reach are fixed in the text; only the damage
            // and the per-tier percentage come from the arguments. For example, damage 10 with 20
            // per tier reads "deals 10 frost damage at Tier 1, plus 20% of that for each higher
            // tier".
            return "Releases a " + element + " pulse every 4 seconds that hits players within " + Number(12) + " meters. Each pulse deals " + Number(damage) + " " + element + " damage at Tier 1, plus " + Number(balance.HazardDamagePerTierPercent) + "% of that for each higher tier. Move away from the totem or destroy it.";
        }

        private static string Orbs(string orbs, float damage, string type, string status, TabletBalance balance)
        {
            // The orb count, the 5 meter orbit and the 10 second return are fixed. The status
            // phrase is inserted after "It can", so callers pass a verb phrase such as "slow
            // players".
            return "4 " + orbs + " circle the totem " + Number(5) + " meters away. Each one that touches a player deals " + Number(damage) + " " + type + " damage at Tier 1, plus " + Number(balance.HazardDamagePerTierPercent) + "% of that for each higher tier. It can " + status + " and returns after " + Number(10) + " seconds. Dodge, block, or stay clear of the ring.";
        }

        /// <summary>
        /// Maps an SLS modifier name to a sentence. Unlike Hazard, an unlisted name does not throw:
        /// it falls back to a generic line that names the modifier, so "Glow" would read "Adds the
        /// Glow modifier.".
        /// </summary>
        internal static string Creature(string name)
        {
            string effect;
            switch (name) {
                case "Alert": effect = "Monsters can hear players from farther away."; break;
                case "Big": effect = "Monsters are larger and have more health."; break;
                case "Fast": effect = "Monsters move faster."; break;
                case "Brutal": effect = "Monsters attack faster."; break;
                case "Fire": effect = "Monster attacks deal additional fire damage."; break;
                case "Frost": effect = "Monster attacks deal additional frost damage."; break;
                case "Poison": effect = "Monster attacks deal additional poison damage."; break;
                case "Lightning": effect = "Monster attacks deal additional lightning damage."; break;
                case "ElementalChaos": effect = "Monster attacks deal additional damage of a randomly selected elemental type."; break;
                case "StaminaDrain": effect = "Monster attacks also drain the target's stamina."; break;
                case "EitrDrain": effect = "Monster attacks also drain the target's Eitr."; break;
                case "ResistSlash": effect = "Monsters resist slashing damage."; break;
                case "ResistBlunt": effect = "Monsters resist blunt damage."; break;
                case "ResistPierce": effect = "Monsters resist piercing damage."; break;
                case "ResistFire": effect = "Monsters resist fire damage."; break;
                case "ResistFrost": effect = "Monsters resist frost damage."; break;
                case "ResistPoison": effect = "Monsters resist poison damage."; break;
                case "ResistSpirit": effect = "Monsters resist spirit damage."; break;
                case "FireNova": effect = "Monsters release a damaging fire explosion when they die."; break;
                case "PoisonNova": effect = "Monsters release a damaging poison explosion when they die."; break;
                case "LifeLink": effect = "Monsters can redirect part of incoming damage to another nearby creature."; break;
                case "SoulEater": effect = "A monster's death strengthens and heals nearby creatures."; break;
                case "Splitter": effect = "Monsters split into additional creatures when they die."; break;
                case "Evolving": effect = "Monsters can gain a level and heal after killing enough other creatures."; break;
                case "BossSummoner": effect = "Monsters can summon additional creatures from the configured biome selection."; break;
                case "Lootbags": effect = "Monsters move faster and have more health. Star Level System also adds loot when their normal drops are generated."; break;
                default: effect = "Adds the " + name + " modifier. Its behavior is defined by the installed Star Level System configuration."; break;
            }
            // Every branch, including the fallback, gets the same closing sentences.
            return effect + " Applies to all encounter monsters. Modifier strength follows the Star Level System configuration.";
        }

        /// <summary>
        /// Float arguments widen to double, and "0.###" drops trailing zeros and rounds to three
        /// places: 12 gives "12", 0.1f gives "0.1", and 1.23456 gives "1.235". The invariant
        /// culture keeps a dot as the decimal separator.
        /// </summary>
        private static string Number(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
