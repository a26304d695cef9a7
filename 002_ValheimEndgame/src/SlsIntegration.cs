/*
 * Drives the Star Level System mod through reflection, resolving its API types by
 * assembly-qualified name. It checks encounter definitions against the modifier names that mod
 * reports, and it levels and modifies spawned creatures. Apply is the runtime path: it hands the
 * creature to SLS spawn management, sets its level, and adds configured and then forced modifiers
 * while tracking which are already active. Finally it asks SLS to apply the updates. Every call
 * made through Require must return true, or an exception is thrown.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class SlsIntegration
    {
        private const string Splitter = "Splitter";

        /// <summary>
        /// The type is resolved again on every access. With throwOnError set to true, a missing
        /// assembly or type throws instead of yielding null.
        /// </summary>
        private static Type Receiver { get { return Type.GetType("StarLevelSystem.modules.APIReciever, StarLevelSystem", true); } }
        private static Type LevelSelection { get { return Type.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection, StarLevelSystem", true); } }
        /// <summary>
        /// Single throws unless exactly one public static DetermineLevel overload takes seven
        /// parameters with Character first.
        /// </summary>
        private static MethodInfo WorldRoll { get { return LevelSelection.GetMethods(BindingFlags.Public | BindingFlags.Static).Single(method => method.Name == "DetermineLevel" && method.GetParameters().Length == 7 && method.GetParameters()[0].ParameterType == typeof(Character)); } }

        /// <summary>
        /// Only a public static method is accepted; a missing name throws MissingMethodException
        /// before Invoke runs.
        /// </summary>
        private static object Call(string name, params object[] args) { return (Receiver.GetMethod(name, BindingFlags.Public | BindingFlags.Static) ?? throw new MissingMethodException(name)).Invoke(null, args); }
        /// <summary>
        /// Any result other than a boxed true, including null or a non-bool value, counts as a
        /// rejection.
        /// </summary>
        private static void Require(string name, params object[] args) { if (!(Call(name, args) is bool ok && ok)) throw new InvalidOperationException("SLS rejected " + name); }

        internal static void ManageSpawn(Character creature) { Require("SetCreatureSpawnManaged", creature, true); }

        internal static List<ForcedCreatureModifier> AvailableModifiers()
        {
            List<ForcedCreatureModifier> result = new List<ForcedCreatureModifier>();
            // Modifier types 0 to 2 are queried in turn and flattened into one list, each name
            // tagged with its type.
            for (int type = 0; type <= 2; type++)
            {
                foreach (string name in (List<string>)Call("GetPossibleModifiersForType", type))
                    result.Add(new ForcedCreatureModifier { Name = name, Type = type });
            }
            return result;
        }

        internal static bool IsAvailable(ForcedCreatureModifier modifier)
        {
            // The range test short-circuits, so a type outside 0 to 2 returns false without
            // calling SLS.
            return modifier.Type >= 0 && modifier.Type <= 2 && ((List<string>)Call("GetPossibleModifiersForType", modifier.Type)).Contains(modifier.Name);
        }

        internal static void ValidateEffects(TabletEffects effects)
        {
            foreach (ForcedCreatureModifier modifier in effects.ForcedModifiers)
                if (!IsAvailable(modifier)) throw new InvalidOperationException("Unavailable SLS modifier " + modifier.Name);
        }

        internal static void Validate(EncounterDefinition definition)
        {
            if (Receiver.GetMethod("SetCreatureSpawnManaged") == null) throw new InvalidOperationException("SLS spawn management API required.");
            foreach (CreatureEntry entry in definition.Waves.SelectMany(wave => wave))
            {
                if (entry.WorldStars)
                {
                    // An entry that uses a world roll must leave Stars at 0 and both range bounds
                    // unset.
                    if (WorldRoll == null || entry.Stars != 0 || entry.MinStars.HasValue || entry.MaxStars.HasValue)
                        throw new InvalidOperationException("World star rolls cannot also specify fixed stars or a star range.");
                }
                if (entry.Modifiers == null) continue;
                int type = 0;
                // A group's position is the modifier type it is checked against: the first group
                // uses type 0, the second type 1, and so on.
                foreach (List<string> group in entry.Modifiers.Groups)
                {
                    List<string> allowed = (List<string>)Call("GetPossibleModifiersForType", type++);
                    foreach (string name in group) if (!allowed.Contains(name)) throw new InvalidOperationException("Unknown SLS modifier " + name);
                }
            }
        }

        internal static void Apply(Character creature, CreatureEntry entry, TabletEffects effects, Vector3? sourcePosition = null, bool spawnedByCreature = false)
        {
            // Spawn management is claimed before any level or modifier change.
            ManageSpawn(creature);
            string prefab = Utils.GetPrefabName(creature.gameObject);
            // Catalogued uber bosses are always set to level 1 (zero stars), whatever the entry
            // says. Creatures spawned by another creature skip the level step and keep their
            // current level.
            if (UberBossCatalog.Find(prefab) != null)
            {
                creature.SetLevel(1);
                Require("UpdateCreatureLevel", creature, 1);
            }
            else if (!spawnedByCreature)
            {
                // Stars come from a world roll, an inclusive random range, or the fixed value.
                // Random.Range excludes its int maximum, so MinStars 1 and MaxStars 3 call
                // Range(1, 4) and yield 1 to 3. The level is stars plus one, so 2 stars sets level
                // 3.
                int stars = entry.WorldStars ? RollWorldStars(creature, sourcePosition ?? throw new InvalidOperationException("World star rolls require the source altar position.")) : entry.MinStars.HasValue ? UnityEngine.Random.Range(entry.MinStars.Value, entry.MaxStars.Value + 1) : entry.Stars;
                creature.SetLevel(stars + 1);
                Require("UpdateCreatureLevel", creature, stars + 1);
            }
            // A null result from SLS is treated as no active modifiers.
            Dictionary<string, int> active = (Dictionary<string, int>)Call("GetAllModifiersForCreature", creature) ?? new Dictionary<string, int>();
            int configuredType = 0;
            foreach (List<string> group in (entry.Modifiers ?? new CreatureModifiers()).Groups)
            {
                foreach (string name in group)
                {
                    // Names that are already active or also forced are skipped here; forced names
                    // are added in the next loop with their own type.
                    if (active.ContainsKey(name) || effects.ForcedModifiers.Exists(modifier => modifier.Name == name)) continue;
                    Require("AddModifierToCreature", creature, name, configuredType, false);
                    // Recording each added name stops it from being added again by a later group
                    // or by the forced list.
                    active[name] = configuredType;
                }
                configuredType++;
            }
            // Spawned monsters are a population effect, not a second modifier-roll surface.
            foreach (ForcedCreatureModifier modifier in effects.ForcedModifiers)
            {
                if (active.ContainsKey(modifier.Name) || (spawnedByCreature && modifier.Name == Splitter)) continue;
                Require("AddModifierToCreature", creature, modifier.Name, modifier.Type, false);
                active[modifier.Name] = modifier.Type;
            }
            Require("ApplyUpdatesToCreature", creature);
        }

        private static int RollWorldStars(Character creature, Vector3 sourcePosition)
        {
            // The position and stored level are saved so the finally block can restore both,
            // whether or not SLS throws.
            Vector3 position = creature.transform.position;
            ZDO zdo = creature.m_nview.GetZDO();
            int previous = zdo.GetInt(ZDOVars.s_level);
            try
            {
                // The creature is moved to the source position so that SLS selects biome settings
                // for that spot.
                creature.transform.position = sourcePosition;
                // Invoke writes the method's ref and out results back into this array, which is
                // why slots 2 to 4 are read afterwards.
                object[] biome = new object[] { creature.gameObject, null, null, null, Heightmap.Biome.None };
                (LevelSelection.GetMethod("SelectCreatureBiomeSettings") ?? throw new MissingMethodException("SLS biome selection required.")).Invoke(null, biome);
                // The stored level is set to 0 for the roll and restored in the finally block.
                zdo.Set(ZDOVars.s_level, 0);
                int level = (int)WorldRoll.Invoke(null, new object[] { creature, zdo, biome[2], biome[3], biome[4], 0, true });
                if (level < 1) throw new InvalidOperationException("SLS returned an invalid creature level.");
                // SLS returns a level and stars are one less, so level 3 gives 2 stars; Apply then
                // adds the one back.
                return level - 1;
            }
            finally
            {
                creature.transform.position = position;
                zdo.Set(ZDOVars.s_level, previous);
            }
        }
    }
}
