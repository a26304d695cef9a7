/*
 * Reward context for one snapshot, passed to its event's AddRewards; its methods read the
 * encounter ZDO and append to the item list shared by all events.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class EventRewards(
    ZDO record,
    EventSnapshot snapshot,
    int tier,
    List<ItemDrop.ItemData> items)
{
    private readonly ZDO record = record;
    private readonly List<ItemDrop.ItemData> items = items;

    internal EventSnapshot Snapshot { get; } = snapshot;
    internal int Tier { get; } = tier;
    internal IReadOnlyDictionary<string, string> Parameters => Snapshot.Parameters;

    internal int Counter(string key)
    {
        // For event "buff_shrine" in slot 0 with key "k", this reads
        // "VE_EventCounter_buff_shrine_0_k"; a counter that was never written reads as 0.
        return record.GetInt(
            $"VE_EventCounter_{Snapshot.Id}_{Snapshot.Slot}_{key}",
            0);
    }

    internal void AddRolls(int rolls)
    {
        // The stored encounter definition supplies the reward table that extra rolls draw from at
        // this tier.
        EncounterDefinition definition = Yaml.CompatibleReader.Deserialize<EncounterDefinition>(
            record.GetString("VE_Room_Definition", ""))!;
        RewardItems.AppendRolls(definition.Rewards, Tier, rolls, items);
    }

    internal void AddSetRune()
    {
        items.Add(EpicLootIntegration.CreateSetRune(Tier));
    }

    internal void Add(string prefabName, int quantity)
    {
        // A reward naming an unknown prefab throws with its name instead of adding nothing.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName)
            ?? throw new System.InvalidOperationException(
                "Event reward prefab unavailable: " + prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = quantity;
        items.Add(item);
    }
}
