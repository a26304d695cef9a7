/*
 * Registers a stackable currency item by cloning the game's "Crystal" prefab. The clone gets a new
 * name, zero weight and value, a stack cap of 999 and teleport permission, plus English text for
 * its name and description keys. Register throws if ItemManager rejects the item.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal static class FrostShards
{
    internal const string PrefabName = "ve_frost_shards", ItemName = "$item_ve_frost_shards";
    internal const int StackSize = 999;

    internal static void Register()
    {
        var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Crystal");
        // The drop prefab points at the clone, so dropped copies spawn this item and not Crystal.
        var data = prefab.GetComponent<ItemDrop>().m_itemData; data.m_dropPrefab = prefab;
        data.m_shared.m_name = ItemName; data.m_shared.m_description = "$item_ve_frost_shards_description";
        data.m_shared.m_maxStackSize = StackSize; data.m_shared.m_weight = 0f; data.m_shared.m_value = 0;
        data.m_shared.m_teleportable = true;
        var localization = LocalizationManager.Instance.GetLocalization();
        var language = "English";
        localization.AddTranslation(ref language, new Dictionary<string, string>
        {
            ["item_ve_frost_shards"] = "Frost Shards",
            ["item_ve_frost_shards_description"] = "Earned by defeating the Frozen Horde. Spend at Drelthor to buy weapon and armor idols."
        });
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, true)))
            throw new InvalidOperationException("Frost Shards registration failed.");
    }
}
