// Stand-in for the Epic Loot plugin: the members this project's plugins call, doing their work on
// the item's data. A magic item is kept in the item's custom data as "rarity|effect=value;...|set".
// The API registers magic effect definitions and requirements, hands out the legendary items and
// their sets, makes set items and describes an item's magic as JSON. Like the mod, it holds legendary
// items in sets from its start: its own StandInLegendary3/4/5, each in StandInSet3/4/5, at rarity 3, 4 and 5.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }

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
        public string SetID = "";

        public float GetTotalEffectValue(string effectType, float scale = 1f, bool includeSet = false) =>
            Effects.Where(e => e.EffectType == effectType).Sum(e => e.EffectValue) * scale;

        public bool HasEffect(string effectType) => Effects.Any(e => e.EffectType == effectType);

        public string Serialize() =>
            Rarity + "|" + string.Join(";", Effects.Select(e => e.EffectType + "=" + e.EffectValue.ToString(CultureInfo.InvariantCulture))) + "|" + SetID;

        public static MagicItem Parse(string text)
        {
            string[] parts = text.Split('|');
            var item = new MagicItem { Rarity = (ItemRarity)Enum.Parse(typeof(ItemRarity), parts[0]) };
            foreach (string effect in parts.Length > 1 ? parts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0])
            {
                string[] pair = effect.Split('=');
                item.Effects.Add(new MagicItemEffect(pair[0], float.Parse(pair[1], CultureInfo.InvariantCulture)));
            }
            item.SetID = parts.Length > 2 ? parts[2] : "";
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

namespace EpicLoot
{
    /// <summary>The API other mods call, found by name through reflection.</summary>
    public static class API
    {
        /// <summary>Magic effect definitions added through the API, by effect name, as their JSON.</summary>
        public static readonly Dictionary<string, string> MagicEffects = new Dictionary<string, string>();
        public static readonly Dictionary<string, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>> Requirements =
            new Dictionary<string, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>>();

        public static int GetApiVersion() => 4;

        /// <summary>Adds a magic effect defined in JSON; returns its name, or null when the definition has none or it is taken.</summary>
        public static string AddMagicEffect(string json)
        {
            string name = JsonNode.Parse(json)?["effect"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name) || MagicEffects.ContainsKey(name))
            {
                return null;
            }
            MagicEffects[name] = json;
            return name;
        }

        public static bool UpdateMagicEffect(string name, string json)
        {
            if (!MagicEffects.ContainsKey(name))
            {
                return false;
            }
            MagicEffects[name] = json;
            return true;
        }

        public static bool RegisterMagicEffectRequirement(string name, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> requirement)
        {
            if (string.IsNullOrEmpty(name) || requirement == null)
            {
                return false;
            }
            Requirements[name] = requirement;
            return true;
        }

        public static List<string> GetLegendaryIDs(int rarity) =>
            LegendarySystem.UniqueLegendaryHelper.Legendaries.Values.Where(l => l.Rarity == rarity).Select(l => l.ID).ToList();

        /// <summary>An item's magic as JSON: its rarity and its effects; null for an item without magic.</summary>
        public static string GetMagicItemJson(ItemDrop.ItemData item)
        {
            MagicItem magic = item.GetMagicItem();
            if (magic == null)
            {
                return null;
            }
            return JsonSerializer.Serialize(new
            {
                Rarity = (int)magic.Rarity,
                Effects = magic.Effects.Select(e => new { e.EffectType, e.EffectValue }),
                magic.SetID
            });
        }

        /// <summary>
        /// Makes a magic item from a JSON build: its rarity, set and effects. The item is a blank
        /// set runestone carrying that magic; error tells why none could be made.
        /// </summary>
        public static ItemDrop.ItemData CreateMagicItem(string json, out string error)
        {
            error = null;
            JsonNode build;
            try
            {
                build = JsonNode.Parse(json);
            }
            catch (JsonException exception)
            {
                error = exception.Message;
                return null;
            }
            int rarity = build?["rarity"]?.GetValue<int>() ?? -1;
            if (!Enum.IsDefined(typeof(ItemRarity), rarity))
            {
                error = "Unknown rarity " + rarity;
                return null;
            }
            var magic = new MagicItem { Rarity = (ItemRarity)rarity, SetID = build["set"]?.GetValue<string>() ?? "" };
            foreach (JsonNode effect in build["effects"]?.AsArray() ?? new JsonArray())
            {
                magic.Effects.Add(new MagicItemEffect(effect["type"].GetValue<string>(), effect["value"]?.GetValue<float>() ?? 1f));
            }
            UnityEngine.GameObject prefab = Runestone();
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.SaveMagicItem(magic);
            return item;
        }

        private static UnityEngine.GameObject runestone;

        /// <summary>Epic Loot's runestone item: a blank placeholder prefab in the world's item list, so a saved runestone loads again.</summary>
        private static UnityEngine.GameObject Runestone()
        {
            if (runestone == null)
            {
                runestone = new UnityEngine.GameObject("EpicLootRunestone");
                runestone.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(runestone);
                ItemDrop.ItemData.SharedData shared = runestone.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$mod_epicloot_runestone";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            }
            if (ObjectDB.instance.GetItemPrefab(runestone.name) == null)
            {
                ObjectDB.instance.m_items.Add(runestone);
                ObjectDB.instance.UpdateRegisters();
            }
            return runestone;
        }
    }

    /// <summary>Handlers that change a character's animation speed, applied in priority order.</summary>
    public static class AnimationSpeedManager
    {
        public delegate double Handler(Character character, double speed);

        private static readonly List<KeyValuePair<int, Handler>> Handlers = new List<KeyValuePair<int, Handler>>();

        public static void Add(Handler handler, int priority = 400)
        {
            Handlers.Add(new KeyValuePair<int, Handler>(priority, handler));
            Handlers.Sort((a, b) => a.Key.CompareTo(b.Key));
        }
    }
}

namespace EpicLoot.LegendarySystem
{
    /// <summary>A legendary item: its id, rarity and the set it belongs to.</summary>
    public class LegendaryInfo
    {
        public string ID = "";
        public int Rarity;
        public string SetID = "";
    }

    public static class UniqueLegendaryHelper
    {
        /// <summary>The legendary items Epic Loot knows, by id: its own, one in a set at each rarity that set runes ask for.</summary>
        public static readonly Dictionary<string, LegendaryInfo> Legendaries = new[] { 3, 4, 5 }
            .Select(rarity => new LegendaryInfo { ID = "StandInLegendary" + rarity, Rarity = rarity, SetID = "StandInSet" + rarity })
            .ToDictionary(legendary => legendary.ID);

        public static bool TryGetLegendaryInfo(string legendaryID, out LegendaryInfo legendaryInfo) =>
            Legendaries.TryGetValue(legendaryID, out legendaryInfo);

        public static string GetSetForLegendaryItem(LegendaryInfo itemInfo) => itemInfo?.SetID;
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
