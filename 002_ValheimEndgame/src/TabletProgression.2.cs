/*
 * Tracks per-player tablet progression in the player's custom data and turns any trader carrying
 * DungeonMasterStock into a one-item tablet shop. Complete records each altar's latest run ID and
 * raises the stored highest tier; SetHighestCompleted refreshes an open Dungeon Master store. The
 * GetAvailableItems prefix replaces the trader's list with the stock's current card. The
 * BuySelectedItem prefix rechecks that card against the player's current tier, takes coins only
 * after the tablet has been added, and refills the list.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    // Dungeon Master tablet-sale progression.
    internal static class TabletProgression
    {
        private const string HighestTierKey =
            "melravex.ValheimEndgame.HighestCompletedTier";
        // The maximum numbered tablet available through Dungeon Master.
        internal const int MaximumTier = 15;

        // The highest tier this player has completed.
        internal static int HighestCompleted(Player player)
        {
            // NumberStyles.None accepts digits only, so stored text such as "-1" or " 3" reads as
            // 0; larger values clamp to 15.
            return player.m_customData.TryGetValue(HighestTierKey, out string raw) &&
                int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture,
                    out int value) ? Mathf.Clamp(value, 0, MaximumTier) : 0;
        }

        // The tier Dungeon Master offers: one above the highest completed, capped.
        internal static int PurchaseTier(Player player)
        {
            // For example, a highest completed tier of 0 offers tier 1, and 14 or 15 both offer
            // 15.
            return Mathf.Min(MaximumTier, HighestCompleted(player) + 1);
        }

        internal static void SetHighestCompleted(Player player, int tier)
        {
            // Only the local player may be written, and only with a tier from 0 to 15; anything
            // else throws.
            if (player != Player.m_localPlayer || tier < 0 || tier > MaximumTier)
            {
                throw new ArgumentOutOfRangeException(nameof(tier));
            }
            player.m_customData[HighestTierKey] = tier.ToString(CultureInfo.InvariantCulture);
            // If the Dungeon Master's UI is open, re-derive its offer now.
            StoreGui store = StoreGui.instance;
            if (store != null && store.m_trader != null &&
                store.m_trader.GetComponent<DungeonMasterStock>() != null)
            {
                store.FillList();
            }
        }

        // Records a clear for this player, keyed by altar and run ID so the
        // same run is never counted twice.
        internal static void Complete(Player player, int tier, ZDOID altar, string runId)
        {
            // Non-local players and out-of-range tiers are ignored silently rather than throwing.
            if (player != Player.m_localPlayer || tier < 1 || tier > MaximumTier) return;
            // Each altar's entry keeps only its last run ID; a different run at the same altar
            // overwrites it.
            string key = "melravex.ValheimEndgame.CompletedRun." + altar;
            if (player.m_customData.TryGetValue(key, out string recorded) && recorded == runId)
            {
                return;
            }
            // The run is recorded before the tier comparison, so clearing a lower tier still marks
            // that run as counted.
            player.m_customData[key] = runId;
            // Progression never moves backward.
            if (tier <= HighestCompleted(player)) return;
            SetHighestCompleted(player, tier);
            player.Message(MessageHud.MessageType.Center,
                $"Tier {tier} completed. Dungeon Master tablets: Tier "
                + $"{PurchaseTier(player)}.");
        }

        // Replaces the trader's normal catalog with one contextual card and
        // routes its unchanged BUY action through ordinary shopping checks.
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        [HarmonyPrefix]
        private static bool Available(Trader __instance,
                ref List<Trader.TradeItem> __result)
        {
            DungeonMasterStock stock = __instance.GetComponent<DungeonMasterStock>();
            // Returning true lets the original method run for every other trader.
            if (stock == null) return true;
            // Without a local player the shop shows an empty list.
            __result = Player.m_localPlayer == null
                ? new List<Trader.TradeItem>()
                : new List<Trader.TradeItem> { stock.Offer(Player.m_localPlayer) };
            return false;
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
        [HarmonyPrefix]
        private static bool Buy(StoreGui __instance)
        {
            Trader trader = __instance.m_trader;
            DungeonMasterStock stock = trader == null ? null
                : trader.GetComponent<DungeonMasterStock>();
            if (stock == null) return true;

            Player player = Player.m_localPlayer;
            // Returning false skips the original buy entirely, so nothing happens.
            if (player == null || __instance.m_selectedItem == null) return false;
            int tier = PurchaseTier(player);
            // A stale card, either because the tier has changed since the list was built or
            // because another item is selected, only refreshes the list instead of selling.
            if (stock.Tier != tier || __instance.m_selectedItem != stock.Item)
            {
                __instance.FillList();
                return false;
            }

            // The same formula as the card's displayed price.
            int price = tier * 500;
            Inventory target = player.GetInventory();
            string coin = __instance.m_coinPrefab.m_itemData.m_shared.m_name;
            // Coins are counted before the tablet is created and removed only after it has been
            // added, so a full inventory costs nothing.
            if (target.CountItems(coin) < price) return false;
            ItemDrop.ItemData output = TabletItem.Create(tier);
            output.m_cheated = target.ItemCheated(coin);
            if (!target.CanAddItem(output) || !target.AddItem(output)) return false;
            target.RemoveItem(coin, price);
            trader.OnBought(stock.Item);
            player.ShowPickupMessage(output, 1);
            __instance.m_buyEffects.Create(
                __instance.transform.position, Quaternion.identity);
            // Refilling makes Offer run again, so the card reflects any change.
            __instance.FillList();
            return false;
        }
    }
}
