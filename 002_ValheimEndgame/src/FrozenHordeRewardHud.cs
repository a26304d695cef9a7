/*
 * Every 0.2 unscaled seconds it looks for the first loaded run that is Starting or Active, has the
 * living local player as a participant, and contains the player's position. It reads the run's
 * event snapshots again only when the run, its RunId or its saved event string has changed. It
 * then adds up the currency of each frozen_horde snapshot from that slot's kill counter. The panel
 * shows only while at least one such snapshot exists. A rise in the total shows "+n" for 1.5 s.
 * Awake builds the panel once under the Hud's root, using the Hud's health text as the font
 * template.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEndgame
{
    // The Frozen Horde reward for the local participant inside the room, refreshed five times a second.
    // Added to every new HUD through a Harmony hook.
    internal sealed class FrozenHordeRewardHud : MonoBehaviour
    {
        /// <summary>
        /// A postfix runs after Hud.Awake, so this component's Awake can already read m_rootObject
        /// and m_healthText.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix]
        private static void Attach(Hud __instance) { __instance.gameObject.AddComponent<FrozenHordeRewardHud>(); }

        private GameObject panel;
        private TMP_Text amount, gain;
        private RoomRun current;
        private string runId = "";
        /// <summary>
        /// The saved event string the snapshots were last read from.
        /// </summary>
        private string snapshotSource = "";
        private List<EventSnapshot> snapshots = new List<EventSnapshot>();
        /// <summary>
        /// -1 means no total shown yet, so the first total does not show a gain.
        /// </summary>
        private int previous = -1;
        private float nextRefresh, gainUntil;

        private void Awake()
        {
            Transform root = GetComponent<Hud>().m_rootObject.transform;
            panel = new GameObject("FrozenHordeRewards", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(root, false);
            RectTransform rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1);
            rect.pivot = new Vector2(0.5f, 1);
            // Centred at the top, 150 units down, 310 by 108 in size.
            rect.anchoredPosition = new Vector2(0, -150);
            rect.sizeDelta = new Vector2(310, 108);
            Image background = panel.GetComponent<Image>();
            background.color = new Color(0.025f, 0.06f, 0.09f, 0.88f);
            background.raycastTarget = false;
            TMP_Text template = GetComponent<Hud>().m_healthText;
            Label(template, "Title", "FROZEN HORDE", 10, 20, 16, new Color(0.85f, 0.75f, 0.5f));
            amount = Label(template, "Currency", "0 Frost Shards", 34, 32, 25, new Color(0.65f, 0.88f, 1));
            Label(template, "Pending", "Pending encounter completion", 78, 20, 13, new Color(0.7f, 0.75f, 0.8f));
            // Sits between the amount and the pending line and starts empty.
            gain = Label(template, "Gain", "", 59, 20, 16, Color.white);
            panel.SetActive(false);
        }

        private TMP_Text Label(TMP_Text template, string name, string value, float top, float height,
            float size, Color color)
        {
            GameObject node = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            node.transform.SetParent(panel.transform, false);
            TMP_Text text = node.GetComponent<TMP_Text>();
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.text = value;
            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(0, -top);
            // Stretched anchors with a -20 width leave a 10-unit margin on each side.
            rect.sizeDelta = new Vector2(-20, height);
            return text;
        }

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            // Unscaled time, so the 0.2 s refresh carries on whatever the time scale is.
            nextRefresh = Time.unscaledTime + 0.2f;
            Player player = Player.m_localPlayer;
            RoomRun owner = null;
            if (player != null && !player.IsDead())
            {
                foreach (RoomRun run in RoomRun.Loaded)
                {
                    RoomState state = run.State;
                    // Takes the first loaded run in starting or active state where the player is
                    // a participant and inside the room.
                    if ((state == RoomState.Starting || state == RoomState.Active) && run.IsParticipant(player.GetPlayerID())
                        && run.Contains(player.transform.position))
                    {
                        owner = run;
                        break;
                    }
                }
            }
            if (owner == null)
            {
                panel.SetActive(false);
                current = null;
                // Resetting previous stops a gain from showing against an old total when the
                // player comes back in.
                previous = -1;
                return;
            }
            string source = owner.SavedData.GetString("VE_Room_Events", "");
            // Comparing the saved string avoids reading the events again on every refresh.
            if (owner != current || runId != owner.RunId || source != snapshotSource)
            {
                current = owner;
                runId = owner.RunId;
                snapshotSource = source;
                snapshots = EncounterEvents.Read(owner.SavedData);
                previous = -1;
                gain.text = "";
            }
            int total = 0;
            bool visible = false;
            foreach (EventSnapshot snapshot in snapshots)
            {
                if (snapshot.Id != "frozen_horde")
                {
                    continue;
                }
                visible = true;
                // The key is built from the id and slot, e.g. slot 2 gives
                // "VE_EventCounter_frozen_horde_2_kills"; a missing counter reads as 0 kills.
                int kills = owner.SavedData.GetInt("VE_EventCounter_" + snapshot.Id + "_" + snapshot.Slot + "_kills", 0);
                total += FrozenHordeEvent.Currency(snapshot.Parameters, kills);
            }
            panel.SetActive(visible);
            if (!visible)
            {
                return;
            }
            if (total != previous)
            {
                amount.text = total + " Frost Shard" + (total == 1 ? "" : "s");
                // Only a rise shows a gain; a drop changes the amount silently.
                if (previous >= 0 && total > previous)
                {
                    gain.text = "+" + (total - previous);
                    gainUntil = Time.unscaledTime + 1.5f;
                }
                previous = total;
            }
            // Clears the gain 1.5 s after the latest rise; a new rise pushes gainUntil back.
            if (Time.unscaledTime >= gainUntil && gain.text.Length > 0)
            {
                gain.text = "";
            }
        }

        private void OnDestroy()
        {
            if (panel != null)
            {
                // The panel lives under the Hud's root and not under this component, so it is
                // destroyed explicitly.
                Destroy(panel);
            }
        }
    }
}
