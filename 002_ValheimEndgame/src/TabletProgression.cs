/*
 * Runs a trader that carries DungeonMasterStock: it offers tablets by the local player's quest
 * progress, alongside catalog offerings and idols. The GetAvailableItems prefix builds the
 * trader's list from the stock. The BuySelectedItem prefix sends each purchase according to which
 * cache the selected entry came from. Idols use their own shop, offerings use the game's normal
 * purchase, and tablets are bought here. The stock reuses the same TradeItem objects across calls,
 * because both routing and the tier lookup compare by reference.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal static class TabletProgression
{
    internal const int MaximumTier = 15;
    private const int PricePerTier = 500;

    /// <summary>
    /// Progress 0 or below offers only tier 1, and progress 6 offers tiers 6 and 7. Progress 15 or
    /// more offers only tier 15, so Describe(6) gives "Tier 6 and Tier 7".
    /// </summary>
    internal static List<int> OfferedTiers(int progress) => progress <= 0
        ? new List<int> { 1 }
        : progress < MaximumTier ? new List<int> { progress, progress + 1 } : new List<int> { MaximumTier };
    internal static string Describe(int progress) => string.Join(" and ", OfferedTiers(progress).Select(tier => "Tier " + tier));

    /// <summary>
    /// Returns null unless the quest service exists and its loaded progress belongs to this player.
    /// </summary>
    internal static int? Progress(Player player)
    {
        var quests = QuestService.Instance;
        return quests != null && quests.Progress.Id == player.GetPlayerID() ? quests.Progress.ProgressTier() : null;
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems)), HarmonyPrefix]
    private static bool Available(Trader __instance, ref List<Trader.TradeItem> __result)
    {
        var stock = __instance.GetComponent<DungeonMasterStock>();
        if (stock == null) return true;
        var progress = Player.m_localPlayer != null ? Progress(Player.m_localPlayer) : null;
        var offers = progress == null ? new List<Trader.TradeItem>() : stock.Offer(progress.Value);
        __result = offers.Concat(stock.Offerings()).Concat(stock.Idols.Offers()).ToList();
        return false;
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem)), HarmonyPrefix]
    private static bool Buy(StoreGui __instance)
    {
        var trader = __instance.m_trader;
        var stock = trader == null ? null : trader.GetComponent<DungeonMasterStock>();
        if (stock == null) return true;
        var player = Player.m_localPlayer;
        // Returning false blocks the game's own purchase, so nothing is bought when there is no
        // player or no selection.
        if (player == null || __instance.m_selectedItem == null)
            return false;
        if (stock.Idols.Contains(__instance.m_selectedItem)) { stock.Idols.Buy(__instance, player); return false; }
        if (stock.IsOffering(__instance.m_selectedItem)) return true;
        var progress = Progress(player);
        // An unknown progress or a tier no longer offered refreshes the list, so stale tablet
        // entries disappear.
        if (progress == null) { __instance.FillList(); return false; }
        // An entry not in the tablet cache gives tier 0, which OfferedTiers never contains, so it
        // is rejected.
        var tier = stock.TierOf(__instance.m_selectedItem);
        if (!OfferedTiers(progress.Value).Contains(tier))
        {
            __instance.FillList();
            return false;
        }
        // The price is tier × 500, so tier 7 costs 3500 coins. The same formula sets the listed
        // price in CreateOffer.
        var price = tier * PricePerTier;
        var inventory = player.GetInventory();
        var coinName = __instance.m_coinPrefab.m_itemData.m_shared.m_name;
        if (inventory.CountItems(coinName) < price) return false;
        var item = TabletItem.Create(tier);
        item.m_cheated = inventory.ItemCheated(coinName);
        // Coins are removed only after the tablet is added to the inventory, so a full inventory
        // costs nothing.
        if (!inventory.CanAddItem(item) || !inventory.AddItem(item)) return false;
        inventory.RemoveItem(coinName, price);
        trader.OnBought(__instance.m_selectedItem);
        player.ShowPickupMessage(item, 1);
        __instance.m_buyEffects.Create(__instance.transform.position, Quaternion.identity);
        __instance.FillList();
        return false;
    }

    /// <summary>
    /// The display item shares the tier prefab's shared data and carries a placeholder theme. It is
    /// used only to obtain the tier's icon for the trade entry.
    /// </summary>
    internal static Trader.TradeItem CreateOffer(int tier)
    {
        var prefab = PrefabManager.Instance.GetPrefab(TabletItem.PrefabName(tier));
        var display = new ItemDrop.ItemData
        {
            m_dropPrefab = prefab,
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
            m_customData = new Dictionary<string, string> { ["melravex.ValheimEndgame.Theme"] = "Random on purchase" }
        };
        return new Trader.TradeItem
        {
            m_stack = 1, m_buyPlayerEffects = new EffectList(),
            m_price = tier * PricePerTier,
            m_name = "Endgame Tablet — Tier " + tier,
            m_icon = display.GetIcon(),
            m_tooltip = "Theme is chosen when purchased. All encounter monsters are eligible. Seven attempts."
        };
    }
}

internal sealed class DungeonMasterStock : MonoBehaviour
{
    /// <summary>
    /// Tablet entries are cached by tier and offering entries by event id. Buy recognises the
    /// selected entry by object identity, so the cached objects must be returned each time.
    /// </summary>
    private readonly Dictionary<int, Trader.TradeItem> items = new Dictionary<int, Trader.TradeItem>();
    private readonly Dictionary<string, Trader.TradeItem> offerings = new Dictionary<string, Trader.TradeItem>();
    internal readonly IdolShop Idols = new IdolShop();

    internal List<Trader.TradeItem> Offer(int progress) => TabletProgression.OfferedTiers(progress).Select(tier =>
    {
        if (!items.TryGetValue(tier, out var item)) items[tier] = item = TabletProgression.CreateOffer(tier);
        return item;
    }).ToList();

    /// <summary>
    /// Returns the tier of a cached tablet entry. For any other entry the default pair gives tier
    /// 0.
    /// </summary>
    internal int TierOf(Trader.TradeItem item) => items.FirstOrDefault(pair => pair.Value == item).Key;

    internal List<Trader.TradeItem> Offerings()
    {
        var catalog = Plugin.Instance?.Catalog?.Offerings;
        var result = new List<Trader.TradeItem>();
        if (catalog == null) return result;
        foreach (var entry in catalog.Events.Where(entry => entry.Enabled))
        {
            if (!offerings.TryGetValue(entry.Id, out var item))
            {
                var definition = EncounterEvents.Get(entry.Id);
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(definition.OfferingPrefab)?.GetComponent<ItemDrop>();
                // An event whose offering prefab cannot be found is skipped without caching, so it
                // is tried again on the next call.
                if (prefab == null) continue;
                offerings[entry.Id] = item = new Trader.TradeItem
                {
                    m_prefab = prefab,
                    m_name = Plugin.Instance.Text("$item_endgame_offering_" + entry.Id),
                    m_tooltip = Plugin.Instance.Text("$item_endgame_offering_" + entry.Id + "_description"),
                    m_stack = 1, m_buyPlayerEffects = new EffectList()
                };
            }
            // A cached entry still takes its price from the current catalog entry on every call.
            item.m_price = entry.Price;
            result.Add(item);
        }
        return result;
    }

    internal bool IsOffering(Trader.TradeItem item) => offerings.ContainsValue(item);

    /// <summary>
    /// Listens for quest changes only while enabled. Refresh then refills the store only if it is
    /// open on this trader.
    /// </summary>
    private void OnEnable() => QuestService.Changed += Refresh;
    private void OnDisable() => QuestService.Changed -= Refresh;
    private void Refresh()
    {
        var store = StoreGui.instance;
        if (store != null && StoreGui.IsVisible() && store.m_trader != null &&
            store.m_trader.gameObject == gameObject)
            store.FillList();
    }
}
