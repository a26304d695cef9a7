/*
 * Defines Endgame tablet magic effects in Epic Loot and turns a tablet's rolled effects back into
 * TabletEffects. Register builds one JSON-compatible definition for each population role, hazard
 * and SLS modifier. It adds each definition through the Epic Loot API, found by reflection, and
 * records the returned key so that later Refresh calls update the definition instead of adding it
 * again. Read asks Epic Loot for an item's magic JSON, checks each effect, and maps it to
 * population multipliers, forced SLS modifiers or hazard flags while summing loot bonuses.
 * LegendaryRewardSets and CreateLegendarySetRune read legendary set data to build a single set
 * runestone reward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValheimEndgame;

/// <summary>Registers and reads Endgame tablet magic through Epic Loot.</summary>
internal static class EpicLootIntegration
{
    /// <summary>
    /// Rarity index passed to Epic Loot for legendary items: it selects which legendary IDs are
    /// listed and is the rarity field of the reward payload.
    /// </summary>
    private const int LegendaryRarity = 3;
    /// <summary>
    /// Maps each population effect ID to the TabletBalance role whose percentage it rolls at and to
    /// the noun shown in its name. Read also uses the role as the PopulationByRole key.
    /// </summary>
    private static readonly Dictionary<string, (string Role, string Noun)> populationEffects = new()
    {
        ["VE_PopulationStandard"] = ("standard", "standard monsters"),
        ["VE_PopulationSupport"] = ("magic", "support monsters"),
        ["VE_PopulationElite"] = ("rare", "elite monsters"),
        ["VE_PopulationBosses"] = ("boss", "bosses and minibosses")
    };
    /// <summary>
    /// Maps each effect ID to the key Epic Loot returned from AddMagicEffect. A non-empty map means
    /// Register has run, which Refresh relies on.
    /// </summary>
    private static readonly Dictionary<string, string> registeredEffects = new();
    /// <summary>
    /// Maps generated VE_SLS_ IDs to the SLS modifier they force. Register fills it and Read
    /// consults it, so Read accepts only forced modifiers registered in this session.
    /// </summary>
    private static readonly Dictionary<string, ForcedCreatureModifier> forcedEffects = new();
    /// <summary>
    /// Hazard names double as TabletEffects bool property names. Register prefixes them with VE_,
    /// and Read strips that prefix to set the property by reflection, so a new key needs a matching
    /// property.
    /// </summary>
    private static readonly Dictionary<string, string> hazards = new()
    {
        ["BearTraps"] = "The room contains bear traps",
        ["Ballistae"] = "The room contains hostile ballistae",
        ["Tentacles"] = "The room contains hostile tentacles",
        ["BroodPods"] = "The room contains Seeker brood pods",
        ["Roots"] = "The room contains hostile Elder roots",
        ["BurningGround"] = "The room contains burning ground",
        ["FireQuadrants"] = "Fire moves between four room quadrants",
        ["ShamanShields"] = "Creatures spawn with a Fuling Shaman shield",
        ["SlowTotems"] = "One destructible movement-slowing totem spawns each wave",
        ["AttackSlowTotems"] = "One destructible attack-slowing totem spawns each wave",
        ["EitrTotems"] = "One destructible Eitr-draining totem spawns each wave",
        ["HealthTotems"] = "One destructible health-draining totem spawns each wave",
        ["ProtectionTotems"] = "One destructible totem protecting nearby enemies spawns each wave",
        ["FrostTotems"] = "One destructible frost-pulse totem spawns each wave",
        ["MistTotems"] = "One destructible totem fills its surroundings with mist each wave",
    };

    /// <summary>
    /// Groups an effect ID for the reward bonus lookup. The checks run in order, so
    /// VE_ShamanShields counts as creatures even though it is a hazard, and any unmatched ID falls
    /// through to hazards.
    /// </summary>
    internal static string ModifierCategory(string effect)
    {
        if (populationEffects.ContainsKey(effect)) return "population";
        if (effect.StartsWith("VE_SLS_", StringComparison.Ordinal) || effect == "VE_ShamanShields") return "creatures";
        // Example: VE_FrostTotems ends with Totems, so it returns totems.
        if (effect.EndsWith("Totems", StringComparison.Ordinal)) return "totems";
        return "hazards";
    }

    internal static string RegisteredEffectNames => string.Join(", ", registeredEffects.Keys);

    /// <summary>
    /// Resolved on every access. throwOnError makes a missing Epic Loot assembly raise an exception
    /// rather than return null.
    /// </summary>
    private static Type Api => Type.GetType("EpicLoot.API, EpicLoot", throwOnError: true)!;
    /// <summary>
    /// Looks up a public static API method by name alone and passes the arguments positionally.
    /// GetMethod throws AmbiguousMatchException if the name is overloaded.
    /// </summary>
    private static object Call(string name, params object[] args) => (Api.GetMethod(name, BindingFlags.Public | BindingFlags.Static) ?? throw new MissingMethodException("Epic Loot " + name)).Invoke(null, args);

    internal static List<string> LegendaryRewardSets()
    {
        // Requires API version 4 or higher and the CreateMagicItem(string, out string) overload
        // that CreateLegendarySetRune invokes. Anything else throws before any sets are read.
        if (Call("GetApiVersion") is not int api || api < 4 || Api.GetMethod("CreateMagicItem", [typeof(string), typeof(string).MakeByRefType()]) == null)
            throw new InvalidOperationException("Legendary set runestone rewards require Epic Loot 0.15.4 with API 4 or newer.");
        Type helper = Type.GetType("EpicLoot.LegendarySystem.UniqueLegendaryHelper, EpicLoot", throwOnError: true)!;
        var tryGet = helper.GetMethod("TryGetLegendaryInfo")!;
        var getSet = helper.GetMethod("GetSetForLegendaryItem")!;
        HashSet<string> sets = new(StringComparer.Ordinal);
        // Each legendary ID is looked up for its info object and then for its set name. IDs
        // without info or with a blank set are skipped, and the HashSet collapses sets shared by
        // several items.
        foreach (string id in (IEnumerable<string>)Call("GetLegendaryIDs", LegendaryRarity))
        {
            // TryGetLegendaryInfo writes its out value into args[1], which is then passed to
            // GetSetForLegendaryItem.
            object?[] args = [id, null];
            if (tryGet.Invoke(null, args) is not true) continue;
            if (getSet.Invoke(null, [args[1]]) is string set && !string.IsNullOrWhiteSpace(set)) sets.Add(set);
        }
        if (sets.Count == 0) throw new InvalidOperationException("Epic Loot has no registered sets available at Legendary rarity for the completion reward.");
        // The ordinal sort gives the same order however Epic Loot ordered the IDs.
        return [.. sets.OrderBy(set => set, StringComparer.Ordinal)];
    }

    internal static ItemDrop.ItemData CreateLegendarySetRune()
    {
        List<string> sets = LegendaryRewardSets();
        // Range with int arguments excludes the maximum, so any index from 0 to Count-1 can be
        // picked. The list cannot be empty, because LegendaryRewardSets throws first.
        string selected = sets[UnityEngine.Random.Range(0, sets.Count)];
        // Describes a magic item with legendary rarity, the chosen set and no effects, serialized
        // as JSON for CreateMagicItem.
        string payload = new YamlDotNet.Serialization.SerializerBuilder().JsonCompatible().Build().Serialize(new
        {
            isMagic = true,
            rarity = LegendaryRarity,
            set = selected,
            effects = Array.Empty<object>()
        });
        // The second slot receives CreateMagicItem's out string, which becomes the error text when
        // no ItemData comes back.
        object?[] args = [payload, ""];
        if (Api.GetMethod("CreateMagicItem", [typeof(string), typeof(string).MakeByRefType()])!.Invoke(null, args) is not ItemDrop.ItemData reward) throw new InvalidOperationException("Epic Loot could not create the completion set runestone: " + args[1]);
        // Forces a stack of one, whatever Epic Loot set.
        reward.m_stack = 1;
        return reward;
    }

    internal static void Register()
    {
        // Falls back to default balance values when the plugin or its catalog is not available
        // yet.
        var balance = Plugin.Instance?.Catalog?.Tablets ?? new TabletBalance();
        // Population effects take their roll value from the configured role percentage. Example:
        // VE_PopulationBosses with the default boss value of 100 becomes "Waves contain {0}% more
        // bosses and minibosses" at 100.
        var definitions = populationEffects.ToDictionary(
            pair => pair.Key,
            pair => ("Waves contain {0}% more " + pair.Value.Noun, (float)balance.PopulationPercentByRole[pair.Value.Role]));
        // Hazards are on/off effects, so their value is fixed at 1.
        foreach (var hazard in hazards) definitions.Add("VE_" + hazard.Key, (hazard.Value, 1f));
        foreach (var forced in SlsIntegration.AvailableModifiers())
        {
            // Hex-encoding the name's UTF-8 bytes keeps the ID to letters and digits, and the type
            // number keeps equal names of different types apart. Example: type 0 and name "Ab"
            // give VE_SLS_0_4162.
            string id = "VE_SLS_" + forced.Type + "_" + BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(forced.Name)).Replace("-", "");
            forcedEffects[id] = forced;
            definitions[id] = ("All monsters have " + forced.Name, 1f);
        }
        foreach (var pair in definitions)
        {
            forcedEffects.TryGetValue(pair.Key, out var forced);
            // Forced effects that share a modifier name across types are marked incompatible with
            // each other. Read also rejects such a pair on its own.
            var incompatible = forced == null ? Array.Empty<string>() : forcedEffects.Where(other => other.Key != pair.Key && other.Value.Name == forced.Name).Select(other => other.Key).ToArray();
            // Minimum and maximum are equal, so every rarity rolls exactly the configured value.
            object range = new { minimum = pair.Value.Item2, maximum = pair.Value.Item2, step = 1 };
            // Restricts the effect to tablets. isSLSModifier is true only for the modifier named
            // Lootbags.
            string payload = new YamlDotNet.Serialization.SerializerBuilder().JsonCompatible().Build().Serialize(new
            {
                effectTypeName = pair.Key,
                nameFormat = pair.Value.Item1,
                availableForItemType = 1,
                rollsForBoss = true,
                rollsForRarePrefab = false,
                rollsFromTrophyDrop = false,
                validationRules = new { isSLSModifier = forced?.Name == "Lootbags", tabletOnly = true, incompatibleEffectTypes = incompatible, validItemTypes = new[] { "Tablet" } },
                values = new { magic = range, rare = range, epic = range, legendary = range, mythic = range, unique = range }
            });
            // On a repeated Register the stored key is updated in place, so changed balance values
            // reach existing definitions without creating duplicates.
            if (registeredEffects.TryGetValue(pair.Key, out var existing))
            {
                if (Call("UpdateMagicEffect", existing, payload) is not true) throw new InvalidOperationException("Epic Loot could not update " + pair.Key);
            }
            else if (Call("AddMagicEffect", payload) is not string registered || registered.Length == 0)
                throw new InvalidOperationException("Epic Loot rejected " + pair.Key);
            else registeredEffects.Add(pair.Key, registered);
        }
    }

    /// <summary>
    /// Re-registers only after an earlier Register has stored at least one effect, so it does
    /// nothing before the first registration.
    /// </summary>
    internal static void Refresh()
    {
        if (registeredEffects.Count > 0) Register();
    }

    internal static TabletEffects Read(ItemDrop.ItemData item)
    {
        // Totem and drain settings come straight from the current balance, whatever effects the
        // tablet has.
        var activeBalance = Plugin.Instance!.Catalog.Tablets;
        TabletEffects effects = new()
        {
            TotemRadius = activeBalance.TotemRadius,
            MovementSlowPercent = activeBalance.MovementSlowPercent,
            AttackSlowPercent = activeBalance.AttackSlowPercent,
            EitrDrainPerSecond = activeBalance.EitrDrainPerSecond,
            HealthDrainPerSecond = activeBalance.HealthDrainPerSecond,
        };
        // An item without magic JSON yields only these balance defaults.
        if (Call("GetMagicItemJson", item) is not string json || string.IsNullOrWhiteSpace(json)) return effects;
        var data = new YamlDotNet.Serialization.DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<MagicData>(json);
        HashSet<string> seen = new();
        foreach (MagicEffect effect in data.Effects)
        {
            // A duplicate effect type, or a value that is NaN, infinite or outside 0 to 500,
            // rejects the whole tablet.
            if (!seen.Add(effect.EffectType) || float.IsNaN(effect.EffectValue) || float.IsInfinity(effect.EffectValue) || effect.EffectValue < 0 || effect.EffectValue > 500)
                throw new InvalidOperationException("Invalid tablet magic effect.");
            // Example: an EffectValue of 25 gives a multiplier of 1.25.
            float multiplier = 1f + effect.EffectValue / 100f;
            var rules = Plugin.Instance!.Catalog.Rewards.Rules;
            // A per-effect bonus overrides the category bonus. The category lookup indexes the
            // dictionary directly, so a category missing from the rules throws
            // KeyNotFoundException.
            float bonus = rules.ModifierBonuses.TryGetValue(effect.EffectType, out var specific)
                ? specific
                : rules.CategoryBonuses[ModifierCategory(effect.EffectType)];
            bool population = populationEffects.TryGetValue(effect.EffectType, out var population_rule);
            // Example: a population value of 100 counts as 4 units and adds four times the bonus.
            // Every other effect adds the bonus once.
            float percentUnits = population ? effect.EffectValue / 25f : 1f; // Approved percentages; 25% is one unit.
            effects.LootBonusPercent += bonus * percentUnits;
            if (population)
            {
                effects.PopulationByRole[population_rule.Role] = multiplier;
                // The boss effect also scales minibosses, matching its displayed noun.
                if (population_rule.Role == "boss") effects.PopulationByRole["miniboss"] = multiplier;
            }
            else if (forcedEffects.TryGetValue(effect.EffectType, out var forced))
            {
                // Two effect types that force the same modifier name cannot both apply, even when
                // their types differ.
                if (effects.ForcedModifiers.Any(existing => existing.Name == forced.Name))
                    throw new InvalidOperationException("Conflicting tablet SLS modifier " + forced.Name + ". Create a new tablet with current effects.");
                effects.ForcedModifiers.Add(new() { Name = forced.Name, Type = forced.Type });
            }
            else if (effect.EffectType.StartsWith("VE_", StringComparison.Ordinal) && hazards.ContainsKey(effect.EffectType.Substring(3)))
                typeof(TabletEffects).GetProperty(effect.EffectType.Substring(3))!.SetValue(effects, true);
            else throw new InvalidOperationException("Unsupported tablet effect " + effect.EffectType + ". Create a new tablet with current effects.");
        }
        return effects;
    }

    /// <summary>
    /// Targets for deserializing Epic Loot's item JSON. Unmatched properties are ignored, so only
    /// each effect's type and value are read.
    /// </summary>
    internal sealed class MagicData { public List<MagicEffect> Effects { get; set; } = new(); }
    internal sealed class MagicEffect { public string EffectType { get; set; } = ""; public float EffectValue { get; set; } }
}

/// <summary>
/// Register reads PopulationPercentByRole using the roles from populationEffects, so every one of
/// those roles needs a key here.
/// </summary>
public sealed class TabletBalance
{
    // Percentages; 25% is one event unit. Population applies to standard, support, elite, bosses, and minibosses.
    public Dictionary<string, float> PopulationPercentByRole { get; set; } = new()
        { ["standard"] = 25, ["magic"] = 25, ["rare"] = 25, ["boss"] = 100 };
    /// <summary>
    /// Read copies these five values into every TabletEffects it builds.
    /// </summary>
    public float TotemRadius { get; set; } = 12;
    public float MovementSlowPercent { get; set; } = 25;
    public float AttackSlowPercent { get; set; } = 20;
    public float EitrDrainPerSecond { get; set; } = 5;
    public float HealthDrainPerSecond { get; set; } = 5;
}
