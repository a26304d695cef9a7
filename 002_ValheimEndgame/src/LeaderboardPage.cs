/*
 * Patches the game's texts dialog so its list gains an "Endgame Leaderboard" entry, and selecting
 * it swaps the dialog's content area for a self-built scrolling panel showing two tables from
 * LeaderboardService. The UpdateTextsList postfix appends a PageInfo entry. Before each ShowText
 * the prefix hides the panel; afterwards the postfix adds this component and builds the panel on
 * first use, then shows it when the entry is a PageInfo. While selected, Update scrolls with the
 * right stick each frame and rebuilds the table text only when the service's Revision changes.
 * Hide, OnDisable and OnDestroy put the dialog's own content area back or remove the panel.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEndgame
{
    // Adds one page to the texts dialog's list and builds a panel that takes the
    // game's own content area's placement, so it sits in the exact same spot.
    internal sealed class LeaderboardPage : MonoBehaviour
    {
        /// <summary>
        /// The dialog's content area; it is hidden while this page is shown and reactivated by
        /// Hide.
        /// </summary>
        private GameObject original;
        private GameObject panel;
        private TextMeshProUGUI table;
        private ScrollRect scroll;
        /// <summary>
        /// Service Revision last rendered; Show resets it so the next Update rebuilds the text.
        /// </summary>
        private int revision = -1;
        /// <summary>
        /// True only between Show and Hide; it gates Update and lets repeated Hide calls do
        /// nothing.
        /// </summary>
        private bool selected;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
        private static void AddPage(TextsDialog __instance)
        {
            // The Lore Books panel re-invokes UpdateTextsList against its own text
            // list, which would add this page to it as well.
            if (__instance.name.IndexOf("Lore", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Being in m_texts makes the entry selectable like a built-in page; Show recognises it
            // by its type.
            __instance.m_texts.Add(new PageInfo());
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.ShowText), typeof(TextsDialog.TextInfo))]
        private static void BeforeShow(TextsDialog __instance)
        {
            // Runs before every ShowText, so picking any other entry restores the original area;
            // if the leaderboard itself is picked, the postfix re-shows the panel right after.
            LeaderboardPage page = __instance.GetComponent<LeaderboardPage>();
            if (page != null) page.Hide();
        }

        [HarmonyPostfix]
        [HarmonyAfter("randyknapp.mods.epicloot")] // it patches the same method; this panel must win
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.ShowText), typeof(TextsDialog.TextInfo))]
        private static void Show(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            if (!(text is PageInfo)) return;
            // The component and panel are created on first selection and reused afterwards.
            LeaderboardPage page = __instance.GetComponent<LeaderboardPage>()
                ?? __instance.gameObject.AddComponent<LeaderboardPage>();
            if (page.panel == null) page.Create(__instance);
            page.selected = true;
            page.original.SetActive(false);
            page.panel.SetActive(true);
            page.revision = -1; // show the latest immediately, even mid-flight
            // Asks for fresh data; the direct Update call fills the panel this frame with what is
            // current, and a later Revision change triggers another rebuild.
            LeaderboardService.Instance?.RequestLeaderboard();
            page.Update();
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of preserving its
            // world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Stretches the rect to its parent's edges with no inset.
        /// </summary>
        private static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void Create(TextsDialog dialog)
        {
            // The content area is where the key/info pages render.
            Transform area = dialog.transform.Find("Texts_frame/TextArea")
                ?? dialog.transform.Find("TextArea")
                ?? dialog.m_textArea.GetComponentInParent<ScrollRect>().transform;
            original = area.gameObject;
            RectTransform areaRect = (RectTransform)area;

            // The panel is a sibling of the content area and copies its anchors, pivot, size and
            // position, so both occupy the same rectangle.
            RectTransform root = Rect("EndgameLeaderboard", area.parent);
            root.anchorMin = areaRect.anchorMin;
            root.anchorMax = areaRect.anchorMax;
            root.pivot = areaRect.pivot;
            root.sizeDelta = areaRect.sizeDelta;
            root.anchoredPosition = areaRect.anchoredPosition;
            panel = root.gameObject;

            // Own scroll area with a clipping viewport for the wide table.
            scroll = panel.AddComponent<ScrollRect>();
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            // The 18-unit insets leave room for the 14-unit scrollbars built by Bar.
            RectTransform viewport = Rect("Viewport", root);
            Fill(viewport);
            viewport.offsetMin = new Vector2(0f, 18f);   // bottom edge: horizontal bar
            viewport.offsetMax = new Vector2(-18f, 0f);  // right edge: vertical bar
            viewport.gameObject.AddComponent<RectMask2D>();
            // An Image gives the viewport a raycast target, so drags and wheel input over empty
            // space reach the ScrollRect; alpha 0.01 keeps it practically invisible.
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            scroll.viewport = viewport;
            RectTransform content = Rect("Table", viewport);
            // Anchoring and pivoting at the top-left makes the table grow right and down from the
            // viewport's corner, matching the size set in Update.
            content.pivot = content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
            scroll.content = content;
            table = content.gameObject.AddComponent<TextMeshProUGUI>();
            table.font = dialog.m_textArea.font;
            table.fontSize = 20f;
            table.color = dialog.m_textArea.color;
            // Wrapping would break long cells over several lines and misalign the rows.
            table.textWrappingMode = TextWrappingModes.NoWrap;
            table.richText = true;
            table.raycastTarget = false;
            // The dialog text defaults to center alignment; every column must start at
            // a uniform left edge.
            table.alignment = TextAlignmentOptions.TopLeft;

            scroll.horizontalScrollbar = Bar(root, false);
            scroll.verticalScrollbar = Bar(root, true);
            // 1 is the top for a vertical ScrollRect, so the table opens scrolled to its first
            // row.
            scroll.verticalNormalizedPosition = 1f;
        }

        private static Scrollbar Bar(RectTransform root, bool vertical)
        {
            RectTransform rect = Rect(vertical ? "Vertical" : "Horizontal", root);
            rect.anchorMin = vertical ? new Vector2(1f, 0f) : Vector2.zero;
            rect.anchorMax = vertical ? Vector2.one : new Vector2(1f, 0f);
            rect.pivot = vertical ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0f);
            // The bar loses 18 units of length and its centre shifts 9 units, so one end sits 18
            // units in: the vertical bar's bottom clears the 14-tall horizontal bar, and the
            // horizontal bar stops before the vertical one.
            rect.sizeDelta = vertical ? new Vector2(14f, -18f) : new Vector2(-18f, 14f);
            rect.anchoredPosition = vertical ? new Vector2(0f, 9f) : new Vector2(-9f, 0f);
            rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            RectTransform handle = Rect("Handle", rect);
            Fill(handle);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.7f, 0.6f, 0.4f, 0.8f);
            Scrollbar bar = rect.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = handleImage;
            bar.direction = vertical ? Scrollbar.Direction.BottomToTop : Scrollbar.Direction.LeftToRight;
            return bar;
        }

        private void Update()
        {
            if (!selected || LeaderboardService.Instance == null) return;
            LeaderboardService service = LeaderboardService.Instance;
            // Past the 0.1 dead zone, a fully deflected stick moves one whole scroll length per
            // second; unscaled time keeps this working when the time scale is 0. Y is subtracted,
            // so the vertical axis runs opposite to the horizontal one.
            if (ZInput.IsExclusiveGamepadActive())
            {
                float x = ZInput.GetJoyRightStickX();
                float y = ZInput.GetJoyRightStickY();
                if (Mathf.Abs(x) > 0.1f)
                    scroll.horizontalNormalizedPosition =
                        Mathf.Clamp01(scroll.horizontalNormalizedPosition + x * Time.unscaledDeltaTime);
                if (Mathf.Abs(y) > 0.1f)
                    scroll.verticalNormalizedPosition =
                        Mathf.Clamp01(scroll.verticalNormalizedPosition - y * Time.unscaledDeltaTime);
            }
            // Everything below runs only when the service's data has changed since the last
            // render.
            if (revision == service.Revision) return;
            revision = service.Revision;

            StringBuilder text = new StringBuilder();
            text.AppendLine("Successful encounters • counts start when tracking is installed");
            if (service.Status.Length > 0) text.AppendLine(service.Status);
            text.Append("\n<color=#FFD580>Player<pos=260>Total");
            // Tier columns are 85 apart from 350: T1 at 350 and T15 at 350 + 14 × 85 = 1540,
            // within the 1650 width set below.
            for (int tier = 1; tier <= 15; tier++) text.Append($"<pos={350 + (tier - 1) * 85}>T{tier}");
            text.AppendLine("</color>");
            // Highest total first; equal totals sort by name ignoring case, then by Id, so the row
            // order stays stable.
            foreach (LeaderboardPlayer player in service.Players.OrderByDescending(p => p.Total)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id))
            {
                text.Append(CleanName(player.Name)).Append($"<pos=260>{player.Total}");
                // Completions index 0 holds tier 1, so it must have at least 15 entries.
                for (int tier = 0; tier < 15; tier++) text.Append($"<pos={350 + tier * 85}>{player.Completions[tier]}");
                text.AppendLine();
            }
            // The empty message appears only when no status line already explains the empty table.
            if (service.Players.Count == 0 && service.Status.Length == 0) text.AppendLine("No players recorded yet.");
            AppendUberKills(text, service);
            table.text = text.ToString();
            // Contents need to be at least viewport-tall or ScrollRect ignores the wheel.
            table.rectTransform.sizeDelta = new Vector2(1650f, Mathf.Max(200f, table.preferredHeight + 20f));
        }

        // Uber boss kills as a second table, one column per boss.
        private static void AppendUberKills(StringBuilder text, LeaderboardService service)
        {
            // A blank line separates this table from the tier table.
            text.AppendLine();
            text.Append("<color=#FFD580>Uber boss kills<pos=260>Total");
            for (int index = 0; index < UberBossCatalog.All.Count; index++)
                text.Append($"<pos={350 + index * 110}>{UberBossCatalog.All[index].DisplayName.Substring("Uber ".Length)}");
            text.AppendLine("</color>");
            // Only players with at least one kill are listed, most kills first, then by name;
            // unlike the first table there is no Id tie-break.
            List<LeaderboardPlayer> players = service.Players
                .Where(player => player.UberKills.Values.Sum() > 0)
                .OrderByDescending(player => player.UberKills.Values.Sum())
                .ThenBy(player => player.Name, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (LeaderboardPlayer player in players)
            {
                text.Append(CleanName(player.Name)).Append($"<pos=260>{player.UberKills.Values.Sum()}");
                for (int index = 0; index < UberBossCatalog.All.Count; index++)
                {
                    // A boss missing from the player's dictionary leaves count at its default of
                    // 0.
                    player.UberKills.TryGetValue(UberBossCatalog.All[index].Prefab, out long count);
                    text.Append($"<pos={350 + index * 110}>{count}");
                }
                text.AppendLine();
            }
            if (players.Count == 0) text.AppendLine("No Uber boss kills recorded yet.");
        }

        // Strips markup characters and line breaks so each player stays on one line.
        private static string CleanName(string name)
        {
            string clean = name.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
            // Longer names are cut to 19 characters plus an ellipsis, so a 25-character name shows
            // as 20 characters.
            return clean.Length <= 20 ? clean : clean.Substring(0, 19) + "…";
        }

        private void Hide()
        {
            if (!selected) return;
            selected = false;
            if (panel != null) panel.SetActive(false);
            if (original != null) original.SetActive(true);
        }

        /// <summary>
        /// When the dialog is disabled, this restores its normal content so it reopens in its usual
        /// state, and clears selected so Update stops.
        /// </summary>
        private void OnDisable() { Hide(); }
        /// <summary>
        /// The panel is not on this component's GameObject, so it is destroyed explicitly.
        /// </summary>
        private void OnDestroy() { if (panel != null) Destroy(panel); }

        private sealed class PageInfo : TextsDialog.TextInfo
        {
            /// <summary>
            /// The body text is empty because the panel draws all of this page's content.
            /// </summary>
            internal PageInfo() : base("Endgame Leaderboard", "") { }
        }
    }
}
