/*
 * Strips every entry whose prefab matches a fixed set of names and prefixes from reward catalogs
 * and quest reward lists.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class RemovedUberItems
{
    static bool Matches(string prefab) => prefab == "VE_BossSigil" ||
        prefab == "ve_tablet_uber" || (prefab?.StartsWith("ve_tablet_uber_", StringComparison.Ordinal) == true) ||
        (prefab?.StartsWith("VE_TrophyUber", StringComparison.Ordinal) == true);

    internal static void RemoveRewards(RewardCatalog catalog)
    {
        if (catalog.Items == null) return;
        // IDs are collected before the items are removed so that rarity entries pointing at them
        // can be removed as well.
        var removed = new HashSet<string>(catalog.Items.Where(item => item != null && Matches(item.Prefab)).Select(item => item.Id));
        if (removed.Count == 0) return;
        catalog.Items.RemoveAll(item => item != null && Matches(item.Prefab));
        if (catalog.Rarities == null) return;
        foreach (var rarity in catalog.Rarities)
            rarity?.Entries?.RemoveAll(entry => entry != null && removed.Contains(entry.Item));
    }

    internal static void RemoveQuestRewards(List<QuestReward> rewards, int tier)
    {
        if (rewards == null || rewards.RemoveAll(reward => reward != null && Matches(reward.Prefab)) == 0) return;
        // If removal leaves the list empty, the tier gets one next-tier tablet at quantity and
        // quality 1.
        if (rewards.Count == 0) rewards.Add(new QuestReward { Prefab = TabletItem.PrefabName(Math.Min(tier + 1, 15)) });
    }
}
