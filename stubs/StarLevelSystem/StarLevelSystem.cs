// Stand-in for the Star Level System plugin: creature star levels and modifiers. APIReciever is the
// API other mods reach by reflection; LevelSelection rolls a creature's level from its biome's
// settings. Modifiers are kept per creature until applied.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin(PluginGuid, "Star Level System", "1.0.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        public const string PluginGuid = "MidnightsFX.StarLevelSystem";
    }
}

namespace StarLevelSystem.modules
{
    public static class APIReciever
    {
        /// <summary>The modifiers creatures can roll, by type: 0 major, 1 minor, 2 boss; those the plugins name.</summary>
        public static readonly Dictionary<int, List<string>> ModifiersByType = new Dictionary<int, List<string>>
        {
            [0] = new List<string> { "Big", "Splitter", "Lootbags", "Alert" },
            [1] = new List<string>(),
            [2] = new List<string> { "BossSummoner" },
        };

        private static readonly Dictionary<ZDOID, Dictionary<string, int>> Pending = new Dictionary<ZDOID, Dictionary<string, int>>();
        private static readonly Dictionary<ZDOID, Dictionary<string, int>> Applied = new Dictionary<ZDOID, Dictionary<string, int>>();
        private static readonly HashSet<ZDOID> Managed = new HashSet<ZDOID>();

        public static List<string> GetPossibleModifiersForType(int type) =>
            ModifiersByType.TryGetValue(type, out List<string> names) ? names.ToList() : new List<string>();

        /// <summary>A managed creature's level and modifiers are set by the caller instead of rolled at spawn.</summary>
        public static bool SetCreatureSpawnManaged(Character creature, bool managed)
        {
            if (creature == null || creature.GetZDOID().IsNone())
            {
                return false;
            }
            if (managed)
            {
                Managed.Add(creature.GetZDOID());
            }
            else
            {
                Managed.Remove(creature.GetZDOID());
            }
            return true;
        }

        public static bool UpdateCreatureLevel(Character creature, int level)
        {
            if (creature == null || level < 1)
            {
                return false;
            }
            creature.SetLevel(level);
            return true;
        }

        public static Dictionary<string, int> GetAllModifiersForCreature(Character creature) =>
            creature != null && Applied.TryGetValue(creature.GetZDOID(), out Dictionary<string, int> mods) ? new Dictionary<string, int>(mods) : new Dictionary<string, int>();

        public static bool AddModifierToCreature(Character creature, string modifier, int type, bool update)
        {
            if (creature == null || !GetPossibleModifiersForType(type).Contains(modifier))
            {
                return false;
            }
            if (!Pending.TryGetValue(creature.GetZDOID(), out Dictionary<string, int> mods))
            {
                Pending[creature.GetZDOID()] = mods = new Dictionary<string, int>();
            }
            mods[modifier] = type;
            return !update || ApplyUpdatesToCreature(creature);
        }

        /// <summary>Gives the creature the modifiers added since the last update.</summary>
        public static bool ApplyUpdatesToCreature(Character creature)
        {
            if (creature == null)
            {
                return false;
            }
            ZDOID id = creature.GetZDOID();
            if (!Applied.TryGetValue(id, out Dictionary<string, int> mods))
            {
                Applied[id] = mods = new Dictionary<string, int>();
            }
            if (Pending.TryGetValue(id, out Dictionary<string, int> added))
            {
                foreach (KeyValuePair<string, int> pair in added)
                {
                    mods[pair.Key] = pair.Value;
                }
                Pending.Remove(id);
            }
            return true;
        }
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    /// <summary>A creature's own level settings.</summary>
    public class CreatureSpecificSetting
    {
        public int CreatureMaxLevel = 3;
    }

    /// <summary>A biome's level settings: its highest level and the chance to go up each level.</summary>
    public class BiomeSpecificSetting
    {
        public int BiomeMaxLevel = 3;
        public float LevelUpChance = 0.1f;
    }

    public static class LevelSelection
    {
        public static readonly Dictionary<Heightmap.Biome, BiomeSpecificSetting> BiomeSettings = new Dictionary<Heightmap.Biome, BiomeSpecificSetting>();
        public static readonly Dictionary<string, CreatureSpecificSetting> CreatureSettings = new Dictionary<string, CreatureSpecificSetting>();

        public static void SelectCreatureBiomeSettings(GameObject creature, out string creatureName, out CreatureSpecificSetting creatureSettings, out BiomeSpecificSetting biomeSettings, out Heightmap.Biome biome)
        {
            creatureName = Utils.GetPrefabName(creature);
            Character character = creature.GetComponent<Character>();
            biome = character != null ? character.GetCurrentBiome() : Heightmap.Biome.Meadows;
            CreatureSettings.TryGetValue(creatureName, out creatureSettings);
            if (!BiomeSettings.TryGetValue(biome, out biomeSettings))
            {
                biomeSettings = new BiomeSpecificSetting();
            }
        }

        /// <summary>Rolls a level: from 1, each level up by the biome's chance, up to the lower of the biome's and the creature's maximum.</summary>
        public static int DetermineLevel(Character character, ZDO cZDO, CreatureSpecificSetting creatureSettings, BiomeSpecificSetting biomeSettings, Heightmap.Biome biome, int leveloverride, bool ignoreSaved)
        {
            if (leveloverride > 0)
            {
                return leveloverride;
            }
            if (!ignoreSaved && cZDO != null && cZDO.GetInt(ZDOVars.s_level) > 0)
            {
                return cZDO.GetInt(ZDOVars.s_level);
            }
            int max = Mathf.Min(biomeSettings?.BiomeMaxLevel ?? 1, creatureSettings?.CreatureMaxLevel ?? int.MaxValue);
            int level = 1;
            while (level < max && UnityEngine.Random.value < (biomeSettings?.LevelUpChance ?? 0f))
            {
                level++;
            }
            return level;
        }
    }
}
