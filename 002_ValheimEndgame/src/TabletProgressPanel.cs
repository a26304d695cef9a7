/*
 * Adds a two-page progress panel beside the trader window whenever the open trader carries a
 * DungeonMasterStock component. The panel is built once per StoreGui on first show by cloning the
 * store's own list rows, texts, images, buttons and scrollbar, and the inventory's craft tab, so
 * it matches the native look. Create lays out the quest page and then calls CreateTabs, which
 * moves that content into a "Quests" page and builds a "Rewards" page beside it. Refresh redraws
 * whichever page is active from QuestService data. It runs on store show, on list refill, on tab
 * or tier clicks and on QuestService.Changed while the panel is visible.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimEndgame
{
    /// <summary>
    /// Lives as a component on the StoreGui object, so each store keeps one panel. Its fields are
    /// null until Create runs on the first qualifying Show.
    /// </summary>
    internal sealed class TabletProgressPanel : MonoBehaviour
    {
        private GameObject panel;
        private TMP_Text summary;
        private TMP_Text questTitle;
        private TMP_Text questState;
        private TMP_Text objective;
        private Button claimButton;
        private TMP_Text claimLabel;
        private RectTransform rewardContent;
        private ScrollRect rewardScroll;
        private ScrollRect objectiveScroll;
        private TMP_Text bodyTemplate;
        private Image iconTemplate;
        private Color headingColor;
        private GameObject questPage;
        private GameObject rewardsPage;
        private Button questsTab;
        private Button rewardsTab;
        private Color selectedTabColor;
        private TMP_Text encounterSummary;
        private RectTransform encounterContent;
        private Button encounterButtonTemplate;
        /// <summary>
        /// When true, Refresh shows the encounter rewards page; when false, it shows the tier quest
        /// page. The tab buttons set it.
        /// </summary>
        private bool showEncounterRewards;
        /// <summary>
        /// Icon and text objects from the last ShowRewards call, destroyed on the next call so rows
        /// do not pile up.
        /// </summary>
        private readonly List<GameObject> rewardRows = new List<GameObject>();
        /// <summary>
        /// One row per tier, indexed tier - 1. Its length, 15, sets the tier count used by Create
        /// and Refresh.
        /// </summary>
        private readonly GameObject[] rows = new GameObject[15];
        /// <summary>
        /// Tier number, counted from 1, whose quest details are shown. Row clicks change it, and
        /// the claim button reads it when clicked.
        /// </summary>
        private int selected = 1;
        private readonly List<GameObject> encounterRows = new List<GameObject>();
        [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
        private static void Show(StoreGui __instance)
        {
            // Reuses the panel component already on this store if there is one, so repeated Show
            // calls do not stack panels.
            var view = __instance.GetComponent<TabletProgressPanel>() ?? __instance.gameObject.AddComponent<TabletProgressPanel>();
            bool dm = __instance.m_trader != null && __instance.m_trader.GetComponent<DungeonMasterStock>() != null;
            // Builds the panel only the first time a qualifying trader opens. For other traders
            // the panel is just hidden, or never made.
            if (dm && view.panel == null) view.Create(__instance);
            if (view.panel != null) view.panel.SetActive(dm);
            if (dm)
            {
                view.PositionBesideStore(__instance);
                // Asks for fresh quest data. The Refresh call that follows draws whatever data is
                // already cached.
                QuestService.Instance?.Request();
                view.Refresh();
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
        private static void RefreshList(StoreGui __instance)
        {
            var view = __instance.GetComponent<TabletProgressPanel>();
            // FillList runs whenever the store rebuilds its item list, so the panel redraws with
            // it, but only while it is on screen.
            if (view != null && view.panel != null && view.panel.activeInHierarchy) view.Refresh();
        }

        /// <summary>
        /// Pins the rect's anchors and pivot to the parent's top-left corner. x runs right and y
        /// runs down from that corner, which is why y is negated. For example, x 24 and y 64 put
        /// the top-left corner 24 units right of and 64 below the parent's corner.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Clones a styled text under the panel and resets it to a fixed size, top-left aligned,
        /// wrapping block. It is made non-raycast so it never blocks clicks on controls beneath it.
        /// The clone is activated in case the template was inactive.
        /// </summary>
        private TMP_Text Label(TMP_Text source, string name, float x, float y, float width, float height, float size)
        {
            var text = UnityEngine.Object.Instantiate(source, panel.transform);
            text.name = name;
            Place(text.rectTransform, x, y, width, height);
            text.fontSize = size;
            text.enableAutoSizing = false;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            text.gameObject.SetActive(true);
            return text;
        }

        /// <summary>
        /// Puts the panel to the right of the store window. It starts from the root's width plus
        /// 32. It then pushes further right if any corner of the sell button lies beyond that,
        /// keeping a 16-unit gap. For example, with a root 600 wide the panel starts at 632, but if
        /// a sell-button corner sits 650 from the left edge it moves to 666. A y of -22 and a
        /// height of root height plus 44 make it overhang the store by 22 units at the top and at
        /// the bottom.
        /// </summary>
        private void PositionBesideStore(StoreGui store)
        {
            RectTransform parent = (RectTransform)store.m_rootPanel.transform;
            Vector3[] corners = new Vector3[4];
            ((RectTransform)store.m_sellButton.transform).GetWorldCorners(corners);
            float left = parent.rect.width + 32f;
            foreach (Vector3 corner in corners)
                left = Mathf.Max(left, parent.InverseTransformPoint(corner).x - parent.rect.xMin + 16f);
            Place((RectTransform)panel.transform, left, -22f, 640f, parent.rect.height + 44f);
        }

        /// <summary>
        /// Creates a plain Image under the panel that looks like the source. It does not take
        /// raycasts, so controls placed over it stay clickable.
        /// </summary>
        private Image Surface(Image source, string name, float x, float y, float width, float height)
        {
            var img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(panel.transform, false);
            Place((RectTransform)img.transform, x, y, width, height);
            CopyAppearance(source, img);
            img.raycastTarget = false;
            return img;
        }

        private static void CopyAppearance(Image source, Image target)
        {
            target.sprite = source.sprite;
            target.type = source.type;
            target.color = source.color;
            target.material = source.material;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// Finds the store's title text, matching either the raw "$store_topic" token or its
        /// localized form, ignoring case and surrounding spaces. Inactive children are searched as
        /// well. It throws if none matches, and that stops Create.
        /// </summary>
        private static TMP_Text NativeHeading(StoreGui store)
        {
            string heading = Localization.instance.Localize("$store_topic");
            foreach (TMP_Text text in store.m_rootPanel.GetComponentsInChildren<TMP_Text>(true))
                if (text.text == "$store_topic" || string.Equals(text.text.Trim(), heading, StringComparison.OrdinalIgnoreCase))
                    return text;
            throw new InvalidOperationException("Native trader heading was not found.");
        }

        /// <summary>
        /// Picks the largest visible Image (alpha above 0.01) under the store list's ScrollRect.
        /// Images of zero size are skipped, and on equal areas the first one found wins. This
        /// becomes the template for the recessed backgrounds.
        /// </summary>
        private static Image NativeListBackground(StoreGui store)
        {
            ScrollRect scrollArea = store.m_listRoot.GetComponentInParent<ScrollRect>();
            Image background = null;
            float largestArea = 0f;
            foreach (Image image in scrollArea.GetComponentsInChildren<Image>(true))
            {
                float area = image.rectTransform.rect.width * image.rectTransform.rect.height;
                if (image.color.a <= 0.01f || area <= largestArea) continue;
                largestArea = area;
                background = image;
            }

            return background ?? throw new InvalidOperationException("Native trader list background was not found.");
        }

        /// <summary>
        /// Creates a vertical-only scroll viewport. The RectMask2D clips content to the area, and
        /// the clear Image gives the area a surface that receives scroll and drag input. The
        /// defaults, x 256 and width 336, match the quest page's right column.
        /// </summary>
        private ScrollRect ScrollArea(StoreGui store, string name, float y, float height, float x = 256f, float width = 336f)
        {
            var area = new GameObject(name, typeof(RectTransform), typeof(RectMask2D), typeof(Image), typeof(ScrollRect));
            area.transform.SetParent(panel.transform, false);
            Place((RectTransform)area.transform, x, y, width, height);
            area.GetComponent<Image>().color = Color.clear;
            var scroll = area.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)area.transform;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
            Scrollbar template = store.m_listRoot.GetComponentInParent<ScrollRect>().verticalScrollbar;
            if (template != null)
            {
                // The scrollbar is parented to the panel rather than to the viewport, so the mask
                // does not clip it. It sits 8 units to the right of the area.
                Scrollbar bar = UnityEngine.Object.Instantiate(template, panel.transform);
                bar.name = name + "Scrollbar";
                Place((RectTransform)bar.transform, x + width + 8f, y, 12f, height);
                // Swaps in a fresh event so listeners copied from the store's scrollbar do not
                // carry over to the clone.
                bar.onValueChanged = new Scrollbar.ScrollEvent();
                // BottomToTop matches ScrollRect's vertical position, where 1 means the top.
                // AutoHide hides the bar when the content fits.
                bar.direction = Scrollbar.Direction.BottomToTop;
                bar.gameObject.SetActive(true);
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }

            return scroll;
        }
        private void Create(StoreGui store)
        {
            RectTransform root = (RectTransform)store.m_rootPanel.transform;
            panel = new GameObject("TabletProgress", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(root, false);
            Image background = panel.GetComponent<Image>();
            Image native = null;
            float largest = 0f;
            // Copies the look of the largest sprite-bearing image in the store window, usually its
            // frame, onto the panel background. The panel's own background is skipped because it
            // is already a child of root.
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image == background || image.sprite == null) continue;
                float area = image.rectTransform.rect.width * image.rectTransform.rect.height;
                if (area <= largest) continue;
                largest = area;
                native = image;
            }

            if (native != null) CopyAppearance(native, background);
            TMP_Text body = store.m_listElement.transform.Find("name").GetComponent<TMP_Text>();
            bodyTemplate = body;
            iconTemplate = store.m_listElement.transform.Find("icon").GetComponent<Image>();
            TMP_Text nativeHeading = NativeHeading(store);
            headingColor = nativeHeading.color;
            summary = Label(body, "Summary", 24f, 64f, 592f, 28f, 18f);
            summary.alignment = TextAlignmentOptions.Center;

            Image listBackground = NativeListBackground(store);
            Surface(listBackground, "TierListRecess", 20f, 108f, 200f, 466f);
            Surface(listBackground, "QuestRecess", 236f, 108f, 384f, 414f);
            // Row y runs from 116 in 30-unit steps, so tier 15 starts at 116 + 14 × 30 = 536 and
            // ends at 566. That is inside the tier recess, which ends at 108 + 466 = 574.
            for (int visibleTier = 1; visibleTier <= rows.Length; visibleTier++)
            {
                // A copy is taken because the for-loop variable is shared by every lambda. Without
                // it, each row click would read the value after the loop, 16.
                int capturedTier = visibleTier;
                GameObject element = UnityEngine.Object.Instantiate(store.m_listElement, panel.transform);
                element.name = "Tier" + visibleTier;
                Place((RectTransform)element.transform, 28f, 116 + (visibleTier - 1) * 30, 184f, 30f);
                // The row image is made clear but kept as a raycast target, so the whole row is
                // clickable.
                Image row = element.GetComponent<Image>() ?? element.AddComponent<Image>();
                row.color = Color.clear;
                row.raycastTarget = true;
                element.transform.Find("icon").gameObject.SetActive(false);
                // Hides the cloned item row's other images but keeps the "selected" highlight,
                // which Refresh turns on for the chosen tier.
                foreach (Image image in element.GetComponentsInChildren<Image>(true))
                    if (image.gameObject != element && image.name != "selected") image.gameObject.SetActive(false);
                Utils.FindChild(element.transform, "price").gameObject.SetActive(false);
                TMP_Text label = element.transform.Find("name").GetComponent<TMP_Text>();
                Place(label.rectTransform, 8f, 1f, 170f, 28f);
                label.fontSize = 17f;
                label.enableAutoSizing = false;
                label.alignment = TextAlignmentOptions.Left;
                Button button = element.GetComponent<Button>();
                // Replaces the cloned click event so the row does not run the store's buy-row
                // handlers.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => { selected = capturedTier; Refresh(); });
                var hover = element.GetComponent<UITooltip>();
                if (hover != null) hover.enabled = false;
                rows[visibleTier - 1] = element;
                element.SetActive(true);
            }

            questTitle = Label(nativeHeading, "QuestTitle", 256f, 126f, 340f, 40f, 30f);
            questState = Label(body, "QuestState", 256f, 171f, 340f, 28f, 18f);
            TMP_Text objectiveHeading = Label(body, "ObjectiveHeading", 256f, 216f, 340f, 26f, 18f); objectiveHeading.text = "OBJECTIVE"; objectiveHeading.color = headingColor;
            // The objective label is moved into the scroll area with its local position kept, so
            // its 0,0 placement is relative to the viewport. Refresh later resizes it to fit its
            // text.
            objectiveScroll = ScrollArea(store, "ObjectiveViewport", 252f, 120f); objective = Label(body, "Objective", 0f, 0f, 336f, 120f, 19f); objective.transform.SetParent(objectiveScroll.transform, false); objectiveScroll.content = objective.rectTransform;
            TMP_Text rewardHeading = Label(body, "RewardHeading", 256f, 380f, 340f, 26f, 18f); rewardHeading.text = "FIRST COMPLETION REWARD"; rewardHeading.color = headingColor;
            rewardScroll = ScrollArea(store, "Rewards", 412f, 100f);
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(rewardScroll.transform, false);
            rewardContent = (RectTransform)content.transform;
            rewardScroll.content = rewardContent;
            // The claim button sits at y 540, below the quest recess, which ends at 522. Its
            // handler reads selected at click time, so it always claims the tier currently shown.
            claimButton = NativeButton.Copy(store.m_buyButton, panel.transform);
            claimButton.name = "ClaimReward"; Place((RectTransform)claimButton.transform, 256f, 540f, 336f, 64f);
            claimButton.onClick = new Button.ButtonClickedEvent(); claimButton.onClick.AddListener(() => QuestService.Instance?.Claim(selected));
            var claimHover = claimButton.GetComponent<UITooltip>();
            if (claimHover != null) claimHover.enabled = false;
            claimLabel = claimButton.GetComponentInChildren<TMP_Text>(true); claimButton.gameObject.SetActive(true);
            // Must be the last step, because CreateTabs moves every panel child created so far
            // onto the quest page.
            CreateTabs(store);
        }

        /// <summary>
        /// A child that stretches over the whole panel with zero offsets, so content placed inside
        /// it keeps the same coordinates it had on the panel.
        /// </summary>
        private GameObject Page(string name)
        {
            var page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(panel.transform, false);
            var rect = (RectTransform)page.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            return page;
        }

        /// <summary>
        /// Clones the inventory's craft tab button. The two tabs are 292 wide at x 20 and 328, so
        /// together they span 20 to 620 across the 640-wide panel.
        /// </summary>
        private Button Tab(string name, float x, bool rewards)
        {
            Button button = UnityEngine.Object.Instantiate(InventoryGui.instance.m_tabCraft, panel.transform);
            button.name = name + "Tab";
            Place((RectTransform)button.transform, x, 14f, 292f, 42f);

            Transform selectedNative = button.transform.Find("Selected");
            TMP_Text buttonLabel = TabLabel(button);
            buttonLabel.text = name;
            // The native "Selected" highlight carries its own text. It gets the same caption and
            // font settings so both states show the same label.
            if (selectedNative != null)
            {
                foreach (TMP_Text text in selectedNative.GetComponentsInChildren<TMP_Text>(true))
                {
                    text.text = name;
                    text.font = buttonLabel.font;
                    text.fontSharedMaterial = buttonLabel.fontSharedMaterial;
                    text.fontStyle = buttonLabel.fontStyle;
                    text.enableAutoSizing = buttonLabel.enableAutoSizing;
                    text.fontSizeMin = buttonLabel.fontSizeMin;
                    text.fontSizeMax = buttonLabel.fontSizeMax;
                    text.fontSize = buttonLabel.fontSize;
                }
            }

            var disabledText = button.GetComponent<ButtonTextColor>();
            // The selected tab is set non-interactable, so it takes the native disabled color. The
            // component is then disabled at once and destroyed, because Destroy only takes effect
            // at the end of the frame, and SelectTab colors the label from then on. Each call
            // overwrites selectedTabColor, so the tab built last decides it.
            selectedTabColor = disabledText != null ? disabledText.m_disabledColor : headingColor;
            if (disabledText != null)
            {
                disabledText.enabled = false;
                UnityEngine.Object.Destroy(disabledText);
            }
            var gamepad = button.GetComponent<UIGamePad>();
            if (gamepad != null)
            {
                gamepad.enabled = false;
                if (gamepad.m_hint != null) gamepad.m_hint.SetActive(false);
                UnityEngine.Object.Destroy(gamepad);
            }
            button.onClick = new Button.ButtonClickedEvent();
            // Opening the rewards tab redraws from cached data first, then asks the service for a
            // new list.
            button.onClick.AddListener(() =>
            {
                showEncounterRewards = rewards;
                Refresh();
                if (rewards) QuestService.Instance?.Request();
            });
            var tip = button.GetComponent<UITooltip>();
            if (tip != null) tip.enabled = false;
            button.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// Returns the first text that is not inside the "Selected" highlight. With no highlight,
        /// it returns the first text found. First throws if the button has no text.
        /// </summary>
        private static TMP_Text TabLabel(Button button)
        {
            Transform highlight = button.transform.Find("Selected");
            return button.GetComponentsInChildren<TMP_Text>(true)
                .First(text => highlight == null || !text.transform.IsChildOf(highlight));
        }

        /// <summary>
        /// The active tab is made non-interactable so clicking it again does nothing, and its
        /// highlight is shown.
        /// </summary>
        private void SelectTab(Button button, bool selected)
        {
            button.interactable = !selected;
            TabLabel(button).color = selected ? selectedTabColor : Color.white;
            Transform highlight = button.transform.Find("Selected");
            if (highlight != null) highlight.gameObject.SetActive(selected);
        }
        private void CreateTabs(StoreGui store)
        {
            // The first snapshot holds everything Create built. It is taken before the Quests page
            // exists, so the page is not moved into itself.
            var existing = panel.transform.Cast<Transform>().ToArray();
            questPage = Page("Quests");
            foreach (Transform child in existing) child.SetParent(questPage.transform, false);
            // The second snapshot holds only the Quests page. Anything that appears after it,
            // namely the summary label, the scroll area and its scrollbar, is then moved onto the
            // Rewards page.
            existing = panel.transform.Cast<Transform>().ToArray();
            rewardsPage = Page("Rewards");
            encounterSummary = Label(bodyTemplate, "EncounterSummary", 24f, 70f, 592f, 40f, 18f);
            var scroll = ScrollArea(store, "EncounterRewards", 120f, 454f, 24f, 568f);
            encounterContent = new GameObject("Content", typeof(RectTransform)).transform as RectTransform;
            encounterContent.SetParent(scroll.transform, false); scroll.content = encounterContent;
            foreach (Transform child in panel.transform.Cast<Transform>().ToArray())
                if ((child) != rewardsPage.transform && !existing.Contains(child)) child.SetParent(rewardsPage.transform, false);
            encounterButtonTemplate = store.m_buyButton;
            // The tabs are created after both moves, so they stay direct children of the panel and
            // show on both pages.
            questsTab = Tab("Quests", 20f, false); rewardsTab = Tab("Rewards", 328f, true);
        }

        private void RefreshEncounters()
        {
            // Destroy is deferred to the end of the frame. The list is cleared right away so new
            // rows are tracked on their own.
            foreach (GameObject row in encounterRows) Destroy(row);
            encounterRows.Clear();
            var rewards = QuestService.Instance?.EncounterRewards.ToList() ?? new List<EncounterReward>();
            encounterSummary.text = rewards.Count == 0 ? "No encounter rewards to collect." : $"{rewards.Count} encounter reward(s) ready to collect.";
            int y = 0;
            foreach (EncounterReward reward in rewards)
            {
                Button button = NativeButton.Copy(encounterButtonTemplate, encounterContent);
                button.name = "EncounterReward_" + reward.Run;
                // Buttons are 64 tall on a 76-unit pitch, leaving a 12-unit gap. y counts rows and
                // starts at 0.
                Place((RectTransform)button.transform, 0f, y++ * 76, 568f, 64f);
                button.GetComponentInChildren<TMP_Text>(true).text = $"Tier {reward.Tier} — {new DateTime(reward.CompletedAt):yyyy-MM-dd HH:mm} UTC — Collect";
                button.onClick = new Button.ButtonClickedEvent();
                string run = reward.Run;
                button.onClick.AddListener(() => QuestService.Instance?.ClaimEncounter(run));
                // This is enabled only when a service exists and no request is pending. With no
                // service the comparison is null == false, which is false, so the button is
                // disabled.
                button.interactable = QuestService.Instance?.Pending == false;
                UITooltip hover = button.GetComponent<UITooltip>();
                if (hover != null) hover.enabled = false;
                button.gameObject.SetActive(true);
                encounterRows.Add(button.gameObject);
            }

            // The content is at least the 454-unit viewport height. For example, 5 rewards need
            // 380 and get 454, while 7 rewards need 532 and so scroll.
            Place(encounterContent, 0f, 0f, 568f, Mathf.Max(454, y * 76));
        }

        private void OnEnable()
        {
            // The handler is removed again in OnDisable, so a disabled or destroyed panel does not
            // stay subscribed to the static event.
            QuestService.Changed += RefreshIfVisible;
        }

        private void OnDisable()
        {
            QuestService.Changed -= RefreshIfVisible;
        }

        private void RefreshIfVisible()
        {
            // activeInHierarchy is false both when the panel is hidden and when the store window
            // around it is closed.
            if (panel != null && panel.activeInHierarchy) Refresh();
        }
        private void ShowRewards(IEnumerable<QuestReward> rewards)
        {
            foreach (GameObject row in rewardRows) Destroy(row);
            rewardRows.Clear();
            int rewardIndex = 0;
            foreach (QuestReward reward in rewards)
            {
                ItemDrop.ItemData item;
                // Rewards whose item cannot be resolved are skipped without taking up a slot,
                // because rewardIndex is not advanced.
                try { item = reward.Item(); } catch { continue; }
                Image icon = Surface(iconTemplate, "RewardIcon", 0f, rewardIndex * 50, 44f, 44f);
                icon.transform.SetParent(rewardContent, false);
                icon.sprite = item.GetIcon(); icon.color = Color.white; icon.preserveAspect = true;
                rewardRows.Add(icon.gameObject);
                TMP_Text text = Label(bodyTemplate, "RewardItem", 56f, rewardIndex * 50 + 6, 276f, 44f, 19f);
                text.transform.SetParent(rewardContent, false);
                // A quality line is added only when quality is above 1.
                text.text = $"{reward.Quantity} × {Localization.instance.Localize(item.m_shared.m_name)}" + (reward.Quality > 1 ? $"\n<size=14>Quality {reward.Quality}</size>" : "");
                rewardRows.Add(text.gameObject);
                rewardIndex++;
            }

            // The minimum height equals the 100-unit viewport. For example, 3 rewards need 150 and
            // scroll, while 1 or 2 rewards fill 100. The view then jumps back to the top for the
            // newly selected tier.
            Place(rewardContent, 0f, 0f, 336f, Mathf.Max(100, rewardIndex * 50));
            rewardScroll.verticalNormalizedPosition = 1f;
        }
        private void Refresh()
        {
            if (Player.m_localPlayer == null) return;
            questPage.SetActive(!showEncounterRewards); rewardsPage.SetActive(showEncounterRewards);
            SelectTab(questsTab, !showEncounterRewards); SelectTab(rewardsTab, showEncounterRewards);
            if (showEncounterRewards) { RefreshEncounters(); return; }
            QuestService service = QuestService.Instance;
            // With no service or no progress yet, an empty QuestPlayer is used, so every tier
            // draws as not completed.
            QuestPlayer player = service?.Progress ?? new QuestPlayer();
            int progress = player.ProgressTier();
            summary.text = $"Progress tier: <color=#FFD580>{progress} / 15</color>";
            for (int tier = 1; tier <= rows.Length; tier++)
            {
                GameObject row = rows[tier - 1];
                TMP_Text label = row.transform.Find("name").GetComponent<TMP_Text>();
                bool completed = player.Completed.Contains(tier);
                bool locked = !completed;
                // The first matching case wins: a delivered claim, then completed, then the tier
                // right after the progress tier, then the rest. For example, with progress 3, an
                // uncompleted tier 4 reads "Next" and uncompleted tiers 5 to 15 read "Incomplete".
                string relation = player.Claims.Any(c => c.Tier == tier && c.Delivered) ? "Claimed" : completed ? "Done" : tier == progress + 1 ? "Next" : "Incomplete";
                label.text = $"Tier {tier}<pos=83><size=14>{relation}</size>";
                label.fontStyle = completed ? FontStyles.Bold : locked ? FontStyles.Italic : FontStyles.Normal;
                // The selected row is always white. After that, completed rows are green, the next
                // tier takes the heading color, and other rows are grey.
                label.color = tier == selected ? Color.white : completed ? new Color(.6f, .84f, .50f) : tier == progress + 1 ? headingColor : locked ? new Color(.57f, .57f, .57f) : new Color(.72f, .72f, .72f);
                row.transform.Find("selected").gameObject.SetActive(tier == selected);
            }

            questTitle.text = $"Tier {selected}: First victory";
            bool done = player.Completed.Contains(selected);
            QuestClaim claim = player.Claims.FirstOrDefault(c => c.Tier == selected);
            TierQuest configured = service?.Catalog.Find(selected);
            bool delivered = claim?.Delivered ?? false;
            questState.text = delivered ? "Reward claimed" : done ? "Completed" : "Incomplete";
            questState.fontStyle = done ? FontStyles.Bold : FontStyles.Italic;
            questState.color = done ? new Color(.6f, .84f, .5f) : new Color(.72f, .72f, .72f);
            objective.text = configured?.Objective ?? "This tier has no configured quest.";
            // The label's height is its preferred text height at width 336 plus 4, but never less
            // than the 120-unit viewport. Only text that overflows scrolls.
            Place(objective.rectTransform, 0f, 0f, 336f, Mathf.Max(120f, objective.GetPreferredValues(objective.text, 336f, Mathf.Infinity).y + 4f));
            objectiveScroll.verticalNormalizedPosition = 1f;
            // A claim's own reward list takes priority. Without one, the catalog rewards are shown
            // only when the configured quest exists and has an empty Error. If configured is null,
            // null == 0 is false, so an empty list is shown.
            ShowRewards(claim?.Rewards ?? (configured?.Error.Length == 0 ? configured.Rewards : new List<QuestReward>()));
            bool rewardAvailable = claim != null || configured != null && configured.Error.Length == 0;
            // Claiming needs all of these: a completed tier, no delivered claim, a reward source,
            // and a service with no pending request.
            claimButton.interactable = done && !delivered && rewardAvailable && service?.Pending == false;
            claimLabel.text = delivered ? "Reward claimed" : service?.Pending == true ? "Please wait…" : "Claim reward";
            // This runs after questState was set above, so it overrides "Completed" or
            // "Incomplete" whenever no reward source exists.
            if (!rewardAvailable) questState.text = "Reward unavailable";
        }
    }
}
