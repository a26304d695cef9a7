/*
 * Builds and drives an in-game bounty window from clones of the inventory GUI's own sprites,
 * buttons, text and scrollbar, and forwards two network receive hooks to BountyService. BountyUi
 * places every element from the parent's top-left corner and holds the record rules shared by the
 * screens. BountyWindow keeps one panel at a time in static state (port, tab, selected id, back
 * action) and rebuilds the whole panel from BountyService.ClientRecords on every click or list
 * reply. Server replies arrive through Receive, which refreshes map pins and routes to the list,
 * the map picker, the confirm dialog or an on-screen error. BountyWindowInput and BountyInput tie
 * the panel to Escape/B and keep the character from moving while it shows.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraviFen.BodyBounties
{
    /// <summary>
    /// Runs after ZNet's character-id handler; it ignores the RPC's arguments and only tells
    /// BountyService that character data has arrived.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
    static class BountyCharacterIdentity
    {
        static void Postfix()
        {
            BountyService.CharacterDataReceived();
        }
    }

    /// <summary>
    /// Sends the same notification after each ZDO data packet has been handled.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    static class BountyCharacterData
    {
        static void Postfix()
        {
            BountyService.CharacterDataReceived();
        }
    }

    static class BountyUi
    {
        /// <summary>
        /// Used for titles; list rows use the same RGB at alpha 0.30 as their highlight tint.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.85f, 0.3f);

        /// <summary>
        /// Attaches with worldPositionStays false so the new object takes the parent's local space
        /// before Place positions it.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return Place((RectTransform)go.transform, x, y, width, height);
        }

        /// <summary>
        /// Anchor and pivot both sit at the parent's top-left, so x grows right and y grows down,
        /// which is why y is negated. Example: x 25, y 65 puts the rect's top-left 25 right of and
        /// 65 below the parent's top-left corner.
        /// </summary>
        internal static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            rect.localScale = Vector3.one;
            return rect;
        }

        /// <summary>
        /// The path is looked up under the crafting panel; if that child or its Image is missing, a
        /// 65% black fill is used instead. The surface does not take raycasts, so callers that need
        /// clicks turn raycastTarget back on.
        /// </summary>
        internal static Image Surface(Transform parent, string path, float x, float y, float width, float height)
        {
            Image image = Rect("Surface", parent, x, y, width, height).gameObject.AddComponent<Image>();
            Transform template = InventoryGui.instance.m_crafting.transform.Find(path);
            Image templateImage = template != null ? template.GetComponent<Image>() : null;
            if (templateImage != null)
            {
                image.sprite = templateImage.sprite;
                image.material = templateImage.material;
                image.type = templateImage.type;
                image.color = templateImage.color;
                image.pixelsPerUnitMultiplier = templateImage.pixelsPerUnitMultiplier;
            }
            else image.color = new Color(0f, 0f, 0f, 0.65f);
            image.raycastTarget = false;
            return image;
        }

        internal static TMP_Text Label(Transform parent, string value, float x, float y, float width, float height, float size = 18f)
        {
            // Cloning the recipe description text gives the label the game's font and material;
            // the clone is activated explicitly.
            TMP_Text text = Object.Instantiate(InventoryGui.instance.m_recipeDecription, parent);
            text.name = "Label";
            Place(text.rectTransform, x, y, width, height);
            text.gameObject.SetActive(true);
            text.fontSize = size;
            text.enableAutoSizing = false;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.Normal;
            // Rich text is off so names containing angle brackets show literally.
            text.richText = false;
            text.raycastTarget = false;
            text.text = value;
            return text;
        }

        /// <summary>
        /// Every button is 38 high; tab picks the tab prefab over the craft button, and selected
        /// makes the button non-interactable and shows its "Selected" child.
        /// </summary>
        internal static Button Button(Transform parent, string title, float x, float y, float width, System.Action action, bool selected = false, bool tab = false)
        {
            Button prefab = tab ? InventoryGui.instance.m_tabCraft : InventoryGui.instance.m_craftButton;
            Button button = Object.Instantiate(prefab, parent);
            button.name = title;
            Place((RectTransform)button.transform, x, y, width, 38f);
            // A fresh event drops the listeners copied from the prefab, so the clone only runs the
            // given action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => action());
            button.interactable = !selected;

            // Hides each gamepad hint copied from the prefab and removes its UIGamePad component.
            foreach (UIGamePad gamepad in button.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamepad.m_hint != null) gamepad.m_hint.SetActive(false);
                Object.DestroyImmediate(gamepad);
            }
            foreach (UITooltip tooltip in button.GetComponentsInChildren<UITooltip>(true))
                tooltip.enabled = false;

            // Prefers the text that is a direct child of the button, else the first text found;
            // every other text is hidden so only one caption shows.
            TMP_Text[] labels = button.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text label = System.Array.Find(labels, delegate(TMP_Text item) { return item.transform.parent == button.transform; })
                ?? (labels.Length != 0 ? labels[0] : null);
            foreach (TMP_Text extra in labels)
                if (extra != label)
                    extra.gameObject.SetActive(false);
            // The caption fills the button minus 6 horizontal and 2 vertical padding and
            // auto-sizes between 12 and 18, ending in an ellipsis if still too long.
            if (label != null)
            {
                RectTransform rect = label.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(6f, 2f);
                rect.offsetMax = new Vector2(-6f, -2f);
                label.text = title;
                label.richText = false;
                label.alignment = TextAlignmentOptions.Center;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.enableAutoSizing = true;
                label.fontSizeMin = 12f;
                label.fontSizeMax = 18f;
                label.gameObject.SetActive(true);
                // A selected button is non-interactable, so its caption would take the disabled
                // color; white is forced here so the active tab stays readable, and moving it last
                // draws it above the highlight.
                if (selected)
                {
                    label.transform.SetAsLastSibling();
                    ButtonTextColor color = button.GetComponentInChildren<ButtonTextColor>(true);
                    if (color != null) color.m_disabledColor = Color.white;
                    label.color = Color.white;
                }
            }

            Transform highlight = button.transform.Find("Selected");
            if (highlight != null) highlight.gameObject.SetActive(selected);
            button.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// The viewport clips with RectMask2D, and its nearly invisible image gives it a raycast
        /// target so drags and the wheel reach the ScrollRect over empty space. Content is 18
        /// narrower than the viewport to leave room for the 12-wide scrollbar at width - 14, and
        /// starts at viewport height until callers enlarge it.
        /// </summary>
        internal static ScrollRect Scroll(Transform parent, float x, float y, float width, float height)
        {
            RectTransform viewport = Rect("Viewport", parent, x, y, width, height);
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.content = Rect("Rows", viewport, 0, 0, width - 18f, height);

            Scrollbar prefab = InventoryGui.instance.m_recipeListScroll;
            if (prefab != null)
            {
                Scrollbar bar = Object.Instantiate(prefab, viewport);
                Place((RectTransform)bar.transform, width - 14f, 0, 12f, height);
                // A fresh event drops listeners copied from the recipe list's scrollbar.
                bar.onValueChanged = new Scrollbar.ScrollEvent();
                bar.gameObject.SetActive(true);
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return scroll;
        }

        internal static string State(BountyRecord record)
        {
            // Three states get readable phrases; any other state shows its enum name.
            return record.State == BountyState.InTransit ? "In transit"
                : record.State == BountyState.Collecting ? "Being collected"
                : record.State == BountyState.Refunding ? "Refund pending"
                : record.State.ToString();
        }

        internal static bool Available(BountyRecord record)
        {
            // Posted and Accepted count as open, so one record can be accepted by several players.
            return record.State == BountyState.Posted || record.State == BountyState.Accepted;
        }

        internal static bool CanAccept(BountyRecord record, long player)
        {
            // The owner can never accept, nor can a player already listed; a bounty in transit can
            // still be joined. Example: an Accepted record whose Accepted list holds only another
            // player is acceptable.
            return record.Owner != player && !record.Accepted.Contains(player)
                && (Available(record) || record.State == BountyState.InTransit);
        }

        internal static Vector3 Position(BountyRecord record)
        {
            return new Vector3(record.X, record.Y, record.Z);
        }

        internal static float Distance(BountyRecord record)
        {
            // Horizontal distance only, ignoring height; it needs a local player.
            return Utils.DistanceXZ(Player.m_localPlayer.transform.position, Position(record));
        }
    }

    static class BountyWindow
    {
        internal const string Title = "Body retrieval bounties";
        /// <summary>
        /// Frame on which the current panel was built; BountyWindowInput ignores keys on that frame
        /// so the press that opened or switched a panel does not also close it.
        /// </summary>
        internal static int OpenedFrame { get; private set; }
        internal static bool Selecting { get { return BountyMapPicker.IsOpen; } }
        /// <summary>
        /// True only while a panel exists and is active; deactivation in Close makes this false at
        /// once even though Destroy is deferred.
        /// </summary>
        internal static bool Visible
        {
            get { return _panel != null && _panel.activeInHierarchy; }
        }

        internal static void Initialize()
        {
            // Each call adds another subscription, so it should run once.
            BountyService.Received += Receive;
        }

        internal static void Open(string port = "")
        {
            // An empty port opens nothing.
            if (port.Length == 0) return;
            EndSelection();
            _port = port;
            _tab = 0;
            _selected = "";
            // Draws straight away from cached records, then asks for a fresh list; the reply
            // redraws through Receive.
            DrawList();
            BountyService.Request(new BountyMessage { Action = "list" });
        }

        internal static void Close()
        {
            // Clearing the waiting flag lets a later "stones" reply be ignored and lets Post
            // bounty be pressed again.
            _waitingForStones = false;
            _showingList = false;
            if (_panel != null)
            {
                _panel.SetActive(false);
                Object.Destroy(_panel);
            }
            _panel = null;
            _back = null;
            GUIManager.BlockInput(false);
        }

        internal static void Back()
        {
            // The back action is read before Close clears it, then runs and may build a new panel;
            // the B button state is reset so the same press is not read twice.
            System.Action action = _back;
            Close();
            if (action != null) action();
            ZInput.ResetButtonStatus("JoyButtonB");
        }

        static void Receive(BountyMessage message)
        {
            // An error only shows its text and unlocks Post bounty; the window stays as it is.
            if (message.Action == "error")
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message.Error);
                _waitingForStones = false;
                return;
            }
            if (message.Action == "list")
            {
                // Pins are refreshed on every list, but the list is redrawn only when it is the
                // screen on show and the map picker is not open.
                RestorePins();
                if (Visible && !Selecting && _showingList) DrawList();
            }
            // A stones reply is used only if this client asked for it; the picker gets Preview to
            // call on a pick and DrawList as its back action.
            if (message.Action == "stones" && _waitingForStones)
            {
                _waitingForStones = false;
                // With no tombstones the list window stays open and only a message is shown.
                if (message.Records.Count == 0)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No available tombstones.");
                    return;
                }
                Close();
                BountyMapPicker.Open(message.Records, Preview, DrawList);
            }
            // A confirm reply must carry exactly one record to open the dialog.
            if (message.Action == "confirm" && message.Records.Count == 1) Confirm(message.Records[0]);
        }

        static Transform Panel(float width = 900f, float height = 650f, string title = Title, System.Action back = null)
        {
            // Building a panel always destroys the previous one, so only one exists.
            Close();
            RectTransform panel = BountyUi.Rect("BodyRetrievalBounties", GUIManager.CustomGUIFront.transform, 0, 0, width, height);
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            _panel = panel.gameObject;
            _back = back;
            OpenedFrame = Time.frameCount;

            // The background reaches 10 past every edge and takes raycasts so clicks do not fall
            // through to the game.
            BountyUi.Surface(panel, "Bkg", -10f, -10f, width + 20f, height + 20f).raycastTarget = true;
            BountyUi.Label(panel, title, 25f, 16f, width - 50f, 45f, 28f).color = BountyUi.Gold;
            BountyUi.Surface(panel, "TabsButtons/TabBorder", 25f, 65f, width - 50f, 2f);
            // The bottom-right button reads "Back" only when a back action is given; either way it
            // calls Back.
            BountyUi.Button(panel, back == null ? "Close" : "Back", width - 135f, height - 55f, 110f, Back);
            _panel.AddComponent<BountyWindowInput>();
            GUIManager.BlockInput(true);
            return panel;
        }

        static void DrawList()
        {
            // With no local player nothing is drawn, since the filters need its id.
            if (Player.m_localPlayer == null) return;
            Transform panel = Panel();
            _showingList = true;
            string[] tabs = { "Available", "Accepted", "My bounties" };
            for (int index = 0; index < tabs.Length; index++)
            {
                int tab = index;
                // Each delegate captures its own copy of the index; capturing index itself would
                // give every tab the final value 3.
                BountyUi.Button(panel, tabs[index], 25 + index * 165, 78, 155, delegate { _tab = tab; _selected = ""; DrawList(); }, _tab == index, true);
            }
            BountyUi.Button(panel, "Post bounty", 650, 78, 225, delegate
            {
                // The flag blocks repeat requests until a stones reply or an error arrives.
                if (_waitingForStones) return;
                _waitingForStones = true;
                BountyService.Request(new BountyMessage { Action = "stones", Port = _port });
            }, false, true);
            BountyUi.Surface(panel, "RecipeList/Recipes", 25, 132, 360, 445);
            BountyUi.Surface(panel, "Decription", 400, 132, 475, 445);

            long player = Player.m_localPlayer.GetPlayerID();
            IEnumerable<BountyRecord> records = BountyService.ClientRecords.Values;
            // Tab 2 shows bounties the player owns, tab 1 those the player accepted, and tab 0
            // every open or in-transit bounty, the player's own included.
            records = _tab == 2 ? records.Where(delegate(BountyRecord record) { return record.Owner == player; })
                : _tab == 1 ? records.Where(delegate(BountyRecord record) { return record.Accepted.Contains(player); })
                : records.Where(delegate(BountyRecord record) { return BountyUi.Available(record) || record.State == BountyState.InTransit; });
            // Newest first. The earlier selection is kept if it is still in the filtered list,
            // else the first row is picked, else the id becomes empty.
            List<BountyRecord> list = records.OrderByDescending(delegate(BountyRecord record) { return record.PostedUtc; }).ToList();
            BountyRecord selected = list.FirstOrDefault(delegate(BountyRecord record) { return record.Id == _selected; }) ?? list.FirstOrDefault();
            _selected = (selected != null ? selected.Id : null) ?? "";

            ScrollRect scroll = BountyUi.Scroll(panel, 32, 140, 346, 429);
            // Rows are 70 high at a 76 step, so the fourth row starts at 228; the content is at
            // least the 429 viewport height, and ten rows make it 760.
            for (int index = 0; index < list.Count; index++)
            {
                BountyRecord record = list[index];
                Image row = BountyUi.Surface(scroll.content, "selected_frame/selected (1)", 0, index * 76, 325, 70);
                row.color = record == selected ? new Color(1f, 0.85f, 0.3f, 0.30f) : new Color(1f, 1f, 1f, 0.04f);
                row.raycastTarget = true;
                Button button = row.gameObject.AddComponent<Button>();
                button.targetGraphic = row;
                // record is declared inside the loop, so each row's click selects its own bounty.
                button.onClick.AddListener(delegate { _selected = record.Id; DrawList(); });
                BountyUi.Label(row.transform, record.OwnerName, 10, 6, 300, 28, 22);
                BountyUi.Label(row.transform, record.Reward + " Coins · " + BountyUi.State(record), 10, 37, 300, 27, 16);
            }
            scroll.content.sizeDelta = new Vector2(scroll.content.sizeDelta.x, Mathf.Max(429, list.Count * 76));
            if (selected == null) BountyUi.Label(panel, "No bounties in this category.", 425, 155, 425, 80, 18);
            else Details(panel, selected, player);
            BountyUi.Label(panel, "Select a bounty to inspect its details and available actions.", 25, 590, 705, 42, 16);
        }

        /// <summary>
        /// Action buttons stack downward from 395 in 48 steps; add moves the shared y, so only the
        /// buttons that apply take space.
        /// </summary>
        static void Details(Transform panel, BountyRecord record, long player)
        {
            BountyUi.Label(panel, record.OwnerName, 420, 152, 430, 45, 28).color = BountyUi.Gold;
            // PostedUtc is read as UTC ticks and shown in local time in the short "g" format.
            BountyUi.Label(panel, "Reward: " + record.Reward + " Coins on delivery\nParcel weight: " + record.Weight.ToString("0.0")
                + "\nStatus: " + BountyUi.State(record) + "\nDistance: " + BountyUi.Distance(record).ToString("0") + " m\nPosted: "
                + new System.DateTime(record.PostedUtc, System.DateTimeKind.Utc).ToLocalTime().ToString("g"), 420, 215, 430, 175, 20);
            float y = 395;
            System.Action<string, System.Action> add = delegate(string name, System.Action action)
            {
                BountyUi.Button(panel, name, 420, y, 430, action);
                y += 48;
            };
            if (BountyUi.CanAccept(record, player))
                add("Accept bounty", delegate { Send("accept", record); });
            // Map viewing is offered only for open bounties and only when the world has a map.
            if (BountyUi.Available(record) && !Game.m_noMap)
                add("View on map", delegate
                {
                    Close();
                    BountyMapPicker.Open(new List<BountyRecord> { record }, null, DrawList);
                });
            // Only a player who accepted a bounty that is now in transit can deliver it.
            if (record.State == BountyState.InTransit && record.Accepted.Contains(player))
                add("Deliver parcel", delegate { Send("deliver", record); });
            if (record.Owner == player)
            {
                if (record.State == BountyState.Delivered)
                    add("Reclaim contents", delegate { Send("reclaim", record); });
                if (BountyUi.Available(record))
                    add("Cancel bounty", delegate { Send("cancel", record); });
            }
        }

        static void Send(string action, BountyRecord record)
        {
            // Results come back through Receive, normally as a new list.
            BountyService.Request(new BountyMessage { Action = action, Id = record.Id, Port = _port });
        }

        static void Confirm(BountyRecord record)
        {
            // No back action is given, so the corner button reads Close; the pickup request sends
            // the record's id and fingerprint.
            Transform panel = Panel(650f, 320f, "Collect tombstone parcel");
            BountyUi.Label(panel, "Collect " + record.OwnerName + "'s tombstone?", 25, 80, 600, 45, 22);
            BountyUi.Label(panel, record.Reward + " Coins on delivery. Parcel weight: " + record.Weight.ToString("0.0"), 25, 135, 600, 70, 18);
            BountyUi.Button(panel, "Confirm pickup", 25, 220, 235, delegate
            {
                Close();
                BountyService.Request(new BountyMessage { Action = "collect", Id = record.Id, Fingerprint = record.Fingerprint });
            });
            BountyUi.Button(panel, "Cancel", 280, 220, 160, Close);
        }

        static void RestorePins()
        {
            // Without a minimap or player the old pins stay until the next list.
            if (Minimap.instance == null || Player.m_localPlayer == null) return;
            foreach (Minimap.PinData pin in AcceptedPins)
                Minimap.instance.RemovePin(pin);
            AcceptedPins.Clear();

            long player = Player.m_localPlayer.GetPlayerID();
            foreach (BountyRecord record in BountyService.ClientRecords.Values)
            {
                // Pins cover only bounties this player accepted that are still Accepted, so a
                // bounty loses its pin once it is in transit.
                if (!record.Accepted.Contains(player) || record.State != BountyState.Accepted) continue;
                AcceptedPins.Add(Minimap.instance.AddPin(
                    BountyUi.Position(record),
                    Minimap.PinType.Death,
                    "Bounty: " + record.OwnerName,
                    false,
                    false));
            }
        }

        static void Preview(BountyRecord record)
        {
            // Back returns to the list only when the map picker is not open.
            Transform panel = Panel(600f, 650f, "Post body retrieval bounty", delegate
            {
                if (!Selecting) DrawList();
            });
            BountyUi.Label(panel, "Distance: " + BountyUi.Distance(record).ToString("0") + " m · Weight: " + record.Weight.ToString("0.0"), 25, 78, 550, 35, 18);
            BountyUi.Surface(panel, "RecipeList/Recipes", 25, 120, 550, 335);

            // Contents are decoded into an Inventory only to list items, one 45-high row every 52
            // units.
            Inventory inventory = BountyInventory.Load(record.Contents);
            ScrollRect scroll = BountyUi.Scroll(panel, 32, 128, 536, 319);
            int row = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Image icon = BountyUi.Rect("Item", scroll.content, 5, row * 52, 45, 45).gameObject.AddComponent<Image>();
                icon.sprite = item.GetIcon();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                BountyUi.Label(scroll.content, Localization.instance.Localize(item.m_shared.m_name) + " ×" + item.m_stack, 60, row * 52, 440, 45, 18);
                row++;
            }
            scroll.content.sizeDelta = new Vector2(scroll.content.sizeDelta.x, Mathf.Max(319, row * 52));

            BountyUi.Label(panel, "Reward in Coins", 25, 470, 230, 40, 18);
            // The object stays inactive while the input field is set up, so its viewport and text
            // component are assigned before the field is enabled.
            RectTransform input = BountyUi.Rect("Reward", panel, 265, 465, 310, 42);
            input.gameObject.SetActive(false);
            Image background = input.gameObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.5f);
            TMP_Text text = BountyUi.Label(input, "", 10, 5, 290, 32, 22);
            TMP_InputField reward = input.gameObject.AddComponent<TMP_InputField>();
            reward.textViewport = input;
            reward.textComponent = text;
            reward.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Digits only, at most 10 characters; a value such as 9999999999 exceeds int and fails
            // TryParse, so the same message appears.
            reward.characterLimit = 10;
            reward.targetGraphic = background;
            input.gameObject.SetActive(true);
            reward.Select();
            reward.ActivateInputField();

            BountyUi.Label(panel, "Posting reserves your coins. The retriever is paid on delivery.", 25, 520, 550, 50, 16);
            BountyUi.Button(panel, "Reserve coins and post", 25, 590, 400, delegate
            {
                int value;
                // Zero and negatives are rejected, so "0" or "-5" shows the message and nothing is
                // sent.
                if (!int.TryParse(reward.text, out value) || value <= 0)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Enter a positive whole number of Coins.");
                    return;
                }
                BountyService.Request(new BountyMessage
                {
                    Action = "post",
                    Port = _port,
                    Stone = record.Stone,
                    Fingerprint = record.Fingerprint,
                    Reward = value
                });
                // The window and the map picker are both closed right after the request is sent,
                // without waiting for the reply.
                Close();
                BountyMapPicker.Close(true);
            });
        }

        internal static void EndSelection()
        {
            BountyMapPicker.Close(false);
        }

        /// <summary>
        /// Shared by every redraw; _selected holds a record id or an empty string.
        /// </summary>
        static int _tab;
        static string _port = "";
        static string _selected = "";
        static GameObject _panel;
        static bool _waitingForStones;
        static bool _showingList;
        /// <summary>
        /// Kept so the pins can be removed before each list rebuilds them.
        /// </summary>
        static readonly List<Minimap.PinData> AcceptedPins = new List<Minimap.PinData>();
        static System.Action _back;
    }

    /// <summary>
    /// Added to each panel and destroyed with it, so it runs only while a panel exists.
    /// </summary>
    sealed class BountyWindowInput : MonoBehaviour
    {
        void Update()
        {
            // With no player or a dead one, both the map picker and the window close.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                BountyWindow.EndSelection();
                BountyWindow.Close();
                return;
            }
            if (Time.frameCount <= BountyWindow.OpenedFrame) return;
            if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")) BountyWindow.Back();
        }
    }

    /// <summary>
    /// A false result from TakeInput stops the character acting on input while the window is
    /// visible.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerController), "TakeInput")]
    static class BountyInput
    {
        static void Postfix(ref bool __result)
        {
            if (BountyWindow.Visible) __result = false;
        }
    }
}
