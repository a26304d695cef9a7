// Stand-in for the Epic Loot plugin (continued): the item type settings that say whether an item may
// be enchanted or take sockets, the roll, enchant preview, transfer, chisel and shard paths that ask
// them, and the craft result dialog. Sockets are kept in the item's custom data as a count.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EpicLoot.GatedItemType;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.GatedItemType
{
    /// <summary>One item type's settings.</summary>
    public class ItemTypeInfo
    {
        public bool Enchantable = true;
        public bool Socketable = true;
    }

    /// <summary>What the settings say about one item.</summary>
    public class GatedItemDetails
    {
        public GatedItemDetails(ItemTypeInfo info)
        {
            Enchantable = info.Enchantable;
            Socketable = info.Socketable;
        }

        public bool Enchantable { get; }
        public bool Socketable { get; }
    }

    public static class GatedItemTypeHelper
    {
        /// <summary>Settings by item type name; a type without an entry may be enchanted and take sockets.</summary>
        public static readonly Dictionary<string, ItemTypeInfo> ItemTypes = new Dictionary<string, ItemTypeInfo>();

        public static GatedItemDetails GetItemDetails(ItemDrop.ItemData item) =>
            new GatedItemDetails(item != null && ItemTypes.TryGetValue(item.m_shared.m_itemType.ToString(), out ItemTypeInfo info) ? info : new ItemTypeInfo());

        public static bool IsSocketable(ItemDrop.ItemData item) => item != null && GetItemDetails(item).Socketable;

        internal const string SocketsKey = "EpicLoot.Sockets";

        internal static int GetSockets(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(SocketsKey, out string count) ? int.Parse(count, CultureInfo.InvariantCulture) : 0;

        internal static void SetSockets(ItemDrop.ItemData item, int count) => item.m_customData[SocketsKey] = count.ToString(CultureInfo.InvariantCulture);
    }
}

namespace EpicLoot
{
    public static class LootRoller
    {
        /// <summary>Makes an item magic at a rarity; an item that takes sockets gets the sockets asked for.</summary>
        public static MagicItem RollMagicItem(ItemRarity rarity, ItemDrop.ItemData item, int sockets)
        {
            var magicItem = new MagicItem { Rarity = rarity };
            item.SaveMagicItem(magicItem);
            GatedItemTypeHelper.SetSockets(item, GatedItemTypeHelper.IsSocketable(item) ? sockets : 0);
            return magicItem;
        }
    }
}

namespace EpicLoot.CraftingV2
{
    public class EnchantingUIController : MonoBehaviour
    {
        /// <summary>The enchant preview: the rarity, and the sockets line for an item that takes sockets.</summary>
        public static string GetEnchantInfo(ItemDrop.ItemData item, ItemRarity rarity) =>
            rarity + (GatedItemTypeHelper.IsSocketable(item) ? "\n$mod_epicloot_sockets" : "");
    }
}

namespace EpicLoot.Crafting
{
    public static class TransferMagicalEffects
    {
        /// <summary>Moves an item's magic onto the item crafted from it; the sockets go along only where the crafted item takes them.</summary>
        public static void TransferMagicToCraftedItem(ItemDrop.ItemData source, ItemDrop.ItemData crafted)
        {
            crafted.SaveMagicItem(source.GetMagicItem());
            GatedItemTypeHelper.SetSockets(crafted, GatedItemTypeHelper.IsSocketable(crafted) ? GatedItemTypeHelper.GetSockets(source) : 0);
        }
    }

    /// <summary>The dialog shown after crafting, with the crafted item's name, description and icon.</summary>
    public class CraftSuccessDialog : MonoBehaviour
    {
        public Text NameText;
        public Text Description;
        public Image Icon;

        public void Show(ItemDrop.ItemData item)
        {
            gameObject.SetActive(true);
            NameText.text = item.m_shared.m_name;
            Description.text = item.m_shared.m_description;
            Icon.sprite = item.GetIcon();
        }
    }
}

namespace EpicLoot.ShardStones
{
    public static class ShardSlotChisel
    {
        /// <summary>Whether a chisel may open a socket on the item.</summary>
        public static bool CanApply(ItemDrop.ItemData item, out string reason)
        {
            reason = GatedItemTypeHelper.IsSocketable(item) ? "" : "$mod_epicloot_socket_unavailable";
            return reason.Length == 0;
        }
    }

    public static class ShardSocketManager
    {
        /// <summary>The effect a magic shard gives once placed in the item: none where the item has no socket to take it.</summary>
        public static string ResolvePlacementEffect(ItemDrop.ItemData item, ItemDrop.ItemData shard) =>
            GatedItemTypeHelper.IsSocketable(item) && GatedItemTypeHelper.GetSockets(item) > 0 && shard.IsMagic()
                ? shard.GetMagicItem().Effects.Select(e => e.EffectType).FirstOrDefault()
                : null;
    }
}
