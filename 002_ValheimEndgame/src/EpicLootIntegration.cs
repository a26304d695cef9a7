/*
 * Connects ritual tablets to Epic Loot entirely through reflection on the EpicLoot.API type.
 * Register builds a JSON definition for every population, hazard, totem and forced-creature
 * effect, then adds each one or updates it when an earlier call already stored Epic Loot's
 * returned name; Refresh repeats that and clears the set cache. Read turns the magic JSON stored
 * on a tablet back into a TabletEffects value, using lookup tables that Register fills, so
 * forced-creature effects and display labels are recognised only after Register has run.
 * RewardSets and CreateSetRune pick a legendary set that fits a completion tier and ask Epic Loot
 * to build a set runestone for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static ValheimEndgame.Yaml;

namespace ValheimEndgame
{
    /// <summary>Epic Loot magic rolled on ritual tablets.</summary>
    internal static class EpicLootIntegration
    {
        /// <summary>
        /// Maps each population effect ID to a role key and a noun phrase. The role key becomes the
        /// PopulationByRole key in Read, or "boss" for the extra-boss count. The noun phrase fills
        /// the display text and the description.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> populationEffects = new Dictionary<string, (string, string)>
        {
            ["VE_PopulationStandard"] = ("standard", "standard monsters"),
            ["VE_PopulationSupport"] = ("magic", "support monsters"),
            ["VE_PopulationElite"] = ("rare", "elite monsters"),
            ["VE_PopulationBosses"] = ("boss", "bosses and minibosses")
        };
        /// <summary>
        /// Keys double as TabletEffects property names. Register prefixes "VE_" to form the effect
        /// ID and Read strips those three characters to find the property. Texts containing {0} are
        /// formatted with the rolled count.
        /// </summary>
        private static readonly Dictionary<string, string> hazards = new Dictionary<string, string>
        {
            ["BearTraps"] = "The room contains bear traps",
            ["Ballistae"] = "The room contains hostile ballistae",
            ["Tentacles"] = "The room contains hostile tentacles",
            ["BroodPods"] = "The room contains Seeker brood pods",
            ["Roots"] = "The room contains hostile Elder roots",
            ["ShamanShields"] = "Creatures spawn with a Fuling Shaman shield",
            ["SlowTotems"] = "Movement-slowing totems +{0}",
            ["AttackSlowTotems"] = "Attack-slowing totems +{0}",
            ["EitrTotems"] = "Eitr-draining totems +{0}",
            ["HealthTotems"] = "Health-draining totems +{0}",
            ["ProtectionTotems"] = "Protection totems +{0}",
            ["FrostTotems"] = "Frost-pulse totems +{0}",
            ["FireTotems"] = "Fire-pulse totems +{0}",
            ["FireballTotems"] = "Fireball totems +{0}",
            ["IceShardTotems"] = "Ice Shard totems +{0}",
            ["MistileTotems"] = "Mistile totems +{0}"
        };
        /// <summary>
        /// Maps an effect ID to the name Epic Loot returned from AddMagicEffect. An existing entry
        /// makes later Register calls use UpdateMagicEffect instead of adding the effect again.
        /// </summary>
        private static readonly Dictionary<string, string> registeredEffects = new Dictionary<string, string>();
        /// <summary>
        /// Display format per effect ID, filled by Register and read by EffectLabel.
        /// </summary>
        private static readonly Dictionary<string, string> effectTexts = new Dictionary<string, string>();
        /// <summary>
        /// Maps each per-creature effect ID to the SLS modifier it forces. It is read by the
        /// requirement callback, the mutual-exclusion list and Read.
        /// </summary>
        private static readonly Dictionary<string, ForcedCreatureModifier> forcedEffects =
            new Dictionary<string, ForcedCreatureModifier>();
        private const string SlsAvailableRequirement = "melravex.ValheimEndgame.SlsAvailable";
        /// <summary>
        /// Ensures the requirement callback is registered once, however often Register runs.
        /// </summary>
        private static bool slsRequirementRegistered;
        /// <summary>
        /// Sorted set names per rarity, valid only for the ObjectDB object stored in knownSetsFrom.
        /// </summary>
        private static readonly Dictionary<int, IReadOnlyList<string>> knownSets =
            new Dictionary<int, IReadOnlyList<string>>();
        private static ObjectDB knownSetsFrom;
        /// <summary>
        /// The order of the tests matters. Population IDs come first. Forced creatures and
        /// VE_ShamanShields count as creatures. Any other ID ending in "Totems" counts as totems,
        /// and everything else counts as hazards. For example, "VE_FireTotems" gives totems and
        /// "VE_Roots" gives hazards.
        /// </summary>
        internal static string ModifierCategory(string effect) =>
            populationEffects.ContainsKey(effect) ? "population" :
            effect.StartsWith("VE_SLS_", StringComparison.Ordinal) || effect == "VE_ShamanShields" ? "creatures" :
            effect.EndsWith("Totems", StringComparison.Ordinal) ? "totems" :
            "hazards";
        /// <summary>
        /// The ratio is the per-effect override, or else the category default, and a category
        /// missing from configuration throws. Population effects scale by value / DifficultyPer,
        /// totems by their count, and all others add a flat ratio. For example, ratio 2 with value
        /// 30 and DifficultyPer 10 gives 6, while a totem with ratio 5 and count 3 gives 15.
        /// </summary>
        internal static double RewardBonus(RewardCatalog rewards, string effect, double value)
        {
            var ratio = rewards.Rules.ModifierDifficulty.TryGetValue(effect, out var configured)
                ? configured : rewards.Rules.CategoryDifficulty[ModifierCategory(effect)];
            return rewards.PopulationModifiers.TryGetValue(effect, out var population)
                ? ratio * value / population.DifficultyPer
                : ModifierCategory(effect) == "totems" ? ratio * value : ratio;
        }
        internal static string RegisteredEffectNames => string.Join(", ", registeredEffects.Keys);
        /// <summary>
        /// Resolved on every access. Because throwOnError is true, a missing Epic Loot assembly
        /// throws instead of yielding null.
        /// </summary>
        private static Type Api => Type.GetType("EpicLoot.API, EpicLoot", true);
        /// <summary>
        /// Looks up the method by name alone, so overloads are not distinguished. A method that
        /// does not exist throws a MissingMethodException that names it.
        /// </summary>
        private static object Call(string name, params object[] args) =>
            (Api.GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
             ?? throw new MissingMethodException("Epic Loot " + name)).Invoke(null, args);
        /// <summary>
        /// The CreateMagicItem(string, out string) overload, or null when Epic Loot has none.
        /// </summary>
        private static System.Reflection.MethodInfo CreateMagicItem => Api.GetMethod("CreateMagicItem", new[] { typeof(string), typeof(string).MakeByRefType() });

        /// <summary>
        /// Tiers 1–3 give rarity 3, tiers 4–6 give 4, and tiers 7–15 give 5. Any other tier throws.
        /// </summary>
        internal static int SetRewardRarity(int tier)
        {
            if (tier is < 1 or > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(tier));
            }
            return tier <= 3 ? 3 : tier <= 6 ? 4 : 5;
        }

        internal static IReadOnlyList<string> RewardSets(int tier)
        {
            var rarity = SetRewardRarity(tier);
            // The cache is discarded whenever ObjectDB.instance is a different object from the one
            // the sets were collected against.
            if (!ReferenceEquals(knownSetsFrom, ObjectDB.instance))
            {
                knownSets.Clear();
                knownSetsFrom = ObjectDB.instance;
            }
            if (knownSets.TryGetValue(rarity, out var sets))
            {
                return sets;
            }
            var api = Call("GetApiVersion");
            // Requires an int API version of at least 4 and the out-parameter overload of
            // CreateMagicItem. Without both it fails before any lookup.
            if (!(api is int version) || version < 4
                || CreateMagicItem == null)
            {
                throw new InvalidOperationException("Set runestone rewards require Epic Loot 0.15.4 with API 4 or newer.");
            }
            var helper = Type.GetType("EpicLoot.LegendarySystem.UniqueLegendaryHelper, EpicLoot", true);
            var lookup = helper.GetMethod("TryGetLegendaryInfo");
            var setForItem = helper.GetMethod("GetSetForLegendaryItem");
            var values = new HashSet<string>(StringComparer.Ordinal);
            // For each legendary ID, TryGetLegendaryInfo fills args[1] through its out parameter,
            // and that info is passed to GetSetForLegendaryItem. Blank set names are skipped, and
            // the HashSet keeps each set once even when several legendaries share it.
            foreach (string legendary in (IEnumerable<string>)Call("GetLegendaryIDs", rarity))
            {
                var args = new object[] { legendary, null };
                if (lookup.Invoke(null, args) is true
                    && setForItem.Invoke(null, new[] { args[1] }) is string @set && !string.IsNullOrWhiteSpace(@set))
                {
                    values.Add(@set);
                }
            }
            if (values.Count == 0)
            {
                throw new InvalidOperationException($"Epic Loot has no registered sets available at rarity {rarity} for the tier {tier} completion reward.");
            }
            // Ordinal sorting fixes the order that CreateSetRune indexes into randomly.
            var result = Array.AsReadOnly(values.OrderBy(name => name, StringComparer.Ordinal).ToArray());
            knownSets.Add(rarity, result);
            return result;
        }

        internal static ItemDrop.ItemData CreateSetRune(int tier)
        {
            var sets = RewardSets(tier);
            // The integer overload of Random.Range excludes its upper bound, so any index from 0
            // to Count-1 can be picked. RewardSets never returns an empty list.
            var selected = sets[UnityEngine.Random.Range(0, sets.Count)];
            var build = JsonWriter.Serialize(new
            {
                always = true,
                rarity = SetRewardRarity(tier),
                set = selected,
                effects = Array.Empty<object>()
            });
            // The second slot receives the out error text, which is quoted in the exception when
            // no item comes back.
            var args = new object[] { build, "" };
            var item = CreateMagicItem.Invoke(null, args) as ItemDrop.ItemData
                ?? throw new InvalidOperationException("Epic Loot could not create the completion set runestone: " + args[1]);
            item.m_stack = 1;
            return item;
        }

        // Registers the tablet magic effects with Epic Loot.
        internal static void Register()
        {
            // The callback approves only forced-creature effects whose modifier SlsIntegration
            // reports as available. Other effects never list this requirement in upgradeCost.
            if (!slsRequirementRegistered)
            {
                Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> requirement =
                    (item, magicItem, effectType, lootRoll, augmentRoll, runeRoll) =>
                        forcedEffects.TryGetValue(effectType, out var forced) && SlsIntegration.IsAvailable(forced);
                if (Call("RegisterMagicEffectRequirement", SlsAvailableRequirement, requirement) is not true)
                {
                    throw new InvalidOperationException("Epic Loot could not register the tablet SLS availability requirement.");
                }
                slsRequirementRegistered = true;
            }
            // Falls back to defaults when the plugin or its catalog is not loaded yet.
            var tabletBalance = (Plugin.Instance?.Catalog?.Tablets) ?? new TabletBalance();
            var rewards = (Plugin.Instance?.Catalog?.Rewards) ?? ConfigurationLoader.LoadRewardDefaults();
            var effects = new Dictionary<string, (string Text, string Description, float Max)>();
            foreach (var kvp in populationEffects)
            {
                // Boss text has no percent sign because its value is a count. Every entry uses 1
                // as its fixed fallback value.
                effects.Add(kvp.Key, (
                    (kvp.Value.Item1 == "boss" ? "More " + kvp.Value.Item2 + " +{0}" : "More " + kvp.Value.Item2 + " +{0}%"),
                    kvp.Value.Item1 == "boss"
                        ? "Adds {0} bosses or minibosses per wave, shared across existing boss and miniboss entries. Waves without bosses or minibosses are unchanged."
                        : "Increases the number of " + kvp.Value.Item2 + " in each wave by {0}%. Each creature entry rounds up to a whole creature. Waves without this role are unchanged.", 1));
            }
            foreach (var kvp in hazards)
            {
                effects.Add("VE_" + kvp.Key, (kvp.Value, TabletEffectDescriptions.Hazard(kvp.Key, tabletBalance), 1));
            }
            // Forced creatures use Epic Loot's numbered enum but a distinct effect token per creature.
            foreach (var mod in SlsIntegration.AvailableModifiers())
            {
                // The hex of the name's UTF-8 bytes forms an ASCII token for each name. Adding
                // mod.Type lets the same creature name with different types produce separate IDs.
                string suffix = System.BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(mod.Name)).Replace("-", "");
                string effect = "VE_SLS_" + mod.Type + "_" + suffix;
                forcedEffects[effect] = mod;
                effects[effect] = ("All monsters have " + mod.Name, TabletEffectDescriptions.Creature(mod.Name), 1);
            }
            foreach (var kvp in effects)
            {
                string effect = kvp.Key;
                effectTexts[effect] = kvp.Value.Text;
                // Lists the other forced IDs that share this creature name, so a tablet cannot
                // roll the same creature twice. Read also rejects such a pair.
                var mutuallyExclusive = forcedEffects.TryGetValue(effect, out var forced)
                    ? forcedEffects.Where(other => other.Key != effect && other.Value.Name == forced.Name).Select(other => other.Key).ToArray()
                    : Array.Empty<string>();
                object range = new { min = kvp.Value.Max, max = kvp.Value.Max, step = 1 };
                PopulationModifier population = rewards.PopulationModifiers.TryGetValue(effect, out var configured) ? configured : null;
                // Configured population effects use their own ranges. Counted totems allow at most
                // min(rarity index + 1, 4), so Magic allows 1, Rare 2, Epic 3, and Legendary or
                // higher 4. All other effects are fixed at 1. The rarities in conditions come from
                // these keys, so a boss range validated without Magic and Rare only rolls from
                // Epic up.
                Dictionary<string, object> values = population != null
                    ? population.Ranges.ToDictionary(entry => entry.Key, entry => (object)new { min = entry.Value.Min, max = entry.Value.Max, step = 1 })
                    : TabletEffects.CountedTotems.ContainsKey(effect)
                    ? PopulationModifier.Rarities.Select((rarity, index) => new { rarity, maximum = Math.Min(index + 1, 4) }).ToDictionary(entry => entry.rarity, entry => (object)new { min = 1, max = entry.maximum, step = 1 })
                    : PopulationModifier.Rarities.ToDictionary(rarity => rarity, _ => range);
                string json = JsonWriter.Serialize(new
                {
                    effect,
                    displayName = kvp.Value.Text,
                    description = kvp.Value.Description + TabletEffectDescriptions.Reward(effect, rewards),
                    maxRank = 1,
                    negative = true,
                    onlyEnchant = false,
                    onlyFromLootTable = false,
                    conditions = new
                    {
                        lootRoll = forced?.Name == "Lootbags" || forced?.Name == "Alert" || forced?.Name == "Big" || forced?.Name == "BossSummoner",
                        onlyFromSetItem = false,
                        mutuallyExclusive,
                        itemTypes = new[] { "Tablet" },
                        rarities = values.Keys.ToArray(),
                        upgradeCost = forced != null ? new[] { SlsAvailableRequirement } : Array.Empty<string>()
                    },
                    rarities = values
                });
                // Updates an effect that was added before and adds a new one otherwise. A
                // rejection or an empty returned name throws, so the failing effect is never
                // recorded.
                if (registeredEffects.TryGetValue(effect, out var registered))
                {
                    if (Call("UpdateMagicEffect", registered, json) is not true)
                    {
                        throw new InvalidOperationException("Epic Loot could not update " + effect);
                    }
                }
                else if (Call("AddMagicEffect", json) is not string name || name.Length == 0)
                {
                    throw new InvalidOperationException("Epic Loot rejected " + effect);
                }
                else
                {
                    registeredEffects.Add(effect, name);
                }
            }
        }

        /// <summary>
        /// Re-registers only after an earlier Register has added at least one effect. The first
        /// registration therefore still needs an explicit Register call.
        /// </summary>
        internal static void Refresh()
        {
            knownSets.Clear();
            if (registeredEffects.Count > 0)
            {
                Register();
            }
        }

        /// <summary>
        /// Returns -1 for an item without magic JSON and throws for a rarity outside 0–5.
        /// </summary>
        internal static int Rarity(ItemDrop.ItemData item)
        {
            var json = Call("GetMagicItemJson", item) as string;
            if (string.IsNullOrWhiteSpace(json))
            {
                return -1;
            }
            var data = CompatibleReader.Deserialize<MagicData>(json);
            if (data.Rarity is < 0 or > 5) throw new InvalidOperationException("Invalid tablet rarity.");
            return data.Rarity;
        }

        /// <summary>
        /// Formats the value with at most two decimals in the invariant culture. For example, 3 in
        /// "Fireball totems +{0}" gives "Fireball totems +3", and 12.5 gives "More elite monsters
        /// +12.5%". An effect without a format shows its raw ID.
        /// </summary>
        private static string EffectLabel(string effect, float value) => effectTexts.TryGetValue(effect, out var format)
            ? string.Format(CultureInfo.InvariantCulture, format, value.ToString("0.##", CultureInfo.InvariantCulture))
            : effect;

        /// <summary>
        /// Starts from the configured balance values, so a non-magic tablet returns them unchanged
        /// with HasModifiers left false.
        /// </summary>
        internal static TabletEffects Read(ItemDrop.ItemData item)
        {
            var balance = Plugin.Instance.Catalog.Tablets;
            var effects = new TabletEffects
            {
                ProtectionReductionPercent = balance.ProtectionReductionPercent,
                TotemRadius = balance.TotemRadius,
                MovementSlowPercent = balance.MovementSlowPercent,
                AttackSlowPercent = balance.AttackSlowPercent,
                EitrDrainPercent = balance.EitrDrainPercent,
                HealthDrainPercent = balance.HealthDrainPercent,
                FireDamage = balance.FireDamage,
                FrostDamage = balance.FrostDamage,
                HazardDamagePerTierPercent = balance.HazardDamagePerTierPercent,
                FireballOrbDamage = balance.FireballOrbDamage,
                IceShardOrbDamage = balance.IceShardOrbDamage,
                MistileOrbDamage = balance.MistileOrbDamage
            };
            var json = Call("GetMagicItemJson", item) as string;
            if (string.IsNullOrWhiteSpace(json))
            {
                return effects;
            }
            var data = CompatibleReader.Deserialize<MagicData>(json);
            effects.HasModifiers = data.Effects.Count > 0;
            var seen = new HashSet<string>();
            foreach (var effect in data.Effects)
            {
                // Each effect type may appear once, with a finite value from 0 to 500. One bad
                // effect rejects the whole tablet.
                if (!seen.Add(effect.EffectType)
                    || float.IsNaN(effect.EffectValue) || float.IsInfinity(effect.EffectValue)
                    || effect.EffectValue < 0 || effect.EffectValue > 500)
                {
                    throw new System.InvalidOperationException("Invalid tablet magic effect.");
                }
                var rewards = Plugin.Instance.Catalog.Rewards;
                var population = populationEffects.TryGetValue(effect.EffectType, out var value);
                // Every recognised effect, hazards included, adds its bonus to LootBonusPercent
                // and records a labelled contribution before its own handling runs.
                var rewardBonus = RewardBonus(rewards, effect.EffectType, effect.EffectValue);
                effects.LootBonusPercent += rewardBonus;
                effects.RewardContributions.Add(new RewardContribution(EffectLabel(effect.EffectType, effect.EffectValue), rewardBonus));
                if (population)
                {
                    if (value.Item1 == "boss")
                    {
                        // A boss count must be a whole number and no larger than the highest Max
                        // across the configured rarity ranges.
                        if (effect.EffectValue != Math.Floor(effect.EffectValue) || effect.EffectValue > rewards.PopulationModifiers[effect.EffectType].Ranges.Values.Max(range => range.Max))
                        {
                            throw new System.InvalidOperationException("This tablet uses an unsupported boss count. Create a new tablet with current effects.");
                        }
                        effects.ExtraBossesPerWave = (int)effect.EffectValue;
                    }
                    else
                    {
                        // Stores a multiplier: a rolled 25 becomes 1.25.
                        effects.PopulationByRole[value.Item1] = 1 + effect.EffectValue / 100;
                    }
                }
                else if (forcedEffects.TryGetValue(effect.EffectType, out var forced))
                {
                    // Two IDs forcing the same creature name conflict even when their types
                    // differ.
                    if (effects.ForcedModifiers.Any(existing => existing.Name == forced.Name))
                    {
                        throw new System.InvalidOperationException("Conflicting tablet SLS modifier " + forced.Name + ". Create a new tablet with current effects.");
                    }
                    effects.ForcedModifiers.Add(new ForcedCreatureModifier { Name = forced.Name, Type = forced.Type });
                }
                else if (effect.EffectType.StartsWith("VE_", StringComparison.Ordinal)
                         && hazards.ContainsKey(effect.EffectType.Substring(3)))
                {
                    var propertyName = effect.EffectType.Substring(3);
                    // Counted totems must be whole numbers from 1 to 4. The count is stored under
                    // the kind key, such as "flame" for VE_FireTotems.
                    if (TabletEffects.CountedTotems.TryGetValue(effect.EffectType, out var totemKind))
                    {
                        if (effect.EffectValue != Math.Floor(effect.EffectValue) || effect.EffectValue < 1 || effect.EffectValue > 4)
                        {
                            throw new System.InvalidOperationException("Totem modifiers require a whole spawn count from 1 to 4.");
                        }
                        effects.TotemCounts[totemKind] = (int)effect.EffectValue;
                    }
                    // Sets, by reflection, the bool property whose name equals the hazard key, so
                    // every hazard key must have a matching TabletEffects property.
                    typeof(TabletEffects).GetProperty(propertyName).SetValue(effects, true, null);
                }
                else
                {
                    throw new System.InvalidOperationException("Unsupported tablet effect " + effect.EffectType + ". Create a new tablet with current effects.");
                }
            }
            return effects;
        }

        /// <summary>
        /// Shapes for deserialising Epic Loot's magic item JSON in Rarity and Read.
        /// </summary>
        internal sealed class MagicData { public int Rarity { get; set; } public List<MagicEffect> Effects { get; set; } = new List<MagicEffect>(); }
        internal sealed class MagicEffect { public string EffectType { get; set; } = ""; public float EffectValue { get; set; } }
    }
}
