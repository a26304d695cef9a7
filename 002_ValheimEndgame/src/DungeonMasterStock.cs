/*
 * Builds the single trade card that a trader with this component shows. Offer reads the player's
 * purchase tier and writes the price, name, tooltip and a generated icon into the one shared Item,
 * then returns that Item. It stores Tier so the buy patch can check that the card still matches
 * the player's current tier.
 */
using UnityEngine;

namespace ValheimEndgame
{
    // Dungeon Master's generated tablet offer: the highest tier this player has
    // completed plus one, with a fixed Valheim coin price.
    internal sealed class DungeonMasterStock : MonoBehaviour
    {
        internal int Tier { get; private set; }
        internal Trader.TradeItem Offer(Player player)
        {
            Tier = TabletProgression.PurchaseTier(player);
            // Price grows linearly, for example tier 3 costs 1500 coins; the buy patch recomputes
            // tier * 500 itself rather than reading this field.
            Item.m_price = Tier * 500;
            Item.m_name = "Endgame Tablet — Tier " + Tier;
            Item.m_tooltip = "Theme is chosen when purchased. All encounter monsters are "
                + "eligible. Seven attempts.";
            GameObject template = Jotunn.Managers.PrefabManager.Instance.GetPrefab(
                TabletItem.PrefabName(Tier));
            // A throwaway item built from the tier prefab's shared data, used only so GetIcon can
            // produce the card's icon.
            ItemDrop.ItemData preview = new ItemDrop.ItemData
            {
                m_dropPrefab = template,
                m_shared = template.GetComponent<ItemDrop>().m_itemData.m_shared,
                m_customData = new System.Collections.Generic.Dictionary<string, string> {
                    ["melravex.ValheimEndgame.Theme"] = "Random on purchase"
                }
            };
            Item.m_icon = preview.GetIcon();
            return Item;
        }

        /// <summary>
        /// The same TradeItem instance is returned by every Offer call, and the buy patch compares
        /// the selected item against it by reference.
        /// </summary>
        internal Trader.TradeItem Item { get; } = new Trader.TradeItem
        {
            m_stack = 1,
            m_buyPlayerEffects = new EffectList()
        };
    }
}
