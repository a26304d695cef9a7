/*
 * Shows bounty records as enlarged death pins on the large map, with a sidebar that describes the
 * hovered pin. Selection hands the record to the caller's callback, or shows details only when no
 * callback is given. Open stores the callbacks and list state in static fields. Harmony patches on
 * Minimap then feed every map update, click, double click, right click and mode change through
 * that shared state. Close undoes the pins, the pin visibility and the sidebar, and optionally
 * shrinks the map and calls the return callback.
 */
namespace DraviFen.BodyBounties;

using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Console = global::Console;

internal static class BountyMapPicker
{
    internal static bool IsOpen { get; private set; }
    private static GameObject? _sidebar;
    private static TMP_Text? _details;
    private static Action<BountyRecord>? _select;
    private static Action? _return;
    private static Entry? _hovered;
    /// <summary>
    /// Unscaled time after which the details text is rebuilt even if the hovered pin has not
    /// changed, so the distance stays current.
    /// </summary>
    private static float _nextDetails;
    /// <summary>
    /// Frame in which input is ignored, so the press that opened the picker or just made a choice
    /// is not taken as a second choice.
    /// </summary>
    private static int _ignoreFrame;
    /// <summary>
    /// The player's own death-pin visibility setting, saved here so Close can put it back after
    /// forcing the pins visible.
    /// </summary>
    private static bool _deathPinsVisible;
    /// <summary>
    /// Index into Entries for shoulder-button cycling; -1 means nothing has been cycled to yet.
    /// </summary>
    private static int _cycle = -1;

    internal static void Open(List<BountyRecord> records, Action<BountyRecord>? select, Action returnToView)
    {
        // Clears any earlier picker without calling its return callback, so pins and sidebars
        // never pile up.
        Close(false);
        if (!Minimap.instance || !Player.m_localPlayer || Game.m_noMap)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "A map is required to select a tombstone.");
            returnToView();
            return;
        }
        Minimap map = Minimap.instance;
        // Centers on the first record, or on the player if the list is empty; this is expected to
        // switch the map to Large mode, which the next check confirms.
        map.ShowPointOnMap(records.Count > 0 ? BountyUi.Position(records[0]) : Player.m_localPlayer.transform.position);
        if (map.m_mode != Minimap.MapMode.Large) { returnToView(); return; }

        IsOpen = true;
        _select = select;
        _return = returnToView;
        _cycle = -1;
        _ignoreFrame = Time.frameCount;
        _deathPinsVisible = map.m_visibleIconTypes[(int)Minimap.PinType.Death];
        // Forced on because the bounty pins use the death pin type and would otherwise stay hidden
        // for a player who turned that type off.
        map.m_visibleIconTypes[(int)Minimap.PinType.Death] = true;
        foreach (BountyRecord record in records)
        {
            Minimap.PinData pin = map.AddPin(BountyUi.Position(record), Minimap.PinType.Death,
                select == null ? "Bounty: " + record.OwnerName : "Your tombstone", false, false, 0, default);
            pin.m_doubleSize = true;
            Entries.Add(new Entry { Pin = pin, Record = record });
        }

        RectTransform root = BountyUi.Rect("BountyMapSidebar", map.m_largeRoot.transform, 24f, 0f, 330f, 360f);
        root.pivot = root.anchorMin = root.anchorMax = new(0f, .5f);
        root.anchoredPosition = new(24f, 0f);
        _sidebar = root.gameObject;
        BountyUi.Surface(root, "Bkg", 0f, 0f, 330f, 360f).raycastTarget = true;
        BountyUi.Label(root, select == null ? "Bounty location" : "Choose your tombstone",
            16f, 18f, 298f, 65f, 24f).color = BountyUi.Gold;
        _details = BountyUi.Label(root, "Point at a tombstone to inspect it.", 16f, 90f, 298f, 140f, 18f);
        BountyUi.Label(root, "Mouse: select an icon\nController: A selects · LB/RB cycles\nEscape / B: return",
            16f, 235f, 298f, 70f, 16f);
        BountyUi.Button(root, "Back", 16f, 312f, 298f, () => Close(true), false);
    }

    internal static void Close(bool returnToView)
    {
        if (!IsOpen) return;
        // Cleared first so that the SetMapMode call below re-enters the MapClose patch as closed
        // and does not call Close again.
        IsOpen = false;
        if (Minimap.instance)
        {
            foreach (Entry entry in Entries) Minimap.instance.RemovePin(entry.Pin);
            Minimap.instance.m_visibleIconTypes[(int)Minimap.PinType.Death] = _deathPinsVisible;
            Minimap.instance.m_pinUpdateRequired = true;
        }
        Entries.Clear();
        _hovered = null;
        _select = null;
        if (_sidebar) { _sidebar.SetActive(false); UnityEngine.Object.Destroy(_sidebar); }
        _sidebar = null;
        _details = null;
        // Taken before the field is cleared, so the callback can still run after all state has
        // been reset.
        Action? back = _return;
        _return = null;
        BountyWindow.Close();
        if (returnToView && Minimap.instance)
        {
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            if (Player.m_localPlayer && !Player.m_localPlayer.IsDead()) back?.Invoke();
        }
        // Consumes the controller buttons so the press that closed or chose is not handled again
        // by other UI in the same frame.
        ZInput.ResetButtonStatus("JoyButtonA");
        ZInput.ResetButtonStatus("JoyButtonB");
    }

    private static Entry? Target()
    {
        Minimap map = Minimap.instance;
        Vector3 pointer = ZInput.IsExclusiveGamepadActive()
            ? new(Screen.width / 2f, Screen.height / 2f)
            : ZInput.pointerPosition;
        // Mouse pointer over the sidebar targets no pin, so its Back button cannot also select a
        // pin lying under it.
        if (!ZInput.IsExclusiveGamepadActive() && _sidebar &&
            RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_sidebar.transform, pointer))
            return null;
        Vector3 world = map.ScreenToWorldPoint(pointer);
        // Only pins strictly closer than the map's own interaction radius count; the nearest of
        // these wins.
        float best = map.PinInteractRadius;
        Entry? target = null;
        foreach (Entry entry in Entries)
        {
            float distance = Utils.DistanceXZ(entry.Pin.m_pos, world);
            if (distance < best) { best = distance; target = entry; }
        }
        return target;
    }

    private static bool TakeInput() => !BountyWindow.Visible && !Console.IsVisible() && !TextInput.IsVisible() &&
        !Menu.IsActive() && !InventoryGui.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) &&
        !ZInput.VirtualKeyboardOpen && !Minimap.InTextInput();

    private static void Choose(Entry? target)
    {
        if (target == null || _select == null || !TakeInput()) return;
        // Marks this frame so that Tick and the click patch ignore any further input until the
        // next frame.
        _ignoreFrame = Time.frameCount;
        _select(target.Record);
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static class MapUpdate { private static void Prefix() => Tick(); }

    internal static void Tick()
    {
        if (!IsOpen || Minimap.instance.m_mode != Minimap.MapMode.Large || !Player.m_localPlayer) return;
        if (BountyWindow.Visible || !TakeInput() || Time.frameCount == _ignoreFrame) return;
        if (ZInput.IsGamepadActive() && Minimap.instance.inputDelay <= 0f)
        {
            if (ZInput.GetButtonDown("JoyTabLeft") || ZInput.GetButtonDown("JoyTabRight"))
            {
                int sign = ZInput.GetButtonDown("JoyTabLeft") ? -1 : 1;
                if (Entries.Count > 0)
                {
                    // Wraps in both directions; with 3 entries, starting from -1, RB gives 0 and
                    // LB gives (-1-1+3)%3 = 1.
                    _cycle = (_cycle + sign + Entries.Count) % Entries.Count;
                    Minimap.instance.ShowPointOnMap(Entries[_cycle].Pin.m_pos);
                }
                ZInput.ResetButtonStatus("JoyTabLeft"); ZInput.ResetButtonStatus("JoyTabRight");
            }
            if (ZInput.GetButtonDown("JoyButtonA")) { ZInput.ResetButtonStatus("JoyButtonA"); Choose(Target()); }
        }
        Entry? hovered = Target();
        foreach (Entry entry in Entries)
        {
            Color color = entry == hovered ? BountyUi.Gold : Color.white;
            if (entry.Pin.m_iconElement) entry.Pin.m_iconElement.color = color;
            TMP_Text? text = entry.Pin.m_NamePinData?.PinNameText;
            if (text) text.color = color;
        }
        // Rebuilds the text when the hover changes or every half second, never once per frame.
        if (_details && (hovered != _hovered || Time.unscaledTime >= _nextDetails))
        {
            _hovered = hovered;
            _nextDetails = Time.unscaledTime + 0.5f;
            _details.text = hovered == null ? "Point at a tombstone to inspect it." :
                $"{hovered.Record.OwnerName}\nDistance: {BountyUi.Distance(hovered.Record):0} m\n" +
                $"Weight: {hovered.Record.Weight:0.0}\n" +
                (_select == null
                    ? $"Reward: {hovered.Record.Reward} Coins"
                    : "Select to preview contents and set your coin reward.");
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    private static class MapClick
    {
        private static bool Prefix()
        {
            if (!IsOpen) return true;
            if (BountyWindow.Visible) return false;
            Entry? target = Target();
            // A click on empty map falls through to the game's handler; a click on a bounty pin is
            // swallowed even when the choice is refused.
            if (target == null) return true;
            if (TakeInput() && Time.frameCount != _ignoreFrame) Choose(target);
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
    private static class MapDoubleClick
    { private static bool Prefix() => !IsOpen || (!BountyWindow.Visible && Target() == null); }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
    private static class MapRightClick
    { private static bool Prefix() => !IsOpen || (!BountyWindow.Visible && Target() == null); }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    private static class MapClose
    {
        private static bool Prefix(Minimap.MapMode mode)
        {
            if (!IsOpen || mode == Minimap.MapMode.Large) return true;
            // While the bounty window is open and the player is alive, leaving the large map steps
            // back in that window and keeps the map open.
            if (BountyWindow.Visible && Player.m_localPlayer && !Player.m_localPlayer.IsDead()) { BountyWindow.Back(); return false; }
            return true;
        }

        /// <summary>
        /// Closes and returns only if the map really left Large mode, so a change refused by the
        /// prefix leaves the picker open.
        /// </summary>
        private static void Postfix(Minimap.MapMode mode)
        { if (IsOpen && mode != Minimap.MapMode.Large && Minimap.instance.m_mode != Minimap.MapMode.Large) Close(true); }
    }

    /// <summary>
    /// Closes without calling back, since the map that owns the pins is being destroyed.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnDestroy))]
    private static class MapDestroyed
    { private static void Prefix() => Close(false); }

    /// <summary>
    /// Ties each added pin to its record, so Target can return the record and Close can remove the
    /// pin.
    /// </summary>
    private sealed class Entry { internal Minimap.PinData Pin = null!; internal BountyRecord Record = null!; }
    private static readonly List<Entry> Entries = [];
}
