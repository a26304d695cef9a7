/*
 * Reads per-tier quest definitions from quests.yaml, writing a default file first when none
 * exists. Load checks structure and rejects the whole file for a bad schema or bad tier numbers,
 * but records a per-tier problem in that tier's Error. ValidateItems later resolves each reward
 * through ObjectDB.instance, so that database must be populated by then. ValidateItems skips any
 * tier whose Error is non-empty and logs it as disabled.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

public sealed class QuestReward
{
    public string Prefab { get; set; } = "";
    public int Quantity { get; set; } = 1;
    public int Quality { get; set; } = 1;
    /// <summary>
    /// Resolves the prefab, checks quality against that item's own maximum, then returns a clone
    /// with stack 1 and full durability. Quantity is checked but not applied to the clone, so
    /// callers handle the count.
    /// </summary>
    internal ItemDrop.ItemData Item()
    {
        var prefab = ObjectDB.instance.GetItemPrefab(Prefab);
        var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || Quality < 1 || Quality > drop.m_itemData.m_shared.m_maxQuality ||
            Quantity < 1 || Quantity > 10000)
        {
            throw new InvalidDataException(string.Format(
                "Invalid reward {0}: quantity={1}, quality={2}.", Prefab, Quantity, Quality));
        }
        var reward = drop.m_itemData.Clone();
        reward.m_dropPrefab = prefab; reward.m_quality = Quality; reward.m_stack = 1;
        reward.m_durability = reward.GetMaxDurability(); return reward;
    }
}

public sealed class TierQuest
{
    public int Tier { get; set; }
    public string Objective { get; set; } = "";
    public List<QuestReward> Rewards { get; set; } = new List<QuestReward>();
    /// <summary>
    /// Not read from or written to YAML; an empty value means the tier has passed its checks so
    /// far.
    /// </summary>
    [YamlDotNet.Serialization.YamlIgnore] public string Error { get; internal set; } = "";
    internal void Validate()
    {
        // Structural checks only: quality up to 100 is allowed here, and Item later tightens it to
        // the item's real maximum.
        if (Tier < 1 || Tier > 15 || string.IsNullOrWhiteSpace(Objective) ||
            Objective.Length > 500 || Rewards == null || Rewards.Count < 1 ||
            Rewards.Count > 32 || Rewards.Any(r => r == null ||
                string.IsNullOrWhiteSpace(r.Prefab) || r.Prefab.Length > 128 ||
                r.Quantity < 1 || r.Quantity > 10000 || r.Quality < 1 || r.Quality > 100))
        {
            throw new InvalidDataException(string.Format(
                "Tier {0}: expected objective and 1–32 valid item rewards.", Tier));
        }
    }

    internal void ValidateItems()
    {
        Validate();
        var stacks = 0;
        foreach (var reward in Rewards)
        {
            var item = reward.Item();
            // Ceiling division counts the stacks a reward fills, so 250 items with a maximum stack
            // of 100 give (250+99)/100 = 3.
            stacks += (reward.Quantity + item.m_shared.m_maxStackSize - 1) / item.m_shared.m_maxStackSize;
        }
        if (stacks > 128)
            throw new InvalidDataException(string.Format("Tier {0}: reward exceeds 128 stacks.", Tier));
    }
}

public sealed class QuestCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<TierQuest> Tiers { get; set; } = new List<TierQuest>();
    internal TierQuest Find(int tier) => Tiers.FirstOrDefault(t => t.Tier == tier);
    internal static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
    /// <summary>
    /// Duplicate keys in the YAML make deserialization fail.
    /// </summary>
    internal static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .WithDuplicateKeyChecking().Build();
    internal static QuestCatalog Load(string yaml)
    {
        var catalog = Deserializer.Deserialize<QuestCatalog>(yaml);
        // Any of these failures rejects the whole file. The file may hold at most 15 entries, and
        // each tier number must be from 1 to 15 and used only once.
        if (catalog == null || catalog.SchemaVersion != 1 || catalog.Tiers == null ||
            catalog.Tiers.Count > 15 || catalog.Tiers.Any(t => t == null || t.Tier < 1 || t.Tier > 15) ||
            catalog.Tiers.Select(t => t.Tier).Distinct().Count() != catalog.Tiers.Count)
        {
            throw new InvalidDataException("quests.yaml: expected schemaVersion: 1 and unique tiers from 1 to 15.");
        }
        // Validate each tier independently so one bad tier does not cancel the valid ones.
        foreach (var tier in catalog.Tiers)
        {
            // Removed items are stripped before validation so they cannot fail the tier, and a
            // list left empty gets a replacement tablet.
            RemovedUberItems.RemoveQuestRewards(tier.Rewards, tier.Tier);
            try { tier.Validate(); } catch (Exception error) { tier.Error = error.Message; }
        }
        return catalog;
    }

    internal void ValidateItems(bool logErrors = true)
    {
        foreach (var tier in Tiers)
        {
            if (tier.Error.Length == 0)
            {
                // Item and stack failures, including a missing ObjectDB, become the tier's Error
                // instead of propagating.
                try { tier.ValidateItems(); }
                catch (Exception error) { tier.Error = string.Format("Tier {0}: {1}", tier.Tier, error.Message); }
            }
            if (logErrors && tier.Error.Length != 0)
                Debug.LogError("[Valheim Endgame] Quest disabled: " + tier.Error);
        }
    }
    internal static QuestCatalog Read(string directory)
    {
        var path = Path.Combine(directory, "quests.yaml");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(directory);
            var defaults = new QuestCatalog();
            for (var tier = 1; tier <= 15; tier++)
            {
                // Each default tier rewards one tablet of the next tier, so tier 3 gives tablet 4.
                // Tier 15 is capped at tablet 15 and gives five.
                defaults.Tiers.Add(new TierQuest { Tier = tier,
                    Objective = string.Format(
                        "Complete a Tier {0} encounter. Stay alive inside the encounter when the final wave ends.", tier),
                    Rewards = new List<QuestReward> { new QuestReward {
                        Prefab = TabletItem.PrefabName(Math.Min(tier + 1, 15)),
                        Quantity = tier == 15 ? 5 : 1 } } });
            }
            // CreateNew throws if the file appeared after the existence check, rather than
            // overwriting it.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine("# Restart the server/world after editing. Pending claims keep their original rewards.");
                writer.Write(Serializer.Serialize(defaults));
            }
        }
        // The freshly written defaults are read back through Load like any user-edited file.
        return Load(File.ReadAllText(path));
    }
}
