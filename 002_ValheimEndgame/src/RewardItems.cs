/*
 * Builds encounter reward inventories from a reward catalog and checks catalog entries against the
 * loaded ObjectDB. Validate runs before any rolling, and its results are cached per catalog and
 * tier until the ObjectDB instance changes. Roll starts with a guaranteed tablet, then adds the
 * weighted catalog rolls from AppendRolls and any event rewards, and packs them into an inventory
 * eight columns wide. Each roll in AppendRolls first picks a rarity in SelectRarity, then picks a
 * weighted item from the catalog's fallback for that rarity. Tablets get a theme and attempt count
 * through NewTablet.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEndgame
{
    internal static class RewardItems
    {
        private static ObjectDB checkedDatabase;
        /// <summary>
        /// Holds the tiers already validated for each catalog; the weak table lets a catalog be
        /// collected without leaving an entry behind.
        /// </summary>
        private static ConditionalWeakTable<RewardCatalog, HashSet<int>> checkedTiers = new ConditionalWeakTable<RewardCatalog, HashSet<int>>();

        internal static void Validate(RewardCatalog catalog, int tier)
        {
            // A new ObjectDB instance can hold different prefabs, so earlier validation results
            // are thrown away and every tier is checked again.
            if (!ReferenceEquals(checkedDatabase, ObjectDB.instance))
            {
                checkedDatabase = ObjectDB.instance;
                checkedTiers = new ConditionalWeakTable<RewardCatalog, HashSet<int>>();
            }

            HashSet<int> validated = checkedTiers.GetOrCreateValue(catalog);
            if (validated.Contains(tier)) return;

            catalog.Validate();
            foreach (RewardItem item in catalog.Items.Where(i => i.Enabled && tier >= i.MinTier && tier <= i.MaxTier))
            {
                if (item.RandomLegendarySetRune)
                {
                    EpicLootIntegration.RewardSets(tier);
                    continue;
                }

                GameObject prefab = Prefab(item, tier);
                if (prefab == null) throw new InvalidOperationException("rewards.yaml items." + item.Id + ": item prefab " + item.Prefab + " is unavailable.");
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) throw new InvalidOperationException("rewards.yaml items." + item.Id + ": item prefab " + item.Prefab + " is unavailable.");
                // Each roll becomes one ItemData, so the largest rolled quantity must fit in one
                // stack.
                if (item.MaxQuantity > drop.m_itemData.m_shared.m_maxStackSize) throw new InvalidOperationException("rewards.yaml items." + item.Id + ": each roll must fit one stack.");
                if (Tablet.TierFromPrefab(prefab.name) > 0 && item.TabletTheme.Length > 0 && !RoomAssets.HasTheme(item.TabletTheme)) throw new InvalidOperationException("rewards.yaml items." + item.Id + ": tablet theme " + item.TabletTheme + " has no enabled rooms.");
            }

            // The tier is marked only after every item passes, so a tier that threw is checked
            // again on the next call.
            validated.Add(tier);
        }

        internal static GameObject Prefab(RewardItem item, int tier)
        {
            // A tablet prefab in the catalog is swapped for the tablet of TabletTier, or of the
            // rolled tier when TabletTier is 0; for example, tier 4 with TabletTier 0 yields the
            // tier-4 tablet.
            return ObjectDB.instance.GetItemPrefab(Tablet.TierFromPrefab(item.Prefab) > 0 ? TabletItem.PrefabName(item.TabletTier == 0 ? tier : item.TabletTier) : item.Prefab);
        }

        internal static Inventory Roll(RewardCatalog catalog, int tier, double bonus, ZDO record = null, List<EventSnapshot> events = null)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            Validate(catalog, tier);
            // The next tier's tablet is always included, capped at 15, so a tier-15 encounter also
            // yields a tier-15 tablet; the empty theme makes NewTablet roll one.
            items.Add(NewTablet(ObjectDB.instance.GetItemPrefab(TabletItem.PrefabName(Math.Min(tier + 1, 15))), ""));

            AppendRolls(catalog, tier, catalog.Rolls(tier, bonus), items);
            if (record != null && events != null) EncounterEvents.AddRewards(record, events, tier, items);
            // Height is the rows needed for all items, rounded up, with at least 8; for example,
            // 70 items give (70 + 7) / 8 = 9 rows.
            Inventory inv = new Inventory("Encounter rewards", null, 8, Math.Max(8, (items.Count + 7) / 8));
            foreach (ItemDrop.ItemData item in items)
                if (!inv.AddItem(item)) throw new InvalidOperationException("Reward roll exceeded the reward inventory capacity.");
            return inv;
        }

        internal static void AppendRolls(RewardCatalog catalog, int tier, int rolls, List<ItemDrop.ItemData> items)
        {
            Validate(catalog, tier);
            for (int roll = 0; roll < rolls; roll++)
            {
                int rarity = SelectRarity(catalog);
                List<(RewardItem Item, double Weight)> selection = catalog.Eligible(catalog.Fallback(rarity, tier), tier);
                // Weighted pick: a value in [0, total) loses each weight in turn until it reaches
                // 0 or below. With weights 1 and 3 and a value of 2.5, the value drops to 1.5 and
                // then to -1.5, so the second item wins. The last item covers floating-point
                // leftovers.
                double value = UnityEngine.Random.value * selection.Sum(c => c.Weight);
                RewardItem selected = selection.Last().Item;
                foreach ((RewardItem item, double weight) in selection)
                {
                    value -= weight;
                    if (value <= 0) { selected = item; break; }
                }

                ItemDrop.ItemData data;
                GameObject entryPrefab = selected.RandomLegendarySetRune ? null : Prefab(selected, tier);
                // Validate has already confirmed the other prefabs, so a null here means a
                // legendary set rune entry.
                if (entryPrefab == null)
                {
                    data = EpicLootIntegration.CreateSetRune(tier);
                }
                else
                {
                    if (Tablet.TierFromPrefab(entryPrefab.name) > 0) data = NewTablet(entryPrefab, selected.TabletTheme);
                    else
                    {
                        data = entryPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        data.m_dropPrefab = entryPrefab;
                        data.m_stack = UnityEngine.Random.Range(selected.MinQuantity, selected.MaxQuantity + 1);
                    }
                }
                items.Add(data);
            }
        }

        private static ItemDrop.ItemData NewTablet(GameObject prefab, string theme)
        {
            ItemDrop.ItemData result = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            result.m_dropPrefab = prefab;
            result.m_stack = 1;
            Tablet tablet = Tablet.Read(result);
            if (tablet == null) throw new InvalidOperationException("Invalid tablet prefab: " + prefab.name);
            tablet.Theme = theme.Length > 0 ? theme : RoomAssets.RollTheme();
            tablet.Attempts = 7;
            tablet.Save();
            return result;
        }

        private static int SelectRarity(RewardCatalog catalog)
        {
            double consumed = 0;
            for (int index = 0; index < catalog.Rarities.Count; index++)
            {
                double probability = catalog.Rarities[index].Probability;
                // Dividing by the probability still left turns each rarity's overall chance into a
                // conditional one; for example, 0.5, 0.3 and 0.2 are tried at 0.5, 0.6 and 1.
                double conditional = probability / (1 - consumed);
                if (probability > 0 && (conditional >= 1 || UnityEngine.Random.value < conditional)) return index;
                consumed += probability;
            }
            // This is reached when the probabilities sum to less than 1. It returns the last
            // rarity with a positive probability, or -1 when there is none.
            return catalog.Rarities.FindLastIndex(r => r.Probability > 0);
        }
    }
}
