/*
 * Keeps a per-world endgame leaderboard in step between a server and its clients over three Jotunn
 * RPCs. The server loads the world's YAML board, records verified encounter completions, saves
 * them, and pushes each affected player's own row. Clients ask the server to record runs and
 * resend until acknowledged, fetch the full board on demand, and raise local tablet progression
 * from their row. Ready resets all per-world state whenever the network or world changes.
 * LeaderboardPage, patched into the texts dialog with Harmony, redraws its table only when
 * Revision has changed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using YamlDotNet.Serialization;
namespace ValheimEndgame
{
    internal sealed class LeaderboardService:MonoBehaviour
    {
        // RPCs used by this service.
        private CustomRPC rpc, completionRpc, progressRpc;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this component;
        /// LeaderboardPage reads it every frame.
        /// </summary>
        internal static LeaderboardService Instance { get; private set; }
        /// <summary>
        /// An empty string means healthy; any other text is shown above the table and suppresses
        /// the "No players" line.
        /// </summary>
        internal string Status { get; private set; } = "Waiting for server leaderboard.";
        internal IReadOnlyList<LeaderboardPlayer> Players => data.Players;
        /// <summary>
        /// Incremented on every change to rows or Status; the page only compares it for inequality.
        /// </summary>
        internal int Revision { get; private set; }
        /// <summary>
        /// Together with world, identifies which session the current state belongs to; a change to
        /// either makes Ready reset everything.
        /// </summary>
        ZNet network;
        long world;
        /// <summary>
        /// loaded is true once the per-world setup has succeeded; dirty marks server rows that
        /// Update still has to save.
        /// </summary>
        bool loaded, dirty;
        LeaderboardData data = new LeaderboardData();
        /// <summary>
        /// Registers the RPCs by name; the progress RPC has no server handler because only the
        /// server sends it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            rpc = NetworkManager.Instance.AddRPC("Leaderboard", ReceiveRequest, ReceiveReply);
            completionRpc = NetworkManager.Instance.AddRPC("EncounterCompletion", ReceiveCompletion, ReceiveAcknowledgement);
            progressRpc = NetworkManager.Instance.AddRPC("PersonalProgress", null, ReceiveProgress);
        }
        /// <summary>
        /// Returns the cached result while the same ZNet and world UID persist. Otherwise it clears
        /// every per-world table, timer and pending row, increments Revision, and builds the file
        /// path from the UID; UID 42, for example, gives data/ValheimEndgame/leaderboard-42.yaml
        /// under the BepInEx root. Only the server loads the file, and clients keep the waiting
        /// status until a reply arrives. If the load throws, loaded stays false and later calls for
        /// the same world return false.
        /// </summary>
        private bool Ready()
        {
            var net = ZNet.instance;
            if (net == null || net.GetWorld() == null) return false;
            long uid = net.GetWorldUID();
            if (network == net && world == uid) return loaded;
            network = net;
            world = uid;
            data = new LeaderboardData();
            acknowledged.Clear();
            requests.Clear();
            rateLimits.Clear();
            completionRateLimits.Clear();
            initializedPeers.Clear();
            loaded = dirty = false;
            pendingProgress = null;
            nextRoster = 0;
            requestPendingUntil = 0f;
            Revision++;
            Status = "Waiting for server leaderboard.";
            path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "data", "ValheimEndgame", "leaderboard-" + uid + ".yaml");
            try
            {
                // Load the server's copy before serving or recording anything.
                if (net.IsServer()) { data = LeaderboardData.Load(path); Status = ""; }
                loaded = true;
            }
            catch (Exception exception) { Error(exception); }
            return loaded;
        }
        private void Update()
        {
            // Leaving a game drops the cached network, so the next session goes through the reset
            // in Ready.
            if (ZNet.instance == null)
            {
                network = null;
                loaded = false;
                return;
            }
            if (!Ready()) return;
            // Clients only apply progress received from the server; all roster and save work below
            // runs on the server.
            if (!network.IsServer())
            {
                // Wait for the local player to exist before changing local stats.
                if (pendingProgress != null && Player.m_localPlayer != null)
                {
                    ApplyProgress(pendingProgress);
                    pendingProgress = null;
                }
                return;
            }
            // The roster pass runs at most once every two seconds of unscaled time.
            if (Time.unscaledTime < nextRoster) return;
            nextRoster = Time.unscaledTime + 2f;
            var peers = network.GetPeers().Where(p => p.IsReady() && PlayerId(p) != 0).ToArray();
            // Forgets peers that are no longer connected and ready, so a peer that reconnects is
            // sent its row again.
            foreach (long id in initializedPeers.Keys.Where(id => !peers.Any(p => p.m_uid == id)).ToArray()) initializedPeers.Remove(id);
            // Adds or renames rows for each ready peer and for the host's own player; any new or
            // renamed row sets dirty.
            foreach (var peer in peers) Remember(PlayerId(peer), peer.m_playerName);
            if (Player.m_localPlayer != null) Remember(Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName());
            // On a failed save dirty stays true and Error sets the status, so the next roster pass
            // tries again.
            if (dirty)
            {
                try { data.Save(path); dirty = false; Status = ""; Revision++; }
                catch (Exception exception) { Error(exception); }
            }
            // Rows are pushed only after a successful save: once per peer uid, and again if the
            // player id resolved for that uid changes.
            if (!dirty)
                foreach (var peer in peers)
                    if (!initializedPeers.TryGetValue(peer.m_uid, out long playerId) || playerId != PlayerId(peer))
                    {
                        SendProgress(peer);
                        initializedPeers[peer.m_uid] = PlayerId(peer);
                    }
            // Applies the host's own row; ApplyProgress does nothing while the total is unchanged.
            ApplyLocalProgress();
        }
        /// <summary>
        /// Finds or creates the row for a player id. Id 0 gets a detached empty row that is never
        /// added to the board. A null or empty name never overwrites a stored one.
        /// </summary>
        private LeaderboardPlayer Remember(long id, string name)
        {
            var player = data.Players.FirstOrDefault(p => p.Id == id);
            if (id == 0) return new LeaderboardPlayer();
            if (player == null) { player = new LeaderboardPlayer { Id = id, Name = name }; data.Players.Add(player); dirty = true; }
            else if (!string.IsNullOrEmpty(name) && player.Name != name) { player.Name = name; dirty = true; }
            return player;
        }
        internal void RequestLeaderboard()
        {
            // Request one full snapshot while the page is visible.
            if (!Ready() || network.IsServer() || ZRoutedRpc.instance == null || Time.unscaledTime < requestPendingUntil) return;
            // Further requests are blocked for five seconds unless a reply arrives first, because
            // ReceiveReply resets this deadline.
            requestPendingUntil = Time.unscaledTime + 5f;
            rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), new ZPackage());
        }
        /// <summary>
        /// Returns true only once the run is known to be counted. The server records directly. A
        /// client forces the altar's ZDO to the server and sends the altar id and run id, resending
        /// at most every two seconds and returning false until ReceiveAcknowledgement adds the run
        /// to acknowledged.
        /// </summary>
        internal bool EnsureRecorded(ZDOID altar, string run)
        {
            if (!Ready() || string.IsNullOrEmpty(run)) return false;
            if (acknowledged.Contains(run)) return true;
            if (network.IsServer()) return Record(altar, run);
            if (ZRoutedRpc.instance == null) return false;
            if (!requests.TryGetValue(run, out float lastSent) || Time.unscaledTime - lastSent >= 2f)
            {
                requests[run] = Time.unscaledTime;
                // Sending the ZDO first gives the server the current run id and completion fields
                // that Record reads from it.
                ZDOMan.instance.ForceSendZDO(ZRoutedRpc.instance.GetServerPeerID(), altar);
                var request = new ZPackage();
                request.Write(altar);
                request.Write(run);
                completionRpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), request);
            }
            return false;
        }
        /// <summary>
        /// Server-side check and bookkeeping for one completed run. The run id must parse as a
        /// 32-digit GUID, and the controller ZDO must carry that run id and a nonzero completion
        /// time. A run already in CompletedRuns returns true without being counted again.
        /// </summary>
        private bool Record(ZDOID altar, string run)
        {
            if (!Guid.TryParseExact(run, "N", out _)) return false;
            if (data.CompletedRuns.Contains(run)) return true;
            var controller = ZDOMan.instance.GetZDO(altar);
            if (controller == null || controller.GetString("VE_Room_RunId", "") != run || controller.GetLong("VE_Room_CompletedAt", 0) == 0) return false;
            var room = ZNetScene.instance.GetPrefab(controller.GetPrefab());
            int location = controller.GetInt(ZDOVars.s_location);
            // Accepts the controller when it names a source altar that links back to it, or when
            // its prefab has a LocationProxy at one of the two named locations.
            var source = EncounterController.IsController(controller) ? ZDOMan.instance.GetZDO(controller.GetZDOID("VE_SourceAltar")) : null;
            if (!(source != null && EncounterController.IsAltar(source) && source.GetZDOID("VE_EncounterController") == controller.m_uid) &&
                (room == null || room.GetComponent<LocationProxy>() == null || location != "MWL_MapRoom1".GetStableHashCode() && location != "MWL_ShrineEvent1".GetStableHashCode())) return false;
            int tier = controller.GetInt("VE_Room_Tier", 0);
            // Tier must be 1 to 15 because it indexes Completions at tier - 1, and a completion
            // party must have been stored on the controller.
            if (controller.GetString("VE_Room_CompletionPlayers", "").Length == 0 || tier < 1 || tier > 15) return false;
            var members = EncounterParty.ReadCompletion(controller);
            // Payment comes before counting; if Pay returns false nothing is recorded, and a
            // client keeps resending.
            if (!RewardChest.Pay(controller, run)) return false;
            // When the controller opts out of the leaderboard, the run is treated as done without
            // changing counts or CompletedRuns.
            if (!controller.GetBool("VE_Leaderboard", true)) { acknowledged.Add(run); return true; }
            // Keep each member's previous count so a failed save can be rolled back.
            var snapshot = members.Select(m => Remember(m.Id, m.Name)).ToDictionary(player => player, player => player.Completions[tier - 1]);
            try
            {
                // checked makes an overflow throw into the rollback below instead of wrapping to a
                // negative count.
                foreach (var entry in snapshot) entry.Key.Completions[tier - 1] = checked(entry.Value + 1);
                data.CompletedRuns.Add(run);
                // The run id is saved together with the counts, so a repeat request after a
                // restart hits the CompletedRuns check instead of counting twice.
                data.Save(path);
                dirty = false;
                Status = "";
                Revision++;
            }
            catch (Exception exception)
            {
                // Restores the earlier counts and removes the run id; dirty is left as it was, so
                // earlier roster changes are still saved later.
                foreach (var entry in snapshot) entry.Key.Completions[tier - 1] = entry.Value;
                data.CompletedRuns.Remove(run);
                Error(exception);
                return false;
            }
            // Only the members' peers get their refreshed row, followed by the host's own row.
            foreach (var peer in network.GetPeers().Where(p => p.IsReady() && members.Any(m => m.Id == PlayerId(p)))) SendProgress(peer);
            ApplyLocalProgress();
            return true;
        }
        private IEnumerator ReceiveRequest(long sender, ZPackage package)
        {
            // Validate the sender and rate-limit the snapshot RPC.
            if (!Ready() || !network.IsServer() || !network.GetPeers().Any(peer => peer.IsReady() && peer.m_uid == sender)) yield break;
            // A request arriving within half a second of the previous one from the same sender is
            // dropped.
            if (rateLimits.TryGetValue(sender, out float lastRequest) && Time.unscaledTime - lastRequest < .5f) yield break;
            rateLimits[sender] = Time.unscaledTime;
            try
            {
                // Layout: status, row count, then for each row its id, name and fifteen counts,
                // which ReceiveReply reads in the same order.
                var reply = new ZPackage();
                reply.Write(Status);
                reply.Write(data.Players.Count);
                foreach (var row in data.Players)
                {
                    reply.Write(row.Id);
                    reply.Write(row.Name);
                    foreach (long count in row.Completions) reply.Write(count);
                }
                rpc.SendPackage(sender, reply);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[Valheim Endgame] Leaderboard request rejected: " + exception.Message);
            }
        }
        private IEnumerator ReceiveReply(long sender, ZPackage package)
        {
            // Accepted only on a client and only from the server peer.
            if (!Ready() || network.IsServer() || ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) yield break;
            try
            {
                string status = package.ReadString();
                int count = package.ReadInt();
                // The row count is bounded before rows are read, and rows go into a new list, so a
                // malformed package throws before the current board is touched.
                if (count < 0 || count > 100000) throw new System.IO.InvalidDataException("Invalid leaderboard row count.");
                var replacement = new List<LeaderboardPlayer>();
                for (int p=0; p<count; p++)
                {
                    var row = new LeaderboardPlayer { Id = package.ReadLong(), Name = package.ReadString() };
                    for (int i=0; i<15; i++) { row.Completions[i] = package.ReadLong(); if (row.Completions[i] < 0) throw new System.IO.InvalidDataException("Invalid completion count."); }
                    replacement.Add(row);
                }
                // Replaces the whole board at once and clears the request cooldown so the page can
                // ask again straight away.
                data.Players = replacement;
                Status = status;
                Revision++;
                requestPendingUntil = 0f;
            }
            catch (Exception exception) { Error(exception); }
        }
        /// <summary>
        /// Uses the same sender check and half-second limit as snapshot requests, but with a
        /// separate table so the two RPCs do not throttle each other. A run that Record rejects
        /// gets no receipt, so the client keeps resending.
        /// </summary>
        private IEnumerator ReceiveCompletion(long sender, ZPackage package)
        {
            if (!Ready() || !network.IsServer() || !network.GetPeers().Any(peer => peer.IsReady() && peer.m_uid == sender)) yield break;
            if (completionRateLimits.TryGetValue(sender, out float lastCompletion) && Time.unscaledTime - lastCompletion < .5f) yield break;
            completionRateLimits[sender] = Time.unscaledTime;
            try
            {
                var altar = package.ReadZDOID();
                string run = package.ReadString();
                if (!Record(altar, run)) yield break;
                var receipt = new ZPackage();
                // Acknowledge by run id.
                receipt.Write(run);
                completionRpc.SendPackage(sender, receipt);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[Valheim Endgame] Completion request rejected: " + exception.Message);
            }
        }
        private IEnumerator ReceiveAcknowledgement(long sender, ZPackage package)
        {
            if (!FromServer(sender)) yield break;
            try
            {
                string run = package.ReadString();
                // Only runs this client is still waiting on become acknowledged; other receipts
                // are ignored.
                if (requests.Remove(run)) acknowledged.Add(run);
            }
            catch (Exception exception) { Error(exception); }
        }
        private bool FromServer(long sender) => Ready() && !network.IsServer() && ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        /// <summary>
        /// Prefers the player id stored on the peer's character ZDO, and falls back to the peer's
        /// own player id when that ZDO is missing or holds 0.
        /// </summary>
        private static long PlayerId(ZNetPeer peer) => ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) is long id && id != 0 ? id : (long)peer.m_playerID;
        private void SendProgress(ZNetPeer peer)
        {
            // Push only this player's row to their client - not the whole board.
            var row = data.Players.FirstOrDefault(p => p.Id == PlayerId(peer));
            if (row == null) return;
            var package = new ZPackage();
            package.Write(row.Id);
            // The package holds the id and fifteen counts but no name; ReceiveProgress reads them
            // in that order.
            foreach (long count in row.Completions) package.Write(count);
            progressRpc.SendPackage(peer.m_uid, package);
        }
        /// <summary>
        /// Only stores the row; Update applies it once a local player exists, and a newer package
        /// replaces one not yet applied.
        /// </summary>
        private IEnumerator ReceiveProgress(long sender, ZPackage package)
        {
            if (!FromServer(sender)) yield break;
            try
            {
                var row = new LeaderboardPlayer { Id = package.ReadLong() };
                for (int i=0; i<15; i++) { row.Completions[i] = package.ReadLong(); if (row.Completions[i] < 0) throw new System.IO.InvalidDataException("Invalid completion count."); }
                pendingProgress = row;
                yield break;
            }
            catch (Exception exception) { Error(exception); yield break; }
        }
        /// <summary>
        /// Used on the server, where the host's own row is already in data.
        /// </summary>
        private void ApplyLocalProgress()
        {
            if (Player.m_localPlayer == null) return;
            var row = data.Players.FirstOrDefault(p => p.Id == Player.m_localPlayer.GetPlayerID());
            if (row != null) ApplyProgress(row);
        }
        /// <summary>
        /// Raises the local player's highest completed tier to the highest tier with any
        /// completion: with counts only in tiers 2 and 5, FindLastIndex gives 4, so the tier
        /// becomes 5. It never lowers the stored value and ignores a zero total. The last applied
        /// total is stored per world in the player's custom data, so the work is skipped until the
        /// total changes.
        /// </summary>
        private void ApplyProgress(LeaderboardPlayer row)
        {
            var player = Player.m_localPlayer;
            if (player == null || row.Id != player.GetPlayerID() || row.Total == 0) return;
            string key = "melravex.ValheimEndgame.LeaderboardProgress." + world;
            string total = row.Total.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (player.m_customData.TryGetValue(key, out string seen) && seen == total) return;
            int isolated = System.Array.FindLastIndex(row.Completions, count => count > 0) + 1;
            if (isolated > TabletProgression.HighestCompleted(player)) TabletProgression.SetHighestCompleted(player, isolated);
            player.m_customData[key] = total;
        }
        /// <summary>
        /// Leaves the data untouched; only the status text and Revision change, so an open page
        /// shows the failure.
        /// </summary>
        private void Error(Exception exception)
        {
            Status = "Leaderboard unavailable. Check the server log.";
            UnityEngine.Debug.LogError("[Valheim Endgame] Leaderboard: " + exception);
            Revision++;
        }
        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
        /// <summary>
        /// On a client, runs the server has confirmed; on the server, runs skipped because the
        /// leaderboard is turned off. EnsureRecorded checks it first.
        /// </summary>
        private readonly HashSet<string> acknowledged = new HashSet<string>();
        /// <summary>
        /// Client only: run id mapped to the time it was last sent, kept until acknowledged.
        /// </summary>
        private readonly Dictionary<string, float> requests = new Dictionary<string, float>();
        /// <summary>
        /// Server only: time of the last accepted request per sender, used for the half-second
        /// limits.
        /// </summary>
        private readonly Dictionary<long, float> rateLimits = new Dictionary<long, float>(), completionRateLimits = new Dictionary<long,float>();
        /// <summary>
        /// Server only: peer uid mapped to the player id whose row was last pushed to it.
        /// </summary>
        private readonly Dictionary<long, long> initializedPeers = new Dictionary<long, long>();
        private string path = "";
        /// <summary>
        /// Client only: the latest row received from the server, waiting for a local player.
        /// </summary>
        private LeaderboardPlayer pendingProgress;
        /// <summary>
        /// Unscaled-time deadlines for the next roster pass and for the end of the snapshot request
        /// cooldown.
        /// </summary>
        private float nextRoster, requestPendingUntil;
    }
    /// <summary>
    /// Adds a leaderboard entry to the texts dialog and, while it is selected, hides the dialog's
    /// text area and shows its own scrollable table in the same place.
    /// </summary>
    internal sealed class LeaderboardPage : MonoBehaviour
    {
        /// <summary>
        /// Marker entry that Show recognises by its type; its body is empty because the table
        /// replaces the text.
        /// </summary>
        private sealed class PageInfo : TextsDialog.TextInfo
        {
            internal PageInfo() : base("Endgame Leaderboard", "") { }
        }
        [HarmonyPostfix, HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
        private static void AddPage(TextsDialog __instance)
        {
            // Dialogs whose object name contains "Lore" get no leaderboard entry.
            if (__instance.name.IndexOf("Lore", StringComparison.OrdinalIgnoreCase) >= 0) return;
            __instance.m_texts.Add(new PageInfo());
        }
        [HarmonyPrefix, HarmonyPatch(typeof(TextsDialog), "ShowText", typeof(TextsDialog.TextInfo))]
        private static void BeforeShow(TextsDialog __instance)
        {
            var page = __instance.GetComponent<LeaderboardPage>();
            if (page != null) page.Hide();
        }
        [HarmonyPostfix, HarmonyAfter("randyknapp.mods.epicloot"), HarmonyPatch(typeof(TextsDialog), "ShowText", typeof(TextsDialog.TextInfo))]
        private static void Show(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            if (!(text is PageInfo)) return;
            var page = __instance.GetComponent<LeaderboardPage>() ?? __instance.gameObject.AddComponent<LeaderboardPage>();
            if (page.panel == null) page.Create(__instance);
            page.selected = true;
            page.revision = -1;
            page.original.SetActive(false);
            page.panel.SetActive(true);
            LeaderboardService.Instance?.RequestLeaderboard();
            page.Update();
        }
        private static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        private static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Copies the text area's anchors, pivot, size and position so the panel takes its place.
        /// The viewport leaves 18 units at the right and bottom for the scrollbars, and its nearly
        /// transparent Image lets it receive scroll and drag input.
        /// </summary>
        private void Create(TextsDialog dialog)
        {
            // Overlay the ordinary text scroller with a clipped, scrollable table.
            var textFrame = dialog.transform.Find("Texts_frame/TextArea") ?? dialog.transform.Find("TextArea");
            // Falls back to the ScrollRect around the dialog's text when neither path is found.
            if (textFrame == null) textFrame = dialog.m_textArea.GetComponentInParent<ScrollRect>().transform;
            original = textFrame.gameObject;
            var text = (RectTransform)textFrame;
            var padded = Rect("EndgameLeaderboard", textFrame.parent);
            padded.anchorMin = text.anchorMin;
            padded.anchorMax = text.anchorMax;
            padded.pivot = text.pivot;
            padded.sizeDelta = text.sizeDelta;
            padded.anchoredPosition = text.anchoredPosition;
            panel = padded.gameObject;
            scroll = panel.AddComponent<ScrollRect>();
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            var viewport = Rect("Viewport", padded);
            Fill(viewport);
            viewport.offsetMin = new Vector2(0, 18);
            viewport.offsetMax = new Vector2(-18, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .01f);
            scroll.viewport = viewport;
            var content = Rect("Table", viewport);
            // The top-left anchor and pivot make the table grow down and to the right from the
            // viewport's corner.
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0, 1);
            scroll.content = content;
            table = content.gameObject.AddComponent<TextMeshProUGUI>();
            table.font = dialog.m_textArea.font;
            table.fontSize = 20;
            table.color = dialog.m_textArea.color;
            table.textWrappingMode = TextWrappingModes.NoWrap;
            table.richText = true;
            table.raycastTarget = false;
            table.alignment = TextAlignmentOptions.TopLeft;
            scroll.horizontalScrollbar = Bar(padded, false);
            scroll.verticalScrollbar = Bar(padded, true);
            scroll.verticalNormalizedPosition = 1;
        }
        /// <summary>
        /// The vertical bar runs along the right edge, 14 wide, shortened by 18 and raised by 9 so
        /// it ends above the horizontal bar; the horizontal bar mirrors this along the bottom.
        /// </summary>
        private static Scrollbar Bar(RectTransform root, bool vertical)
        {
            var bar = Rect(vertical ? "Vertical" : "Horizontal", root);
            bar.anchorMin = vertical ? new Vector2(1, 0) : Vector2.zero;
            bar.anchorMax = vertical ? Vector2.one : new Vector2(1, 0);
            bar.pivot = vertical ? new Vector2(1, .5f) : new Vector2(.5f, 0);
            bar.sizeDelta = vertical ? new Vector2(14, -18) : new Vector2(-18, 14);
            bar.anchoredPosition = vertical ? new Vector2(0, 9) : new Vector2(-9, 0);
            bar.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .35f);
            var handle = Rect("Handle", bar);
            Fill(handle);
            var image = handle.gameObject.AddComponent<Image>();
            image.color = new Color(.7f, .6f, .4f, .8f);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = image;
            scrollbar.direction = vertical ? Scrollbar.Direction.BottomToTop : Scrollbar.Direction.LeftToRight;
            return scrollbar;
        }
        /// <summary>
        /// Moves the scroller with the right stick while a gamepad is active, then rebuilds the
        /// text only when the service's Revision differs from the last one drawn.
        /// </summary>
        private void Update()
        {
            if (!selected || LeaderboardService.Instance == null) return;
            var service = LeaderboardService.Instance;
            if (ZInput.IsExclusiveGamepadActive())
            {
                float x = ZInput.GetJoyRightStickX(), y = ZInput.GetJoyRightStickY();
                if (Mathf.Abs(x) > .1f) scroll.horizontalNormalizedPosition = Mathf.Clamp01(scroll.horizontalNormalizedPosition + x * Time.unscaledDeltaTime);
                if (Mathf.Abs(y) > .1f) scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition - y * Time.unscaledDeltaTime);
            }
            if (revision == service.Revision) return;
            revision = service.Revision;
            var text = new System.Text.StringBuilder();
            text.AppendLine("Successful encounters • counts start when tracking is installed");
            if (service.Status.Length > 0) text.AppendLine(service.Status);
            text.Append("\n<color=#FFD580>Player<pos=260>Total");
            // Columns use TextMeshPro pos tags: name at 0, total at 260, tier i at 350 + (i - 1) *
            // 85, so T15 sits at 1540.
            for (int i=1; i<=15; i++) text.Append($"<pos={350 + (i - 1) * 85}>T{i}");
            text.AppendLine("</color>");
            // Sorted by total in descending order, then by name ignoring case, then by id, so rows
            // with the same total keep a fixed order.
            foreach (var player in service.Players.OrderByDescending(p => p.Total).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id))
            {
                // Removes angle brackets so a name cannot add rich-text tags, and turns line
                // breaks into spaces; names over 20 characters become 19 plus an ellipsis.
                string name = player.Name.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
                if (name.Length > 20) name = name.Substring(0, 19) + "…";
                text.Append(name).Append($"<pos=260>{player.Total}");
                for (int i=0; i<15; i++) text.Append($"<pos={350 + i * 85}>{player.Completions[i]}");
                text.AppendLine();
            }
            if (service.Players.Count == 0 && service.Status.Length == 0) text.AppendLine("No players recorded yet.");
            table.text = text.ToString();
            // A width of 1650 leaves room past the last column at 1540; the height follows the
            // text, with 200 as the minimum.
            table.rectTransform.sizeDelta = new Vector2(1650, Mathf.Max(200, table.preferredHeight + 20));
        }
        private void Hide()
        {
            if (!selected) return;
            selected = false;
            if (panel != null) panel.SetActive(false);
            if (original != null) original.SetActive(true);
        }
        /// <summary>
        /// Disabling the dialog also restores the original text area.
        /// </summary>
        private void OnDisable() => Hide();
        private void OnDestroy()
        {
            if (panel != null)
                Destroy(panel);
        }
        private GameObject original, panel;
        private TextMeshProUGUI table;
        private ScrollRect scroll;
        private int revision = -1;
        private bool selected;
    }
}
