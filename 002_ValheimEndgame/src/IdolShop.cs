/*
 * Sells upgrader items for frost shards at traders that carry a DungeonMasterStock component.
 * Offers builds trade items on demand from the catalog's idol prices and caches one per prefab
 * name, so the Harmony patches can tell shop items apart through Contains. The patches on
 * StoreGui's CanAfford, UpdateBuyButton and FillList replace the coin check, button state and row
 * styling with shard-based ones when the trader has this shop, and leave the game's behaviour
 * alone for other traders. Buy rereads Offers before charging, so a stale selection only redraws
 * the list.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEndgame
{
    internal sealed class IdolShop
    {
        /// <summary>
        /// Sixteen names, ranks 0 through 7 each with a Weapon and an Armor form; for example, rank
        /// 3 gives Upgrader3Weapon and Upgrader3Armor.
        /// </summary>
        internal static readonly HashSet<string> Prefabs = new HashSet<string>(Enumerable.Range(0, 8).SelectMany(rank => new[] { "Upgrader" + rank + "Weapon", "Upgrader" + rank + "Armor" }));
        /// <summary>
        /// Trade items keyed by prefab name, kept for the life of this shop; Contains matches
        /// against these exact instances.
        /// </summary>
        private readonly Dictionary<string, Trader.TradeItem> items = new Dictionary<string, Trader.TradeItem>();

        /// <summary>
        /// Yields one offer per catalog price entry whose prefab resolves, creating each trade item
        /// the first time it is seen. Prices are rewritten on every enumeration, so a catalog
        /// change appears the next time the list is read. Nothing is yielded while the plugin or
        /// its catalog is missing.
        /// </summary>
        internal IEnumerable<Trader.TradeItem> Offers()
        {
            var catalog = Plugin.Instance?.Catalog?.Offerings;
            if (catalog == null)
            {
                yield break;
            }
            foreach (var entry in catalog.IdolPrices)
            {
                if (!items.TryGetValue(entry.Key, out var item))
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(entry.Key)?.GetComponent<ItemDrop>();
                    if (prefab == null)
                    {
                        // Nothing is cached for a name without an ItemDrop prefab, so it is looked
                        // up again on the next enumeration.
                        continue;
                    }
                    items[entry.Key] = item = new Trader.TradeItem { m_prefab = prefab, m_name = "", m_tooltip = "", m_stack = 1, m_buyPlayerEffects = new EffectList() };
                }
                item.m_price = entry.Value;
                yield return item;
            }
        }

        internal bool Contains(Trader.TradeItem item)
        {
            return item != null && items.ContainsValue(item);
        }

        internal void Buy(StoreGui store, Player player)
        {
            var item = store.m_selectedItem;
            // Checking against the live catalog means an item removed since the list was drawn is
            // not sold; the list is redrawn instead.
            if (!Offers().Contains(item))
            {
                store.FillList();
                return;
            }
            var inventory = player.GetInventory();
            if (inventory.CountItems("$item_ve_frost_shards") < item.m_price)
            {
                return;
            }
            // A single upgrader is cloned from the prefab data, and its cheated flag follows the
            // shards that pay for it.
            var upgrader = item.m_prefab.m_itemData.Clone();
            upgrader.m_dropPrefab = item.m_prefab.gameObject;
            upgrader.m_stack = 1;
            upgrader.m_cheated = inventory.ItemCheated("$item_ve_frost_shards");
            // The item is added before any shards are removed, so a full inventory or a failed add
            // costs nothing.
            if (!inventory.CanAddItem(upgrader) || !inventory.AddItem(upgrader))
            {
                return;
            }
            inventory.RemoveItem("$item_ve_frost_shards", item.m_price);
            store.m_trader.OnBought(item);
            player.ShowPickupMessage(upgrader, 1);
            store.m_buyEffects.Create(store.transform.position, Quaternion.identity);
            store.FillList();
        }

        private static IdolShop Shop(StoreGui store)
        {
            // Null for traders without a DungeonMasterStock, which sends every patch below back to
            // the game's own logic.
            return store.m_trader == null ? null : store.m_trader.GetComponent<DungeonMasterStock>()?.Idols;
        }

        [HarmonyPatch(typeof(StoreGui), "CanAfford")]
        [HarmonyPrefix]
        private static bool CanAfford(StoreGui __instance, Trader.TradeItem item, ref bool __result)
        {
            // A null shop and a non-shop item both fail the test against true, and in both cases
            // the original method runs.
            if (Shop(__instance)?.Contains(item) != true)
            {
                return true;
            }
            // Returning false skips the original, so the coin check becomes a shard count for the
            // local player.
            __result = Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().CountItems("$item_ve_frost_shards") >= item.m_price;
            return false;
        }

        [HarmonyPatch(typeof(StoreGui), "UpdateBuyButton")]
        [HarmonyPostfix]
        private static void BuyButton(StoreGui __instance)
        {
            var item = __instance.m_selectedItem;
            if (Shop(__instance)?.Contains(item) != true || Player.m_localPlayer == null)
            {
                return;
            }
            var inventory = Player.m_localPlayer.GetInventory();
            var affordable = inventory.CountItems("$item_ve_frost_shards") >= item.m_price;
            // Room is checked with the prefab's item data, the same item Buy later clones and
            // adds.
            var fits = inventory.CanAddItem(item.m_prefab.m_itemData);
            __instance.m_buyButton.interactable = affordable && fits;
            __instance.m_buyButton.GetComponent<UITooltip>().m_text = affordable ? (fits ? "" : Localization.instance.Localize("$inventory_full")) : "Not enough Frost Shards.";
        }

        [HarmonyPatch(typeof(StoreGui), "FillList")]
        [HarmonyPostfix]
        private static void Rows(StoreGui __instance)
        {
            var shop = Shop(__instance);
            if (shop == null || Player.m_localPlayer == null)
            {
                return;
            }
            // Rows are paired with offers by index, which assumes FillList made one row per
            // available item in the same order; the loop stops at the shorter list.
            var offers = __instance.m_trader.GetAvailableItems();
            var currency = ObjectDB.instance.GetItemPrefab("ve_frost_shards").GetComponent<ItemDrop>().m_itemData.GetIcon();
            var count = Player.m_localPlayer.GetInventory().CountItems("$item_ve_frost_shards");
            for (int i = 0; i < offers.Count && i < __instance.m_itemList.Count; i++)
            {
                var offer = offers[i];
                if (!shop.Contains(offer))
                {
                    continue;
                }
                var row = __instance.m_itemList[i];
                var affordable = count >= offer.m_price;
                // An unaffordable idol row dims only its name and price; the icon stays white and
                // the coin icon shows the shard icon.
                row.transform.Find("icon").GetComponent<Image>().color = Color.white;
                row.transform.Find("name").GetComponent<TMP_Text>().color = affordable ? Color.white : Color.grey;
                Utils.FindChild(row.transform, "price").GetComponent<TMP_Text>().color = affordable ? Color.white : Color.grey;
                Utils.FindChild(row.transform, "coin icon").GetComponent<Image>().sprite = currency;
                row.GetComponent<UITooltip>().Set(offer.m_prefab.m_itemData.m_shared.m_name, offer.m_prefab.m_itemData.GetTooltip(1) + string.Format("\n\nCost: {0} Frost Shards\nYou have: {1}", offer.m_price, count), __instance.m_tooltipAnchor);
            }
        }
    }
}
