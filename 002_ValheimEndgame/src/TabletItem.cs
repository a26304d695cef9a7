/*
 * Turns an embedded asset bundle into fifteen tablet item tiers and patches the game's item code
 * so tablets are set up, drawn and described. Register must run first: it fills the four shared
 * visual prefabs and registers one cloned prefab per tier, which Create, SelectIcon and the trader
 * offers later look up. Tiers share visuals in groups (1–4, 5–9, 10–14, 15), while each tier gets
 * its own generated icon. The Harmony postfixes pass dropped, cloned and tooltipped tablets
 * through Tablet.Initialize, and add tier, theme, room, attempts and modifier lines to the
 * tooltip.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal static class TabletItem
{
    /// <summary>
    /// Only tiers 1 to 15 are valid; the tier is padded to two digits, so tier 7 gives
    /// "ve_tablet_tier07".
    /// </summary>
    internal static string PrefabName(int tier)
    {
        if (tier < 1 || tier > 15)
            throw new System.ArgumentOutOfRangeException(nameof(tier));
        return "ve_tablet_tier" + tier.ToString("00", CultureInfo.InvariantCulture);
    }

    internal static int VisualIndex(ItemDrop.ItemData item)
    {
        var tier = Tablet.TierOf(item);
        // Maps a tier to a slot in VisualPrefabs: 1–4 give 0, 5–9 give 1, 10–14 give 2 and 15
        // gives 3, so tier 12 gives 2. Register uses the same thresholds, and the two must stay in
        // step.
        return tier >= 15 ? 3 : tier >= 10 ? 2 : tier >= 5 ? 1 : 0;
    }

    internal static GameObject VisualPrefab(ItemDrop.ItemData item) => VisualPrefabs[VisualIndex(item)];

    /// <summary>
    /// Looks up the registered tier prefab, so it only works after Register. It clones the prefab's
    /// item data rather than using it directly, then sets the drop prefab and a single stack before
    /// initializing.
    /// </summary>
    internal static ItemDrop.ItemData Create(int tier)
    {
        var prefab = PrefabManager.Instance.GetPrefab(PrefabName(tier));
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        Tablet.Initialize(item);
        return item;
    }

    /// <summary>
    /// Holds one prefab per group, in the order of sourceNames in Register. The array keeps them
    /// after the bundle is unloaded.
    /// </summary>
    private static readonly GameObject[] VisualPrefabs = new GameObject[4];

    internal static void Register()
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimEndgame.tablets");
        // LoadFromMemory takes a byte array, so the resource stream is first copied into memory.
        using var copy = new MemoryStream();
        resource.CopyTo(copy);
        var bundle = AssetBundle.LoadFromMemory(copy.ToArray());
        if (bundle == null)
            throw new System.InvalidOperationException("Cannot load the Endgame tablet bundle.");
        try
        {
            var sourceNames = new[] { "ve_tablet_tier01", "ve_tablet_tier05", "ve_tablet_tier10", "ve_tablet_tier15" };
            for (var i = 0; i < sourceNames.Length; i++)
            {
                var visual = bundle.LoadAsset<GameObject>(sourceNames[i]);
                // Each visual must have an ItemDrop with exactly one icon, because SelectIcon
                // reads m_icons[0]. It must also have a child named "attach". Otherwise loading
                // stops with the asset's name.
                if (visual == null || visual.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons.Length != 1 || visual.transform.Find("attach") == null)
                    throw new System.InvalidOperationException("Tablet visual prefab is incomplete: " + sourceNames[i]);
                VisualPrefabs[i] = visual;
                visual.name = sourceNames[i] + "_visual";
            }
            // Registers tiers 1–15 on the visual chosen by the VisualIndex thresholds. Each tier
            // starts with 7 attempts.
            for (var tier = 1; tier <= 15; ++tier)
                RegisterItem(PrefabName(tier), tier >= 15 ? 3 : tier >= 10 ? 2 : tier >= 5 ? 1 : 0,
                    "item_endgame_tablet_tier" + tier.ToString("00", CultureInfo.InvariantCulture),
                    "Endgame Tablet — Tier " + tier,
                    "$item_endgame_tablet_description", 7);

            var localization = LocalizationManager.Instance.GetLocalization();
            var english = "English";
            localization.AddTranslation(ref english, new Dictionary<string, string>
            {
                ["item_endgame_tablet_description"] = "Open a room altar and place this tablet in its slot. Review the possible rewards, then press Activate to enter rooms matching its theme.",
                ["endgame_tablet_tier"] = "Tier"
            });
        }
        finally { bundle.Unload(false); }
    }

    private static void RegisterItem(string name, int visual, string nameKey, string displayName,
        string description, int attempts)
    {
        // The tier prefab is a clone of its group's visual, so it inherits the single icon and the
        // attach point.
        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, VisualPrefabs[visual]);
        var item = prefab.GetComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = prefab;
        item.m_shared.m_maxStackSize = 1;
        item.m_shared.m_name = "$" + nameKey;
        var localization = LocalizationManager.Instance.GetLocalization();
        var english = "English";
        localization.AddTranslation(ref english, new Dictionary<string, string> { [nameKey] = displayName });
        item.m_shared.m_description = description;
        // Replaces any custom data on the prefab's item with just the attempts count, written as
        // an invariant-culture string.
        item.m_customData = new Dictionary<string, string>
        {
            ["melravex.ValheimEndgame.Attempts"] = attempts.ToString(CultureInfo.InvariantCulture)
        };
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, true)))
            throw new System.InvalidOperationException("Tablet registration failed: " + name);
    }

    /// <summary>
    /// Runs after every ItemDrop wakes. Prefabs whose name yields tier 0 are not tablets and are
    /// left alone. TabletVisual is added only if it is not already present.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake)), HarmonyPostfix]
    private static void InitializeDroppedTablet(ItemDrop __instance)
    {
        if (Tablet.TierFromPrefab(Utils.GetPrefabName(__instance.gameObject)) == 0) return;
        Tablet.Initialize(__instance.m_itemData);
        if (__instance.GetComponent<TabletVisual>() == null)
            __instance.gameObject.AddComponent<TabletVisual>();
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon)), HarmonyPostfix]
    private static void SelectIcon(ItemDrop.ItemData __instance, ref Sprite __result)
    {
        var tier = Tablet.TierOf(__instance);
        if (tier == 0) return;
        // The base icon comes from the group's visual prefab, and TabletIcons builds the per-tier
        // icon from it. For example, tier 7 uses the tier-05 visual's icon.
        var baseIcon = VisualPrefab(__instance).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        __result = TabletIcons.Get(baseIcon, tier);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone)), HarmonyPostfix]
    private static void InitializeTabletCopy(ItemDrop.ItemData __result) => Tablet.Initialize(__result);

    /// <summary>
    /// The parameter type list picks the tooltip overload that takes an item, quality level,
    /// crafting flag, world level, stack override and a second flag.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), HarmonyPostfix]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    private static void AppendTier(ItemDrop.ItemData item, ref string __result)
    {
        if (Tablet.TierOf(item) == 0) return;
        Tablet.Initialize(item);
        var tablet = Tablet.Read(item);
        if (tablet == null) return;
        var tier = tablet.Tier.ToString(CultureInfo.InvariantCulture);
        var theme = tablet.Theme ?? "Random on creation";
        var rules = "";
        // The modifier line is built only once the plugin's catalog exists. An
        // InvalidOperationException from reading the modifiers shows its message in red instead.
        if (Plugin.Instance?.Catalog != null)
            try
            {
                var modifiers = tablet.Modifiers;
                if (modifiers.HasModifiers)
                    rules = "\nReward budget from modifiers: +" +
                        modifiers.LootBonusPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%";
            }
            catch (System.InvalidOperationException exception) { rules = "\n<color=red>" + exception.Message + "</color>"; }
        var lines = "\n" + Localization.instance.Localize("$endgame_tablet_tier") + ": <color=orange>" + tier + "</color>" +
            "\nTheme: " + theme +
            (tablet.Room != null ? "\nRoom: " + tablet.Room : "") +
            "\nAttempts: " + tablet.Attempts.ToString(CultureInfo.InvariantCulture) + rules;
        // Looks for the weight line, first as the raw token, then as the localized label followed
        // by a colon. It then inserts the tablet lines before the newline that ends that line. If
        // neither is found, or no newline follows, the lines are appended at the end.
        var before = __result.IndexOf("$item_weight", System.StringComparison.Ordinal);
        if (before < 0) before = __result.IndexOf(Localization.instance.Localize("$item_weight") + ":", System.StringComparison.Ordinal);
        var insert = before < 0 ? -1 : __result.IndexOf('\n', before);
        __result = insert < 0 ? __result + lines : __result.Insert(insert, lines);
    }
}
