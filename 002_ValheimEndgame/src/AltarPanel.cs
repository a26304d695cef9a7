/*
 * Builds an altar interface inside the game's inventory screen by cloning the native crafting
 * panel's artwork, text, slot and row prefabs, and hides that crafting panel while the altar is
 * attached. Open shows the inventory and then Attach binds one RoomRun. Update polls at most every
 * 0.25 seconds and rebuilds the view only when run.PanelState changes, and it detaches when the
 * inventory closes or the player strays more than 5 units away. Slot clicks and two Harmony
 * prefixes on player-grid clicks send items through Insert to the run. Harmony postfixes on Show
 * and Hide detach the panel, and the opening flag lets Open's own Show call through.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Displays an Altar through cloned game panels. An open interface belongs to
// only one Altar at a time; the native crafting panel is reused rather than
// recreating the game's heading, backgrounds, scrollbars, slots, or rows.

internal sealed class AltarPanel : MonoBehaviour
{
    /// <summary>
    /// Padding used for the left edge of both columns, the heading divider and the background
    /// overhang.
    /// </summary>
    private const float Margin = 20f;
    /// <summary>
    /// The altar panel is the native crafting rect grown by these amounts, so it scales with
    /// whatever size the game gives that panel.
    /// </summary>
    private const float ExtraWidth = 180f;
    private const float ExtraHeight = 150f;
    /// <summary>
    /// Vertical step between reward rows: each row is placed 40 tall, leaving a 4 unit gap.
    /// </summary>
    private const float RowHeight = 44f;
    /// <summary>
    /// Status colours: Positive when activation is possible, Warning when the run reports a
    /// problem, Muted while the run is busy; Warning also tints filled offering frames beyond the
    /// allowed slot count.
    /// </summary>
    private static readonly Color Positive = new(0.6f, 0.84f, 0.5f);
    private static readonly Color Warning = new(1f, 0.55f, 0.4f);
    private static readonly Color Muted = new(0.75f, 0.75f, 0.75f);

    /// <summary>
    /// Last run.PanelState that Refresh drew; a matching string makes Refresh skip the whole
    /// rebuild, so Attach and every player action reset it.
    /// </summary>
    private string shownState = "";
    /// <summary>
    /// Replaced in Create with the colour of the native crafting station name, so headings match
    /// the game's own.
    /// </summary>
    private string headingHex = "#FFD580";
    private const string MutedHex = "#BFBFBF";
    private const string PositiveHex = "#9AD680";
    private const string WarningHex = "#FF8C66";
    /// <summary>
    /// Shared by the no-tablet hint and the footer of the roll summary.
    /// </summary>
    private const string RollDefinition = "A <b>reward roll</b> is one random reward selection: it picks a rarity, then one item from that rarity.";

    private InventoryGui gui;
    private RoomRun run;
    /// <summary>
    /// attached is true between Attach and Detach; opening is true only while Open calls gui.Show,
    /// so the Show postfix does not detach the panel being opened.
    /// </summary>
    private bool attached, opening;
    /// <summary>
    /// Unscaled time before which Update skips Refresh.
    /// </summary>
    private float nextRefresh;
    private GameObject panel;
    private TMP_Text bodyTemplate, titleTemplate;
    private Image slotIcon;
    private UITooltip slotTooltip;
    private TMP_Text tabletName;
    private Color offeringFrameColor = Color.white;
    private TMP_Text tabletDetails, status;
    private Button activateButton;
    private RectTransform content;
    private ScrollRect scroll, detailsScroll;
    private float detailsWidth;
    /// <summary>
    /// Every row and text object created in the reward column; Refresh destroys and clears them all
    /// before building new ones.
    /// </summary>
    private readonly List<GameObject> rows = new();
    /// <summary>
    /// Tooltip prefab taken from the player inventory slot prefab and assigned to reward rows that
    /// show an item.
    /// </summary>
    private GameObject tooltipPrefab;
    /// <summary>
    /// The three offering arrays are index-aligned: entry i of each belongs to offering slot i, and
    /// Create and Refresh loop over them together.
    /// </summary>
    private readonly Image[] offeringFrames = new Image[3];
    private readonly Image[] offeringIcons = new Image[3];
    private readonly UITooltip[] offeringTooltips = new UITooltip[3];
    /// <summary>
    /// Width of the reward column's content, narrower than its inset so the scrollbar fits beside
    /// it.
    /// </summary>
    private float contentWidth;

    // Opens this room's panel only if no other interface may remain active.
    internal static bool Open(RoomRun run, Humanoid user)
    {
        var gui = InventoryGui.instance;
        // Rejects any user other than the local player, a missing inventory GUI, or a run that
        // does not accept tablets.
        if (user != Player.m_localPlayer || gui == null || !run.AcceptsTablets) return false;

        // The component lives on the InventoryGui object and is reused for every later altar, so
        // its panel is built only once.
        var state = gui.GetComponent<AltarPanel>() ?? gui.gameObject.AddComponent<AltarPanel>();
        state.gui = gui;
        state.opening = true;
        // The finally block clears opening even if Show throws; during Show the
        // OtherInterfaceShown postfix sees opening set and leaves the panel alone.
        try { gui.Show(null, 1); } finally { state.opening = false; }
        // If Show did not leave the inventory visible, or a container is open, the interaction
        // still counts as handled but no panel is attached.
        if (!InventoryGui.IsVisible() || gui.IsContainerOpen()) return true;
        state.Attach(run);
        return true;
    }


    /// <summary>
    /// Null means no altar is shown, which the Harmony prefixes take as the signal to let the
    /// game's own handling run.
    /// </summary>
    private static AltarPanel Active(InventoryGui gui)
    {
        var panel = gui.GetComponent<AltarPanel>();
        return panel != null && panel.attached && panel.run != null ? panel : null;
    }

    private void Attach(RoomRun target)
    {
        // The panel is built lazily on the first attach and then reused for later runs.
        panel ??= Create();
        run = target;
        attached = true;
        // Clearing the shown state and the refresh timer makes the Refresh call below, and the
        // next Update, draw this run's state at once.
        shownState = "";
        nextRefresh = 0f;
        // Hides the native crafting panel so the altar panel occupies its place on screen.
        gui.m_crafting.gameObject.SetActive(false);
        panel.SetActive(true);
        Refresh();
    }

    /// <summary>
    /// Called from Update, OnDestroy and both postfixes, so it may run repeatedly or before Create;
    /// the null checks keep it harmless in those cases.
    /// </summary>
    private void Detach()
    {
        run = null;
        attached = false;
        if (panel != null) panel.SetActive(false);
        // Restores the crafting panel that Attach hid.
        if (gui != null) gui.m_crafting.gameObject.SetActive(true);
    }

    private void Update()
    {
        if (!attached) return;
        var player = Player.m_localPlayer;
        // Another inventory interface may replace us at any time.
        if (!InventoryGui.IsVisible())
        {
            Detach();
            return;
        }
        // Closes the inventory when the run is gone, the player is gone, the run stops accepting
        // tablets, or the player is more than 5 units from the run.
        if (run == null || player == null || !run.AcceptsTablets || Vector3.Distance(player.transform.position, run.transform.position) > 5f)
        {
            // gui.Hide also fires the InventoryHidden postfix, which detaches; the explicit Detach
            // that follows repeats that harmlessly.
            gui.Hide();
            Detach();
            return;
        }
        // Unscaled time keeps the throttle running even when Time.timeScale is zero; this caps
        // refreshes at four per second, and Refresh itself skips when the state is unchanged.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.25f;
        Refresh();
    }

    private void OnDestroy() => Detach();

    // UI placement helper: converts top-left mockup coordinates to an anchored rect.
    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // Anchor and pivot at the parent's top-left make y grow downwards: Place(r, 20, 66, w, 2)
        // puts the top edge 66 units below the parent's top and 20 units right of its left edge.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        rect.localScale = Vector3.one;
    }

    private static void CopyAppearance(Image source, Image target)
    {
        target.sprite = source.sprite;
        target.type = source.type;
        target.color = source.color;
        target.material = source.material;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    // Clones native text and removes its child objects.
    private TMP_Text Text(Transform parent, TMP_Text source, string name, float x, float y, float width, float height, float size)
    {
        // Cloning the native text keeps the game's font and material; its children are destroyed,
        // although Object.Destroy removes them only at the end of the frame.
        var text = UnityEngine.Object.Instantiate(source, parent);
        text.name = name;
        foreach (var child in text.transform.Cast<Transform>().ToArray())
            UnityEngine.Object.Destroy(child.gameObject);
        Place(text.rectTransform, x, y, width, height);
        // Fixed size, top-left alignment, wrapping and overflow let callers measure the preferred
        // height and resize the rect themselves.
        text.fontSize = size; text.enableAutoSizing = false;
        text.alignment = TextAlignmentOptions.TopLeft; text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Overflow;
        text.richText = true;
        // Text ignores raycasts so it never blocks clicks meant for the slots and buttons beneath
        // it.
        text.raycastTarget = false;
        text.gameObject.SetActive(true);
        return text;
    }

    /// <summary>
    /// Always parents to the panel root, so Create must assign panel before the first call.
    /// </summary>
    private Image Surface(Image source, string name, float x, float y, float width, float height)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(panel.transform, false);
        Place((RectTransform)go.transform, x, y, width, height);
        var image = go.GetComponent<Image>();
        CopyAppearance(source, image);
        image.raycastTarget = false;
        return image;
    }

    private static Image NativeImage(Transform root, string path)
    {
        var image = root.Find(path)?.GetComponent<Image>();
        // Throws with the failing path when the native hierarchy lacks the object or its sprite,
        // which stops Create instead of drawing a panel without artwork.
        if (image == null || image.sprite == null)
            throw new InvalidOperationException($"Native crafting panel artwork was not found: {path}");
        return image;
    }

    // Removes the gamepad shortcut component and its hint from a cloned button.
    private static void RemoveShortcut(Component button)
    {
        var pad = button.GetComponent<UIGamePad>();
        if (pad == null) return;
        if (pad.m_hint) pad.m_hint.SetActive(false);
        // DestroyImmediate removes the component at once rather than at the end of the frame.
        UnityEngine.Object.DestroyImmediate(pad);
    }

    private GameObject Create()
    {
        var native = gui.m_crafting;
        var root = new GameObject("EndgameAltar", typeof(RectTransform));
        // Assigned before any Surface or ScrollArea call, because both parent their objects to
        // panel.transform.
        panel = root;
        root.transform.SetParent(native.parent, false);
        // Placing the root just after the native panel among its siblings draws it above that
        // panel.
        root.transform.SetSiblingIndex(native.GetSiblingIndex() + 1);
        var width = native.rect.width + ExtraWidth;
        var height = native.rect.height + ExtraHeight;
        var corners = new Vector3[4];
        native.GetWorldCorners(corners);  // corner 2 = native top right
        var rect = (RectTransform)root.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // A pivot of (1,1) placed at the native top-right corner makes the enlarged panel grow
        // left and down from that corner.
        rect.pivot = Vector2.one;
        rect.sizeDelta = new Vector2(width, height);
        rect.localScale = Vector3.one;
        rect.position = corners[2];

        // The background starts 10 units above and left of the root and is 20 units larger,
        // overhanging by 10 on each side.
        Surface(NativeImage(native, "Bkg"), "Background", -10f, -10f, width + Margin, height + Margin);
        bodyTemplate = gui.m_recipeDecription;
        titleTemplate = gui.m_recipeName;
        headingHex = "#" + ColorUtility.ToHtmlStringRGB(gui.m_craftingStationName.color);
        var recipeList = NativeImage(native, "RecipeList/Recipes");
        var description = NativeImage(native, "Decription");
        tooltipPrefab = gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab;

        var heading = Text(root.transform, gui.m_craftingStationName, "Heading", 0, 18f, width, 50f, gui.m_craftingStationName.fontSize);
        heading.alignment = TextAlignmentOptions.Center;
        heading.text = "Room Altar";
        // Width minus 40 leaves one Margin on each side of the divider.
        Surface(NativeImage(native, "TabsButtons/TabBorder"), "Divider", Margin, 66f, width - 40f, 2f);
        // The left column is 300 wide from x 20; the right column starts at 340, after two margins
        // and the left column, and fills the rest less one margin. With a 600 wide native panel
        // the root is 780 wide and the right column 420.
        var panelWidth = 300f;
        var panelTop = 108f;
        var rightX = 40f + panelWidth;
        var right = width - rightX - Margin;
        // The inset stops 120 units above the bottom, leaving room for the status line and the
        // Activate button.
        Surface(description, "TabletInset", Margin, panelTop, panelWidth, height - panelTop - 120f);
        Surface(NativeImage(native, "Decription/requirements/res_bkg"), "TabletSlotFrame", 34f, panelTop + 14f, 84f, 84f);
        var slot = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, root.transform);
        slot.name = "TabletSlot";
        Place((RectTransform)slot.transform, 34f, panelTop + 14f, 84f, 84f);
        // The cloned inventory slot keeps only its child named "icon" active, hiding every other
        // child.
        foreach (Transform part in slot.transform) part.gameObject.SetActive(part.name == "icon");
        slotIcon = slot.transform.Find("icon").GetComponent<Image>();
        slotIcon.preserveAspect = true;
        slotTooltip = slot.GetComponent<UITooltip>();
        var input = slot.GetComponent<UIInputHandler>();
        // A left click inserts the held item or withdraws the tablet; a right click only
        // withdraws.
        input.m_onLeftDown = _ => SlotClicked();
        input.m_onRightDown = _ => TakeTablet();
        slot.SetActive(true);
        tabletName = Text(root.transform, titleTemplate, "TabletName", 130f, panelTop + 16f, panelWidth - 124f, 84f, 24f);
        tabletName.alignment = TextAlignmentOptions.MidlineLeft;
        for (var index = 0; index < 3; index++)
        {
            // The for loop has a single index variable, so each closure needs its own copy or
            // every slot would use the final value 3.
            var captured = index;
            // Slots are 60 wide and 70 apart, at x 34, 104 and 174.
            var x = 34f + index * 70f;
            offeringFrames[index] = Surface(NativeImage(native, "Decription/requirements/res_bkg"), $"OfferingSlotFrame{index}", x, panelTop + 110f, 60f, 60f);
            var goOffering = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, root.transform);
            goOffering.name = $"OfferingSlot{index}";
            Place((RectTransform)goOffering.transform, x, panelTop + 110f, 60f, 60f);
            foreach (Transform part in goOffering.transform) part.gameObject.SetActive(part.name == "icon");
            offeringIcons[index] = goOffering.transform.Find("icon").GetComponent<Image>();
            offeringIcons[index].preserveAspect = true;
            offeringTooltips[index] = goOffering.GetComponent<UITooltip>();
            var inputHandler = goOffering.GetComponent<UIInputHandler>();
            inputHandler.m_onLeftDown = _ => OfferingSlotClicked(captured);
            inputHandler.m_onRightDown = _ => TakeOffering(captured);
            goOffering.SetActive(true);
        }
        // Base frame colour, which Refresh dims or replaces per slot.
        offeringFrameColor = offeringFrames[0].color;
        detailsWidth = panelWidth - 46f;
        // The details area starts at panelTop + 184 and ends at height − 138, just above the
        // status line at height − 112.
        detailsScroll = ScrollArea("TabletDetails", 34f, panelTop + 184f, detailsWidth, height - panelTop - 322f);
        // The height of 10 is a placeholder; Refresh resizes the text to its preferred height.
        tabletDetails = Text(detailsScroll.transform, bodyTemplate, "TabletDetails", 0, 0, detailsWidth, 10, 18f);
        detailsScroll.content = tabletDetails.rectTransform;
        status = Text(root.transform, bodyTemplate, "Status", Margin, height - 112f, panelWidth, 30f, 16f);
        status.alignment = TextAlignmentOptions.Center;
        activateButton = NativeButton.Copy(gui.m_craftButton, root.transform);
        activateButton.name = "Activate";
        Place((RectTransform)activateButton.transform, Margin, height - 80f, panelWidth, 64);
        // A fresh click event drops any listeners carried over from the cloned craft button, so
        // clicks run only Activate.
        activateButton.onClick = new Button.ButtonClickedEvent();
        activateButton.onClick.AddListener(Activate);
        RemoveShortcut(activateButton);
        var activateTooltip = activateButton.GetComponent<UITooltip>();
        if (activateTooltip != null) activateTooltip.enabled = false;
        var label = activateButton.GetComponentInChildren<TMP_Text>(true);
        label.text = "Activate";
        label.enableAutoSizing = false;
        label.fontSize = 34f;
        activateButton.gameObject.SetActive(true);

        Surface(recipeList, "RewardInset", rightX, panelTop, right, height - panelTop - Margin);
        // The scroll area is 34 narrower than the inset; its scrollbar sits 6 units to its right
        // and is 12 wide, ending 6 units inside the inset.
        scroll = ScrollArea("Reward", rightX + 10f, panelTop + 10f, right - 34f, height - panelTop - Margin - Margin);
        content = new GameObject("Content", typeof(RectTransform)).transform as RectTransform;
        content.SetParent(scroll.transform, false);
        scroll.content = content;
        contentWidth = right - 34f;
        // Kept inactive until Attach shows it.
        root.SetActive(false);
        return root;
    }

    private ScrollRect ScrollArea(string name, float x, float y, float width, float height)
    {
        // The viewport holds the ScrollRect itself; RectMask2D clips the content and the
        // transparent Image gives the area a raycast target for wheel and drag input.
        var viewport = new GameObject($"{name}Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image), typeof(ScrollRect));
        viewport.transform.SetParent(panel.transform, false);
        Place((RectTransform)viewport.transform, x, y, width, height);
        viewport.GetComponent<Image>().color = Color.clear;
        var scrollRect = viewport.GetComponent<ScrollRect>();
        scrollRect.viewport = (RectTransform)viewport.transform;
        scrollRect.horizontal = false;
        // Clamped movement stops the content from being dragged past either end.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = 30;
        var bar = UnityEngine.Object.Instantiate(gui.m_recipeListScroll, panel.transform);
        bar.name = $"{name}Scrollbar";
        Place((RectTransform)bar.transform, x + width + 6f, y, 12f, height);
        // A fresh event removes listeners cloned from the recipe list scrollbar; the ScrollRect
        // drives the bar through verticalScrollbar.
        bar.onValueChanged = new Scrollbar.ScrollEvent();
        bar.direction = Scrollbar.Direction.BottomToTop;   // upright on a vertical scroller
        bar.gameObject.SetActive(true);
        scrollRect.verticalScrollbar = bar;
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return scrollRect;
    }

    private void SlotClicked()
    {
        var player = Player.m_localPlayer;
        if (run == null || player == null) return;
        var held = gui.m_dragItem;
        if (held == null) { TakeTablet(); return; }   // plain click withdraws
        // An item dragged from any inventory other than the player's is dropped from the cursor
        // and not inserted.
        if (gui.m_dragInventory != player.GetInventory())
        {
            gui.SetupDragItem(null, null, 1);
            return;
        }
        if (!Accepts(held))
        {
            player.Message(MessageHud.MessageType.Center, "Only encounter tablets and offerings fit in the altar.");
            return;
        }
        // The drag is cleared before Insert, so the item is no longer held by the cursor when the
        // run receives it.
        gui.SetupDragItem(null, null, 1);
        Insert(held);
    }

    /// <summary>
    /// Accepts tablets with a non-zero tier and items that map to an encounter offering.
    /// </summary>
    private static bool Accepts(ItemDrop.ItemData item) =>
        Tablet.TierOf(item) != 0 || EncounterEvents.ForOffering(item) != null;

    private void OfferingSlotClicked(int index)
    {
        var player = Player.m_localPlayer;
        if (run == null || player == null) return;
        var held = gui.m_dragItem;
        // The clicked index matters only for withdrawal; Insert does not receive it.
        if (held == null) { TakeOffering(index); return; }
        if (gui.m_dragInventory != player.GetInventory()) { gui.SetupDragItem(null, null, 1); return; }
        if (EncounterEvents.ForOffering(held) == null)
        {
            player.Message(MessageHud.MessageType.Center, "Only offerings fit in the offering slots.");
            return;
        }
        gui.SetupDragItem(null, null, 1);
        Insert(held);
    }

    private void TakeOffering(int index)
    {
        var player = Player.m_localPlayer;
        // Withdrawal is refused when the index is past the stored offerings or while something is
        // already being dragged.
        if (run == null || player == null || index >= run.StoredOfferings.Count || gui.m_dragItem != null) return;
        run.RetrieveOffering(player, index, item =>
        {
            // Picks the retrieved offering up for dragging only if the panel is still attached,
            // nothing else is being dragged and the item is in the player's inventory.
            if (attached && gui.m_dragItem == null && player.GetInventory().ContainsItem(item))
                gui.SetupDragItem(item, player.GetInventory(), 1);
        });
        shownState = "";
    }

    // Moves dragged or Ctrl-clicked player-grid items into the altar.
    private void Insert(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (run == null || player == null) return;
        // Offerings are checked first, so any item matching an offering goes to the offering store
        // even when dropped on the tablet slot.
        if (EncounterEvents.ForOffering(item) != null)
        {
            run.PlaceOffering(player, item);
            shownState = "";
            return;
        }
        // Only one tablet can be placed; a second is rejected with a message rather than swapped.
        if (run.HasTablet)
        {
            player.Message(MessageHud.MessageType.Center, "Take the placed tablet out before inserting another.");
            return;
        }
        run.Place(player, item);
        shownState = "";
    }

    private void TakeTablet()
    {
        var player = Player.m_localPlayer;
        if (run == null || player == null || !run.HasTablet || gui.m_dragItem != null) return;
        run.Retrieve(player, item =>
        {
            // Picks the retrieved item up for dragging while it is still in the inventory.
            if (attached && gui.m_dragItem == null && player.GetInventory().ContainsItem(item))
                gui.SetupDragItem(item, player.GetInventory(), 1);
        });
        shownState = "";
    }

    private void Activate()
    {
        var player = Player.m_localPlayer;
        if (run == null || player == null) return;
        run.Activate(player);
        // Forces the next Refresh to redraw the button, status and rewards.
        shownState = "";
    }

    private void Refresh()
    {
        var player = Player.m_localPlayer;
        if (run == null || player == null) return;

        // The run's state string serves as a change key: when it matches the last drawn one,
        // nothing below runs.
        var state = run.PanelState;
        if (state == shownState) return;
        shownState = state;

        var stored = run.StoredTablet;
        var problem = run.ActivationProblem(player);
        var busy = run.Busy;
        // Activate is clickable only when the run reports no problem and is not busy.
        activateButton.interactable = problem == null && !busy;
        // Busy takes precedence over a problem message; with neither, the status is blank in
        // Positive colour.
        status.text = busy ? "Please wait…" : problem ?? "";
        status.color = busy ? Muted : problem == null ? Positive : Warning;

        slotIcon.gameObject.SetActive(stored != null);
        slotTooltip.enabled = stored != null;
        if (stored != null)
        {
            slotIcon.sprite = stored.GetIcon();
            slotTooltip.Set(stored.m_shared.m_name, stored.GetTooltip());
        }
        var offerings = run.StoredOfferings;
        var slots = run.OfferingSlots;
        for (var index = 0; index < offeringIcons.Length; index++)
        {
            var item = index < offerings.Count ? offerings[index] : null;
            offeringIcons[index].gameObject.SetActive(item != null);
            offeringTooltips[index].enabled = item != null;
            if (item != null)
            {
                offeringIcons[index].sprite = item.GetIcon();
                offeringTooltips[index].Set(item.m_shared.m_name, item.GetTooltip());
            }
            var frameColor = offeringFrameColor;
            // Slots past run.OfferingSlots are dimmed to 30% alpha when empty and tinted Warning
            // when filled. With one allowed slot and two offerings, slot 0 keeps the base colour,
            // slot 1 turns Warning and slot 2 is dimmed.
            if (index >= slots && item == null) frameColor.a *= 0.3f;
            else if (index >= slots) frameColor = Warning;
            offeringFrames[index].color = frameColor;
        }

        // The reward column is rebuilt from scratch on every refresh that gets past the state
        // check.
        foreach (var row in rows) Destroy(row);
        rows.Clear();
        var rowY = 0f;
        if (stored == null)
        {
            tabletName.text = $"<color={MutedHex}>No tablet</color>";
            tabletDetails.text = $"<color={MutedHex}>Drag a tablet onto the slot, or Ctrl + left-click or right-click one in your inventory. Offerings go in the slots below once a tablet is placed; its rarity sets how many fit.</color>";
            rowY = AddText(rowY, $"Place a tablet to see the rewards its encounter can give.\n\n{RollDefinition}", 18f);
        }
        else ShowTablet(stored, ref rowY);
        // The details text is at least as tall as its viewport, so short text still fills it, and
        // both scroll areas return to the top (normalized position 1).
        var detailsHeight = tabletDetails.GetPreferredValues(tabletDetails.text, detailsWidth, float.PositiveInfinity).y + 4f;
        Place(tabletDetails.rectTransform, 0, 0, detailsWidth, Mathf.Max(detailsHeight, ((RectTransform)detailsScroll.transform).rect.height));
        detailsScroll.verticalNormalizedPosition = 1f;
        Place(content, 0, 0, contentWidth, Mathf.Max(rowY, ((RectTransform)scroll.transform).rect.height));
        scroll.verticalNormalizedPosition = 1f;
    }

    private void ShowTablet(ItemDrop.ItemData item, ref float y)
    {
        // The tablet is initialized before being read.
        Tablet.Initialize(item);
        var tablet = Tablet.Read(item);
        // Definition stays null when the tablet cannot be read or the plugin or its catalog is
        // absent.
        var definition = tablet == null ? null : Plugin.Instance?.Catalog?.Resolve(tablet);
        TabletEffects effects = null;
        string effectError = null;
        if (tablet != null)
        {
            // Reading modifiers can throw; the innermost exception message is kept and shown in
            // both the details and the reward column.
            try { effects = tablet.Modifiers; }
            catch (Exception error) { effectError = error.GetBaseException().Message; }
        }
        tabletName.text = Localization.instance.Localize(item.m_shared.m_name);
        tabletDetails.text = TabletDetails(tablet, effects, effectError);
        if (tablet == null || definition?.Rewards == null)
        {
            y = AddText(y, "<color=" + WarningHex + ">This tablet has no configured encounter, so its rewards cannot be shown.</color>", 18f);
            return;
        }
        if (effects == null)
        {
            y = AddText(y, $"<color={WarningHex}>The tablet's modifiers cannot be read: " + effectError + "</color>", 18f);
            return;
        }
        var catalog = definition.Rewards;
        // An invalid reward configuration is reported in the column instead of previewing odds
        // from it.
        try { RewardItems.Validate(catalog, definition.Tier); }
        catch (Exception error)
        {
            y = AddText(y, $"<color={WarningHex}>The reward configuration is unavailable: " + error.GetBaseException().Message + "</color>", 18f);
            return;
        }
        // Previews the reward calculation without granting rewards.
        var budget = catalog.Budget(definition.Tier, effects.LootBonusPercent);
        y = AddText(y, RollSummary(definition.Tier, budget), 18f);
        // The guaranteed tablet is one tier higher, capped at 15: tier 3 shows Tier 4, and tiers
        // 14 and 15 both show Tier 15.
        var tierDescription = $"a new Tier {Math.Min(definition.Tier + 1, 15)} tablet for each rewarded player when the encounter is completed.";
        y = AddText(y + 8f, $"<color=" + PositiveHex + ">Guaranteed:</color> " + tierDescription, 18f);
        // Rarity groups appear in the order Odds returns them, each followed by its items sorted
        // from most to least likely.
        foreach (var odds in catalog.Odds(definition.Tier))
        {
            y = AddText(y + 8f, $"<color={headingHex}>" + Title(odds.Rarity).ToUpperInvariant() + $"</color><size=15><color={MutedHex}>  " + Percent(odds.Probability) + " chance per roll</color></size>", 18f);
            foreach (var (entry, probability) in odds.Items.OrderByDescending(pair => pair.Item2))
                y = AddReward(y, entry, probability, definition.Tier);
        }
        y = AddOfferings(y, definition.Tier);
    }

    private float AddOfferings(float y, int tier)
    {
        var offerings = run.StoredOfferings;
        var configured = Plugin.Instance?.Catalog?.Offerings;
        // Adds nothing when no offerings are stored or no offering configuration is loaded.
        if (offerings.Count == 0 || configured == null) return y;
        y = AddText(y + 8f, $"<color={headingHex}>OFFERINGS</color>", 18f);
        for (var storedIndex = 0; storedIndex < offerings.Count; storedIndex++)
        {
            var item = offerings[storedIndex];
            var encounterDefinition = EncounterEvents.ForOffering(item);
            var settings = encounterDefinition == null ? null : configured.Settings(encounterDefinition.Id);
            var name = Localization.instance.Localize(item.m_shared.m_name);
            // Shows Unavailable when the item maps to no encounter or that encounter has no
            // configured settings.
            var effect = encounterDefinition == null || settings == null
                ? $"<color={WarningHex}>Unavailable</color>"
                : encounterDefinition.RewardText(settings.Parameters, tier);
            y = AddText(y, $"{name}\n<size=15><color={PositiveHex}>{effect}</color></size>", 18f);
        }
        return y;
    }

    private string TabletDetails(Tablet tablet, TabletEffects effects, string effectError)
    {
        if (tablet == null) return $"<color={WarningHex}>This tablet's tier is unavailable.</color>";
        // A null theme is shown as Random, and the Room row appears only when the tablet names a
        // room.
        var text = Row("Theme", tablet.Theme ?? $"Random") + (tablet.Room != null ? Row("Room", tablet.Room) : "");
        text += Row("Attempts", tablet.Attempts.ToString(CultureInfo.InvariantCulture));
        text += $"<color={MutedHex}>Offering slots:</color> {run.OfferingSlots.ToString(CultureInfo.InvariantCulture)}\n";
        text += $"\n<color={headingHex}>MODIFIERS</color>\n";
        // A modifier read error ends the text right after the MODIFIERS heading.
        if (effectError != null) return text + $"<color={WarningHex}>" + effectError + "</color>";
        if (effects == null || effects.RewardContributions.Count == 0) return text + $"<color={MutedHex}>None</color>";
        foreach (var contribution in effects.RewardContributions)
            text += contribution.Label + "\n" + $"<size=15><color={PositiveHex}>+" + Number(contribution.Percent) + "% reward budget</color></size>\n";
        // The total is aligned at 70% of the line width.
        return text + "\nTotal reward bonus" + $"<pos=70%><color={PositiveHex}>+" + Number(effects.LootBonusPercent) + "%</color>";
    }

    private static string Row(string label, string value) =>
        $"<color={MutedHex}>" + label + "</color>" + "<pos=38%>" + value + "\n";

    private string RollSummary(int tier, RewardRollBudget budget)
    {
        var text = $"<color={headingHex}>REWARDS</color>\n" +
            $"<size=22><b>{budget.Rolls}</b></size>\n\n" +
            $"<color={MutedHex}>Tier {tier} base budget</color>" + $"<pos=72%>" + Number(budget.TierDifficulty) + "\n";
        // The tier bonus line appears only when that bonus is positive.
        if (budget.TierBonusPercent > 0)
            text += $"<color={MutedHex}>Tier {tier} bonus</color>" + $"<pos=72%>+{Number(budget.TierBonusPercent)}%\n";
        // A zero or negative modifier bonus is printed as a plain +0%.
        text += $"<color={MutedHex}>Modifier bonus</color>" + $"<pos=72%>" + (budget.ModifierPercent > 0 ? $"<color={PositiveHex}>+" + Number(budget.ModifierPercent) + "%</color>" : "+0%") + "\n" +
            $"<color={MutedHex}>Total budget</color>" + $"<pos=72%>" + Number(budget.Budget) + "\n" +
            $"<color={MutedHex}>Cost per roll</color>" + $"<pos=72%>" + Number(budget.CostPerRoll) + "\n" +
            $"<color={MutedHex}>Reward rolls</color>" + $"<pos=72%>" + budget.Rolls + (budget.Capped ? $" <color={WarningHex}>(maximum {budget.MaxRolls})</color>" : "") +
            $"\n\n<size=15><color={MutedHex}>" + RollDefinition + " Each player who completes the encounter receives their own rolls. Modifiers add rolls; they do not change rarity odds. Items below are possible rewards, not guaranteed ones.</color></size>";
        return text;
    }

    private float AddText(float y, string text, float size)
    {
        // Created 10 high, then resized to its preferred height plus 4; the next element starts 6
        // units lower. Text 40 tall gets height 44 and moves y down by 50.
        var line = Text(content, bodyTemplate, "Text", 0, y, contentWidth, 10, size);
        line.text = text;
        var height = line.GetPreferredValues(text, contentWidth, float.PositiveInfinity).y + 4f;
        Place(line.rectTransform, 0, y, contentWidth, height);
        rows.Add(line.gameObject);
        return y + height + 6f;
    }

    private float AddReward(float y, RewardItem entry, double probability, int tier)
    {
        ItemDrop.ItemData item;
        string label, amount;
        if (entry.RandomLegendarySetRune)
        {
            var rarity = EpicLootIntegration.SetRewardRarity(tier);
            // Tier's set rarity 4 maps to Mythic, 3 to Legendary and anything else to Ancient,
            // which picks a prefab named Runestone followed by that word.
            var rarityName = rarity == 4 ? "Mythic" : rarity == 3 ? "Legendary" : "Ancient";
            var prefab = ObjectDB.instance.GetItemPrefab("Runestone" + rarityName);
            // A missing runestone prefab leaves item null, which hides the icon and skips the
            // tooltip below.
            item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            label = rarityName + " set runestone";
            amount = $"Random set, 1 of {EpicLootIntegration.RewardSets(tier).Count}";
        }
        else
        {
            var prefab = RewardItems.Prefab(entry, tier);
            item = prefab.GetComponent<ItemDrop>().m_itemData;
            label = Localization.instance.Localize(item.m_shared.m_name);
            // Equal bounds show a single count such as ×3; otherwise a range such as ×1–3.
            amount = entry.MinQuantity == entry.MaxQuantity ? $"×{entry.MinQuantity}" : $"×{entry.MinQuantity}–{entry.MaxQuantity}";
            // Rewards that are themselves tablets also show their theme, or random theme when none
            // is set.
            if (Tablet.TierFromPrefab(prefab.name) > 0)
                amount += ", " + (entry.TabletTheme.Length > 0 ? entry.TabletTheme : "random theme");
        }

        var go = UnityEngine.Object.Instantiate(gui.m_recipeElementPrefab, content);
        go.name = "Reward_" + entry.Id;
        Place((RectTransform)go.transform, 0, y, contentWidth, 40f);
        // Hides the cloned recipe row's durability, quality and selection parts if present.
        foreach (var name in new[] { "Durability", "QualityLevel", "selected" })
        {
            var binding = go.transform.Find(name);
            if (binding != null) binding.gameObject.SetActive(false);
        }
        // A fresh event clears cloned click handlers, so reward rows do nothing when clicked.
        go.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();

        var icon = go.transform.Find("icon").GetComponent<Image>();
        Place(icon.rectTransform, 4f, 2f, 36f, 36f);
        icon.preserveAspect = true;
        icon.gameObject.SetActive(item != null);
        if (item != null) icon.sprite = item.GetIcon();

        var nameText = go.transform.Find("name").GetComponent<TMP_Text>();
        // The name leaves 130 units for the icon on the left and the chance column, which starts
        // 82 from the right edge and is 76 wide.
        Place(nameText.rectTransform, 48f, 0f, contentWidth - 130, 40f);
        nameText.enableAutoSizing = false;
        nameText.fontSize = 17;
        nameText.alignment = TextAlignmentOptions.MidlineLeft;
        nameText.textWrappingMode = TextWrappingModes.NoWrap;
        nameText.overflowMode = TextOverflowModes.Ellipsis;
        nameText.text = $"{label} <size=14><color=" + MutedHex + ">" + amount + "</color></size>";

        // Cloning the row's own name text gives the chance the same font as the label.
        var chance = Text(go.transform, nameText, "Chance", contentWidth - 82, 0, 76, 40f, 16);
        chance.alignment = TextAlignmentOptions.MidlineRight;
        chance.text = Percent(probability);

        if (item != null)
        {
            var tooltip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = tooltipPrefab;
            tooltip.Set(item.m_shared.m_name, item.GetTooltip());
        }
        go.SetActive(true);
        rows.Add(go);
        // Rows are 40 high but advance by RowHeight, leaving a 4 unit gap.
        return y + RowHeight;
    }

    /// <summary>
    /// Dashes and underscores become spaces before title-casing: "very_rare" becomes "Very Rare";
    /// an empty id is returned unchanged.
    /// </summary>
    private static string Title(string id) => id.Length == 0
        ? id
        : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(id.Replace('-', ' ').Replace('_', ' '));
    /// <summary>
    /// At most two decimals with trailing zeros dropped: 12.5 prints "12.5", 3 prints "3".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Percent(double value)
    {
        var percent = value * 100;
        // Smaller percentages keep more decimals: 0.125 prints 12.5%, 0.0123 prints 1.23%, 0.00456
        // prints 0.456%.
        var format = percent >= 10 ? "0.#" : percent >= 1 ? "0.##" : "0.###";
        return percent.ToString(format, CultureInfo.InvariantCulture) + "%";
    }

    // Opening another inventory interface detaches this panel, except during our own opening call.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static void OtherInterfaceShown(InventoryGui __instance)
    {
        // Detaching here also brings back the crafting panel for the interface that replaced the
        // altar.
        if (__instance.GetComponent<AltarPanel>() is { opening: false } panel) panel.Detach();
    }

    // Detaches when the inventory closes.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static void InventoryHidden(InventoryGui __instance)
    {
        // Unlike the Show postfix, this detaches regardless of the opening flag.
        if (__instance.GetComponent<AltarPanel>() is { } panel) panel.Detach();
    }

    // Ctrl+click/drag-select/double-click can fall through to vanilla pickup logic.
    // Handled placements return false before that logic can create a dropped item.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static bool RightClickInsert(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        var panel = Active(__instance);
        // Only items in the player grid that the altar accepts are taken; anything else returns
        // true and the game's own handler runs.
        if (panel == null || item == null || grid != __instance.m_playerGrid || !Accepts(item))
            return true;
        panel.Insert(item);
        // Returning false skips the original method once the item has been handed to Insert.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static bool MoveInsert(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        var panel = Active(__instance);
        // Intercepts only move-modifier selections from the player grid while no item is being
        // dragged, and only for accepted items.
        if (panel == null || item == null || mod != InventoryGrid.Modifier.Move ||
            __instance.m_dragGo != null || grid != __instance.m_playerGrid || !Accepts(item))
            return true;
        panel.Insert(item);
        return false;
    }
}
