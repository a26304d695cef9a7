/*
 * Drives StarLevelSystem through reflection on its API receiver and level-selection types.
 * AvailableModifiers lists the modifier names for types 0 to 2, and tablet registration turns them
 * into effects. ValidateEffects and Validate check tablets and event definitions against those
 * lists before use. Apply marks a spawned creature as managed, sets its level from fixed, ranged
 * or world-rolled stars, and adds wave and forced modifiers before committing them with
 * ApplyUpdatesToCreature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>Integrates with SLS through reflection.</summary>
internal static class SlsIntegration
{
    private static Type Receiver => Type.GetType("StarLevelSystem.modules.APIReciever, StarLevelSystem", throwOnError: true)!;
    private static Type LevelSelection => Type.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection, StarLevelSystem", throwOnError: true)!;
    /// <summary>
    /// Picks the one public static DetermineLevel that takes seven parameters with a Character
    /// first. Single throws if no method or several methods match.
    /// </summary>
    private static MethodInfo WorldRoll => LevelSelection.GetMethods(BindingFlags.Static | BindingFlags.Public).Single(method => method.Name == "DetermineLevel" && method.GetParameters().Length == 7 && method.GetParameters()[0].ParameterType == typeof(Character));

    private static object Call(string name, params object[] args) => (Receiver.GetMethod(name, BindingFlags.Public | BindingFlags.Static)
        ?? throw new MissingMethodException(name)).Invoke(null, args);

    /// <summary>
    /// Any return value other than boolean true counts as a rejection.
    /// </summary>
    private static void Require(string name, params object[] args)
    {
        if (Call(name, args) is not true) throw new InvalidOperationException("SLS rejected " + name);
    }

    internal static List<ForcedCreatureModifier> AvailableModifiers()
    {
        List<ForcedCreatureModifier> result = new();
        // Modifier types are the integers 0, 1 and 2.
        for (int type = 0; type < 3; type++)
            foreach (string name in (List<string>)Call("GetPossibleModifiersForType", type))
                result.Add(new() { Name = name, Type = type });
        return result;
    }

    internal static void ValidateEffects(TabletEffects effects)
    {
        foreach (ForcedCreatureModifier modifier in effects.ForcedModifiers)
            if (modifier.Type < 0 || modifier.Type > 2 || !((List<string>)Call("GetPossibleModifiersForType", modifier.Type)).Contains(modifier.Name))
                throw new InvalidOperationException("Unavailable SLS modifier " + modifier.Name);
    }

    internal static void Validate(EventDefinition definition)
    {
        if (Receiver.GetMethod("SetCreatureSpawnManaged") == null) throw new InvalidOperationException("SLS spawn management API required.");
        foreach (List<CreatureEntry> wave in definition.Waves)
            foreach (CreatureEntry entry in wave)
            {
                if (entry.WorldStars)
                {
                    // Reading WorldRoll resolves the method now, so a missing roll method fails
                    // validation instead of failing at spawn time.
                    _ = WorldRoll;
                    if (entry.Stars != 0 || entry.MinStars.HasValue || entry.MaxStars.HasValue)
                        throw new InvalidOperationException("World star rolls cannot also specify fixed stars or a star range.");
                }
                if (entry.Modifiers == null) continue;
                // Groups are positional: the first is checked against type 0, the next against
                // type 1, and so on, matching how Apply assigns types.
                int type = 0;
                foreach (List<string> group in entry.Modifiers.Groups)
                {
                    List<string> available = (List<string>)Call("GetPossibleModifiersForType", type++);
                    foreach (string name in group)
                        if (!available.Contains(name)) throw new InvalidOperationException("Unknown SLS modifier " + name);
                }
            }
    }

    /// <summary>Applies stars and modifiers through SLS's creature API.</summary>
    internal static void Apply(Character creature, CreatureEntry entry, TabletEffects effects, Vector3? sourcePosition = null)
    {
        // Marks the creature as managed before any level or modifier change.
        Require("SetCreatureSpawnManaged", creature, true);
        // World rolls take priority. Otherwise a missing MinStars means the fixed Stars value, and
        // a range is drawn inclusively because int Range excludes its maximum; for example, 1 to 3
        // calls Range(1, 4).
        int star = entry.WorldStars
            ? RollWorldStars(creature, sourcePosition ?? throw new InvalidOperationException("World star rolls require the source altar position."))
            : !entry.MinStars.HasValue ? entry.Stars : UnityEngine.Random.Range(entry.MinStars.Value, entry.MaxStars.Value + 1);
        // The level is stars plus one, and it is set both on the creature and in SLS.
        creature.SetLevel(star + 1);
        Require("UpdateCreatureLevel", creature, star + 1);
        // Existing modifiers are collected so that none is added twice. A null result starts an
        // empty map.
        var modifiers = (Dictionary<string, int>)Call("GetAllModifiersForCreature", creature) ?? new();
        int specificType = 0;
        foreach (List<string> group in (entry.Modifiers ?? new()).Groups)
        {
            foreach (string name in group)
                if (!modifiers.ContainsKey(name) && !effects.ForcedModifiers.Exists(modifier => modifier.Name == name))
                {
                    Require("AddModifierToCreature", creature, name, specificType, false);
                    modifiers[name] = specificType;
                }
            specificType++;
        }
        foreach (ForcedCreatureModifier forced in effects.ForcedModifiers)
            if (!modifiers.ContainsKey(forced.Name))
            {
                Require("AddModifierToCreature", creature, forced.Name, forced.Type, false);
                modifiers[forced.Name] = forced.Type;
            }
        // All additions are committed in one call.
        Require("ApplyUpdatesToCreature", creature);
    }

    /// <summary>
    /// Delegates to StarLevelSystem's LevelSelection.DetermineLevel(creature,...) and fails if that
    /// exact contract is missing.
    /// </summary>
    private static int RollWorldStars(Character creature, Vector3 sourcePosition)
    {
        // The position and stored level are saved so the finally block restores both, whether the
        // roll succeeds or throws.
        Vector3 spawnPosition = creature.transform.position;
        var zdo = creature.m_nview.GetZDO();
        int previousLevel = zdo.GetInt(ZDOVars.s_level);
        try
        {
            creature.transform.position = sourcePosition; // SLS resolves biome/evaluation position from transform.
            // Reflection writes any by-reference results of the biome selection back into this
            // array, and entries 2 to 4 are then passed to DetermineLevel.
            object?[] biome = [creature.gameObject, null, null, null, Heightmap.Biome.None];
            (LevelSelection.GetMethod("SelectCreatureBiomeSettings") ?? throw new MissingMethodException("SLS biome selection required."))
                .Invoke(null, biome);
            // The stored level is cleared before the roll; the finally block restores the saved
            // value.
            zdo.Set(ZDOVars.s_level, 0);
            int level = (int)WorldRoll.Invoke(null, [creature, zdo, biome[2], biome[3], biome[4], 0, true])!;
            if (level < 1) throw new InvalidOperationException("SLS returned an invalid creature level.");
            return level - 1; // SLS star count; DetermineLevel returns star+1.
        }
        finally
        {
            creature.transform.position = spawnPosition;
            zdo.Set(ZDOVars.s_level, previousLevel);
        }
    }
}
