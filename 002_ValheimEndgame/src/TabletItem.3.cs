/*
 * WaveGate drives a gate's Animator from whether its room is cleared, and Tablet wraps an item's
 * tier, theme, room and remaining attempts. The tier comes from the drop prefab's name; theme,
 * room and attempts are read from the item's custom data and written back by Save. Initialize
 * gives a new tablet item its defaults from its definition or a random theme and saves them. Any
 * attempt count outside 1 to 7 throws when reading or saving.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;

internal sealed class WaveGate : MonoBehaviour
{
    internal RoomRun Run;
    internal int RoomIndex;
    private Animator animator;

    private void Awake()
    {
        animator = GetComponentInChildren<Animator>();
        // AlwaysAnimate keeps the gate animating while off screen.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    private void Update()
    {
        if (Run == null) return;
        var cleared = Run.IsRoomCleared(RoomIndex) ? 1 : 0;
        // State 1 means cleared and 0 not; it is set only when it differs.
        if (animator.GetInteger("state") != cleared) animator.SetInteger("state", cleared);
    }
}

internal sealed class Tablet
{
    internal const string AttemptsKey = "melravex.ValheimEndgame.Attempts";
    internal const string ThemeKey = "melravex.ValheimEndgame.Theme";
    internal const string RoomKey = "melravex.ValheimEndgame.Room";
    internal const int DefaultAttempts = 7;
    internal int Tier { get; }
    internal string Prefab => item.m_dropPrefab.name;
    internal string Theme { get; set; }
    internal string Room { get; set; }
    internal int Attempts { get; set; }
    internal TabletEffects Modifiers => EpicLootIntegration.Read(item);
    private readonly ItemDrop.ItemData item;

    private Tablet(ItemDrop.ItemData item, int tier)
    {
        this.item = item;
        Tier = tier;
        // Missing custom data or keys leave Theme and Room null.
        Theme = item.m_customData != null && item.m_customData.TryGetValue(ThemeKey, out var theme) ? theme : null;
        Room = item.m_customData != null && item.m_customData.TryGetValue(RoomKey, out var room) ? room : null;
        Attempts = DefaultAttempts;
        if (item.m_customData != null && item.m_customData.TryGetValue(AttemptsKey, out var saved))
        {
            // NumberStyles.None accepts digits only, so "7" parses while " 7" or "-1" throw;
            // Validate then enforces the range.
            if (!int.TryParse(saved, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
                throw new InvalidOperationException("Tablet attempts must be between 1 and 7.");
            Attempts = number;
        }
        Validate();
    }

    /// <summary>
    /// A definition wins; otherwise the name is compared with the generated names for tiers 1 to
    /// 15, and 0 means not a tablet.
    /// </summary>
    internal static int TierFromPrefab(string name)
    {
        var definition = TabletItem.Definition(name);
        if (definition != null) return definition.Tier;

        for (var tier = 1; tier <= 15; ++tier)
            if (name == TabletItem.PrefabName(tier))
                return tier;
        return 0;
    }

    internal static int TierOf(ItemDrop.ItemData item) =>
        item?.m_dropPrefab == null ? 0 : TierFromPrefab(item.m_dropPrefab.name);

    internal static Tablet Read(ItemDrop.ItemData item)
    {
        var tier = TierOf(item);
        return tier == 0 ? null : new Tablet(item, tier);
    }

    internal ItemDrop.ItemData Save()
    {
        // A null Theme or Room leaves any existing entry in the custom data untouched.
        Validate();
        var target = item;
        target.m_customData ??= new Dictionary<string, string>();
        item.m_customData[AttemptsKey] = Attempts.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        if (Theme != null) item.m_customData[ThemeKey] = Theme;
        if (Room != null) item.m_customData[RoomKey] = Room;
        return item;
    }

    internal static void Initialize(ItemDrop.ItemData item)
    {
        var tier = TierOf(item);
        // Skips non-tablets and the prefab's own template item data, so only spawned item
        // instances are changed.
        if (tier == 0 || item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData == item) return;
        var tablet = new Tablet(item, tier);
        var definition = TabletItem.Definition(tablet.Prefab);
        if (definition != null)
        {
            tablet.Theme ??= definition.Theme;
            // The definition's attempts apply only when no count was saved; its theme only when
            // none is set.
            if (item.m_customData == null || !item.m_customData.ContainsKey(AttemptsKey))
                tablet.Attempts = definition.Attempts;
        }
        // A random theme is rolled only once the catalog and rooms are loaded; until then the
        // theme stays null.
        if (ValheimEndgame.Plugin.Instance?.Catalog != null && tablet.Theme == null &&
            RoomAssets.HasLoadedRooms) tablet.Theme = RoomAssets.RollTheme();
        tablet.Save();
    }

    private void Validate()
    {
        // Accepts 1 to 7 inclusive.
        if (Attempts is < 1 or > DefaultAttempts)
            throw new InvalidOperationException("Tablet attempts must be between 1 and 7.");
    }
}
