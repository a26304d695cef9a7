// Stand-in for the Epic Loot plugin: the members this project's plugins call, doing their work on
// the item's data. A magic item is kept in the item's custom data as "rarity|effect=value;...".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    [BepInPlugin(PluginId, "Epic Loot", Version)]
    public class EpicLoot : BaseUnityPlugin
    {
        public const string PluginId = "randyknapp.mods.epicloot";
        public const string Version = "0.15.4";

        /// <summary>Whether an item may be made magic: its item type's settings allow enchanting.</summary>
        public static bool IsAllowedMagicItemType(ItemDrop.ItemData item) => GatedItemType.GatedItemTypeHelper.GetItemDetails(item).Enchantable;
    }

    public static class MagicEffectType
    {
        public const string Throwable = "Throwable";
    }

    public class MagicItemEffect
    {
        public MagicItemEffect(string effectType, float value)
        {
            EffectType = effectType;
            EffectValue = value;
        }

        public string EffectType { get; }
        public float EffectValue { get; set; }
    }

    public class MagicItem
    {
        public const string DataKey = "EpicLoot.MagicItem";
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();

        public float GetTotalEffectValue(string effectType, float scale = 1f, bool includeSet = false) =>
            Effects.Where(e => e.EffectType == effectType).Sum(e => e.EffectValue) * scale;

        public bool HasEffect(string effectType) => Effects.Any(e => e.EffectType == effectType);

        public string Serialize() =>
            Rarity + "|" + string.Join(";", Effects.Select(e => e.EffectType + "=" + e.EffectValue.ToString(CultureInfo.InvariantCulture)));

        public static MagicItem Parse(string text)
        {
            string[] parts = text.Split('|');
            var item = new MagicItem { Rarity = (ItemRarity)Enum.Parse(typeof(ItemRarity), parts[0]) };
            foreach (string effect in parts.Length > 1 ? parts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0])
            {
                string[] pair = effect.Split('=');
                item.Effects.Add(new MagicItemEffect(pair[0], float.Parse(pair[1], CultureInfo.InvariantCulture)));
            }
            return item;
        }
    }

    public static class ItemDataExtensions
    {
        public static bool IsMagic(this ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(MagicItem.DataKey);

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(MagicItem.DataKey, out string text) ? MagicItem.Parse(text) : null;

        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magicItem) => item.m_customData[MagicItem.DataKey] = magicItem.Serialize();

        public static bool HasMagicEffect(this ItemDrop.ItemData item, string effectType, bool includeSet = false) =>
            item.IsMagic() && item.GetMagicItem().HasEffect(effectType);
    }

    public static class MagicEffectsHelper
    {
        /// <summary>The effect's value on the weapon plus on the player's other equipped magic items.</summary>
        public static float GetTotalActiveMagicEffectValueForWeapon(Player player, ItemDrop.ItemData weapon, string effectType, float scale = 1f)
        {
            IEnumerable<ItemDrop.ItemData> items = new[] { weapon }.Concat(player.GetEquippedItems().Where(i => i != weapon && !i.IsWeapon()));
            return items.Where(i => i.IsMagic()).Sum(i => i.GetMagicItem().GetTotalEffectValue(effectType, scale));
        }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    /// <summary>Per-effect settings, keyed by effect and setting name.</summary>
    public static class EffectConfig
    {
        public static readonly Dictionary<string, float> Values = new Dictionary<string, float>();

        public static float GetClamped(string effect, string key, float fallback, float min, float max) =>
            Values.TryGetValue(effect + "." + key, out float value) ? Math.Max(min, Math.Min(max, value)) : fallback;
    }
}
