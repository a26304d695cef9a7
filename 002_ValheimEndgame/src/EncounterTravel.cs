/*
 * Runs the network request and reply flow that lets players start, enter and close encounters from
 * an altar, along with the host-side upkeep of running encounters. A client-side coroutine sends
 * the altar record's id and data revision over a custom RPC. It then polls for a reply that
 * carries the same request token. The host waits for that revision to arrive, checks the player,
 * then creates, prepares or closes the controller record and replies with its entry pose. On the
 * host, controller updates mirror run status onto the altar and start at most one room-retiring or
 * closing coroutine per controller, tracked in two shared sets.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class EncounterTravel : MonoBehaviour {
    internal static EncounterTravel Instance { get; private set; }

    /// <summary>
    /// Sent as an int, so the host decodes the same ordinal. Only Summary arrives without a request
    /// token.
    /// </summary>
    private enum Operation { Start, Enter, Close, Summary }
    private const string Prefix = "VE_Room_";
    private CustomRPC rpc;
    /// <summary>
    /// The host's reply, positioned just past its request token so ReadResult starts at the problem
    /// string.
    /// </summary>
    private ZPackage reply;
    /// <summary>
    /// Token of the request in flight. Empty means none, and every public entry point refuses to
    /// start while it is set.
    /// </summary>
    private string pending = "";
    /// <summary>
    /// Controller ids with a CloseEncounter coroutine running. HashSet.Add returning false is what
    /// keeps a second closure from starting.
    /// </summary>
    private readonly HashSet<ZDOID> closing = new();
    /// <summary>
    /// Controller ids with a RetireRooms pass running, deduplicated the same way.
    /// </summary>
    private readonly HashSet<ZDOID> retiring = new();

    private void Awake() {
        Instance = this;
        // Receive handles requests on the host, and ReceiveReply handles answers on the requesting
        // peer.
        rpc = NetworkManager.Instance.AddRPC("EncounterAction", Receive, ReceiveReply);
    }

    /// <summary>
    /// The sets and token are cleared here as well, so entries left by the stopped coroutines do
    /// not block later requests or closures.
    /// </summary>
    internal void CancelOperations() {
        StopAllCoroutines();
        pending = "";
        reply = null;
        closing.Clear();
        retiring.Clear();
    }

    internal IEnumerator StartEncounter(RoomRun altar, Player player) {
        if (pending.Length != 0) yield break;
        yield return Request(Operation.Start, altar.SavedData, 0);
        // The out values are discarded. Success only means the host reported no problem.
        if (ReadResult(out _, out _, out _)) {
            RoomPortalAssets.PlayOpeningSound(altar.transform.position);
            player.Message(MessageHud.MessageType.Center, "Encounter ready. Enter a portal.");
        }
    }

    internal void Enter(RoomRun altar, Player player, int portal) {
        // Ignored without a message while another request is pending.
        if (pending.Length == 0) StartCoroutine(EnterRoutine(altar.SavedData, player, portal));
    }

    internal void Close(RoomRun altar, Player player) {
        if (pending.Length == 0) StartCoroutine(CloseRoutine(altar.SavedData));
    }

    private IEnumerator CloseRoutine(ZDO altar) {
        yield return Request(Operation.Close, altar, 0);
        ReadResult(out _, out _, out _);
    }

    /// <summary>
    /// Package layout is operation, token, record id, data revision, portal. Receive reads the
    /// fields in this order.
    /// </summary>
    private IEnumerator Request(Operation operation, ZDO record, int portal) {
        if (pending.Length != 0) yield break;
        pending = Guid.NewGuid().ToString("N");
        reply = null;
        ZPackage package = new();
        package.Write((int)operation); package.Write(pending);
        package.Write(record.m_uid); package.Write(record.DataRevision); package.Write(portal);
        long server = ZRoutedRpc.instance.GetServerPeerID();
        // On the host the package is rewound and handled directly. Receive stores the reply
        // itself, so the wait below ends at once.
        if (ZNet.instance.IsServer()) { package.SetPos(0); yield return Receive(ZNet.GetUID(), package); }
        else {
            // Pushes the owner's latest copy of the record so the host can reach the revision
            // written above.
            if (record.IsOwner()) ZDOMan.instance.ForceSendZDO(server, record.m_uid);
            rpc.SendPackage(server, package);
        }
        // A timeout leaves reply null, which ReadResult reports as no response. Clearing the token
        // afterwards makes ReceiveReply drop a late answer.
        float deadline = Time.unscaledTime + 10f;
        while (reply == null && Time.unscaledTime < deadline && ZNet.instance != null) yield return null;
        pending = "";
    }

    /// <summary>
    /// Reads the problem string, then the controller id, entry position and entry euler angles.
    /// Each reply is consumed exactly once.
    /// </summary>
    private bool ReadResult(out ZDOID controller, out Vector3 position, out Quaternion rotation) {
        controller = ZDOID.None; position = default; rotation = Quaternion.identity;
        if (reply == null) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No encounter response. Try the altar again."); return false; }
        string problem = reply.ReadString();
        if (problem.Length != 0) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, problem); reply = null; return false; }
        controller = reply.ReadZDOID();
        position = reply.ReadVector3();
        rotation = Quaternion.Euler(reply.ReadVector3());
        reply = null;
        return true;
    }

    private IEnumerator ReceiveReply(long sender, ZPackage package) {
        // Accepts a package only from the server peer and only when its token matches the
        // outstanding request.
        if (ZNet.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID() && package.ReadString() == pending) reply = package;
        yield break;
    }

    /// <summary>
    /// A client sends a Summary with an empty token and forces its controller copy to the host. The
    /// host replies to a Summary only when it fails.
    /// </summary>
    internal void Publish(ZDO controller) {
        if (ZNet.instance.IsServer()) UpdateController(controller);
        else {
            ZPackage package = new();
            package.Write((int)Operation.Summary); package.Write("");
            package.Write(controller.m_uid); package.Write(controller.DataRevision); package.Write(0);
            long server = ZRoutedRpc.instance.GetServerPeerID();
            ZDOMan.instance.ForceSendZDO(server, controller.m_uid);
            rpc.SendPackage(server, package);
        }
    }

    /// <summary>
    /// Reads the fields in the order Request and Publish write them.
    /// </summary>
    private IEnumerator Receive(long sender, ZPackage package) {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
        Operation operation = (Operation)package.ReadInt();
        string request = package.ReadString();
        ZDOID id = package.ReadZDOID();
        uint revision = package.ReadUInt();
        int portal = package.ReadInt();
        ZDO source = ZDOMan.instance.GetZDO(id);
        // Gives the sender's ZDO update up to 3 seconds to catch up to the revision named in the
        // request.
        float deadline = Time.unscaledTime + 3f;
        while (source != null && source.DataRevision < revision && Time.unscaledTime < deadline) yield return null;
        string problem = ""; ZDO controller = null;
        try {
            // Every exception thrown in this block becomes the problem text sent back to the
            // requester.
            if (source == null || !source.IsValid() || source.DataRevision < revision) throw new InvalidOperationException("Encounter state has not arrived. Try again.");
            if (operation == Operation.Summary) {
                // Only the controller's current owner may publish its status. The yield break
                // skips the reply entirely.
                if (EncounterController.IsController(source) && source.GetOwner() == sender) UpdateController(source);
                yield break;
            }
            if (!EncounterController.IsAltar(source)) throw new InvalidOperationException("Invalid encounter altar.");
            // The host's own requests use its local player. Other peers are matched by their
            // character id. The player must be owned by the sender, alive and within 20 m of the
            // altar.
            ZDO player = sender == ZNet.GetUID() ? Player.m_localPlayer?.GetComponent<ZNetView>().GetZDO() : ZDOMan.instance.GetZDO(ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None);
            if (player == null || player.GetOwner() != sender || player.GetBool(ZDOVars.s_dead) || Vector3.Distance(player.GetPosition(), source.GetVec3("VE_AltarPosition", Vector3.zero)) > 20f) throw new InvalidOperationException("Move to the encounter altar and try again.");
            controller = ZDOMan.instance.GetZDO(source.GetZDOID("VE_EncounterController"));
            // A linked controller must share the altar's identity string, or the request fails
            // without touching either record.
            if (controller != null && (!EncounterController.IsController(controller) || controller.GetString("VE_AltarIdentity", "") != source.GetString("VE_AltarIdentity", ""))) throw new InvalidOperationException("The saved encounter link is invalid. Its records were retained.");
            // A repeated Start with a linked controller only refreshes the summary. A controller
            // prepared earlier for this altar is finished rather than created a second time.
            if (operation == Operation.Start) {
                if (controller == null) {
                    controller = Prepared(source, id);
                    if (controller == null) controller = Create(source, player, request);
                    else FinishStart(source, controller);
                }
                WriteSummary(controller);
                goto Reply;
            }
            if (controller == null) throw new InvalidOperationException("The encounter is unavailable. Its saved altar link was retained.");
            if (operation == Operation.Enter) {
                EncounterPlacement.ValidateExisting(controller);
                RoomState state = (RoomState)controller.GetInt("VE_Room_State", 0);
                // Portal indexes run from 0 to Attempts − 1. With Attempts 3 in the Open state,
                // portals 0–2 pass and portal 3 fails. In Recovery only portal 0 passes, whatever
                // the Attempts value.
                if (portal < 0 || (portal != 0 && state == RoomState.Recovery) || portal >= controller.GetInt("VE_Room_Attempts", 0) && state != RoomState.Recovery) throw new InvalidOperationException("This encounter portal is unavailable.");
                if (state != RoomState.Open && state != RoomState.Active && state != RoomState.Recovery) throw new InvalidOperationException("This encounter portal is unavailable.");
                int cleared = controller.GetInt("VE_Room_ClearedRooms", 0);
                int next = controller.GetInt("VE_Room_RoomIndex", 0);
                // The current room is cleared but the next one is not yet entered, so the
                // controller's object is loaded or spawned on the host to prepare it. An Enter
                // that does not take this branch just replies with the stored entry pose.
                if (state == RoomState.Active && cleared > next) {
                    GameObject room = ZNetScene.instance.FindInstance(controller.m_uid) ?? ZNetScene.instance.CreateObject(controller);
                    RoomRun run = room == null ? null : room.GetComponent<RoomRun>();
                    if (run == null || !run.PrepareEntry()) throw new InvalidOperationException("The next room is unavailable" + (run == null || run.NextRoomFailure.Length == 0 ? "." : ": " + run.NextRoomFailure) + " End the encounter at the altar to recover your belongings.");
                    WriteSummary(controller); goto Reply;
                }
            } else if (operation == Operation.Close) {
                EncounterParty party = new();
                party.Refresh(controller, controller.GetString("VE_Room_RunId", ""));
                long playerId = player.GetLong(ZDOVars.s_playerID);
                // Closing is limited to the run's player or a party member with history, unless
                // the state lets anyone close.
                if (!RoomRun.AnyoneCanClose((RoomState)controller.GetInt("VE_Room_State", 0)) && controller.GetLong("VE_Room_Player") != playerId && !party.HasHistory(playerId)) throw new InvalidOperationException("Only encounter participants can close this encounter.");
                // A duplicate close still gets a success reply but starts no second coroutine.
                if (!closing.Add(controller.m_uid)) goto Reply;
                StartCoroutine(CloseEncounter(controller));
            } else throw new InvalidOperationException("Invalid encounter action.");
        } catch (Exception error) { problem = error.GetBaseException().Message; Debug.LogWarning("[Valheim Endgame] Encounter action: " + problem); }
        // The reply holds the token and problem. On success it also holds the controller id and
        // the entry position and rotation read by ReadResult.
        Reply:
        ZPackage response = new(); response.Write(request); response.Write(problem);
        if (problem.Length == 0 && controller != null) { response.Write(controller.m_uid); response.Write(controller.GetVec3("VE_EntryPosition", Vector3.zero)); response.Write(controller.GetVec3("VE_EntryRotation", Vector3.zero)); }
        // The local reply skips its token, just as ReceiveReply does, so both paths leave reply at
        // the same position.
        if (sender == ZNet.GetUID()) { response.SetPos(0); response.ReadString(); reply = response; }
        else rpc.SendPackage(sender, response);
    }

    /// <summary>
    /// Returns the altar's pending controller only if it is valid, marked prepared and points back
    /// to this altar. Otherwise it returns null.
    /// </summary>
    private static ZDO Prepared(ZDO altar, ZDOID altarId) {
        ZDO controller = ZDOMan.instance.GetZDO(altar.GetZDOID("VE_PendingController"));
        return controller != null && controller.IsValid() && EncounterController.IsController(controller) && controller.GetBool("VE_Prepared") && controller.GetZDOID("VE_SourceAltar") == altarId ? controller : null;
    }

    /// <summary>
    /// Only an idle altar, with state 0, whose preparing player is the requester can create a run.
    /// The tablet is loaded from a serialized one-slot inventory, and Single throws unless it holds
    /// exactly one item.
    /// </summary>
    private static ZDO Create(ZDO altar, ZDO player, string operation) {
        if (altar.GetInt("VE_Room_State", 0) != 0 || altar.GetLong("VE_Room_Player") != player.GetLong(ZDOVars.s_playerID)) throw new InvalidOperationException("Only the player preparing this encounter can start it.");
        string state = altar.GetString("VE_Room_Tablet", "");
        if (state.Length == 0) throw new InvalidOperationException("Place a tablet first.");
        Inventory slot = new("Tablet", null, 1, 1); slot.Load(new ZPackage(state));
        Tablet tablet = Tablet.Read(slot.GetAllItems().Single()) ?? throw new InvalidOperationException("Invalid tablet.");
        TabletEffects effects = tablet.Modifiers;
        string theme = tablet.Theme;
        string room = tablet.Room;
        int attempts = tablet.Attempts;
        if (!RoomAssets.HasTheme(theme)) throw new InvalidOperationException("Encounter rooms are unavailable: " + theme);
        EncounterDefinition definition = Plugin.Instance.Catalog.Resolve(tablet) ?? throw new InvalidOperationException("Encounter configuration unavailable.");
        SlsIntegration.ValidateEffects(effects);
        List<ItemDrop.ItemData> offeringItems = RoomRun.SavedOfferings(altar);
        OfferingCatalog offerings = Plugin.Instance.Catalog.Offerings;
        string offeringProblem = EncounterEvents.Problem(offerings, offeringItems, tablet.Tier, EpicLootIntegration.Rarity(slot.GetAllItems().Single()));
        if (offeringProblem != null) throw new InvalidOperationException(offeringProblem);
        // With no offerings the event list stays empty.
        List<EventSnapshot> events = offeringItems.Count == 0 ? new List<EventSnapshot>() : EncounterEvents.Snapshot(offerings, offeringItems);
        EncounterEvents.PrepareEncounter(definition, events);
        if (!EncounterRunner.Validate(definition, out string problem)) throw new InvalidOperationException(problem);
        float radius;
        Vector3 center = EncounterPlacement.Allocate(out radius);
        GameObject created = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_EncounterController"), center, Quaternion.identity);
        ZDO controller = created.GetComponent<ZNetView>().GetZDO();
        // The link is stored before preparation, so a prepared but unfinished controller is found
        // by Prepared on a later Start. A failed preparation clears the link, destroys the object
        // and rethrows.
        altar.SetOwner(ZNet.GetUID()); altar.Set("VE_PendingController", controller.m_uid);
        try {
            controller.Set("VE_EncounterRadius", radius);
            controller.Set("VE_Room_Events", EncounterEvents.Write(events));
            created.GetComponent<RoomRun>().PrepareController(altar, operation, definition, effects, theme, room, attempts);
            controller.Set("VE_Prepared", true);
        } catch { altar.Set("VE_PendingController", ZDOID.None); ZNetScene.instance.Destroy(created); throw; }
        FinishStart(altar, controller);
        return controller;
    }

    /// <summary>
    /// Takes ownership of the altar, links the controller, clears the pending link and the tablet,
    /// then consumes the offerings.
    /// </summary>
    internal static void FinishStart(ZDO altar, ZDO record) {
        altar.SetOwner(ZNet.GetUID());
        altar.Set("VE_EncounterController", record.m_uid);
        altar.Set("VE_PendingController", ZDOID.None);
        altar.Set("VE_Room_Tablet", "");
        RoomRun.ConsumeOfferings(altar);
        EncounterPlacement.Remember(record);
    }

    /// <summary>
    /// Mirrors run status onto the altar. For example, the key "State" copies the int at
    /// VE_Room_State. The altar is left alone if it is missing or linked to a different controller.
    /// </summary>
    private static void WriteSummary(ZDO controller) {
        ZDO altar = ZDOMan.instance.GetZDO(controller.GetZDOID("VE_SourceAltar"));
        if (altar == null || !EncounterController.IsAltar(altar)) return;
        ZDOID existing = altar.GetZDOID("VE_EncounterController");
        if (!existing.IsNone() && existing != controller.m_uid) return;
        altar.SetOwner(ZNet.GetUID()); altar.Set("VE_EncounterController", controller.m_uid);
        foreach (string key in new[] { "State", "Attempts", "TotalAttempts", "Tier", "RoomIndex", "ClosedRooms" }) altar.Set(Prefix + key, controller.GetInt(Prefix + key, 0));
        altar.Set("VE_Room_Boss", controller.GetString("VE_Room_Boss", ""));
        altar.Set("VE_Room_CleanupStatus", controller.GetString("VE_Room_CleanupStatus", ""));
        ZDOMan.instance.ForceSendZDO(altar.m_uid);
    }

    /// <summary>
    /// A Failed or Closing run starts its closure once. Otherwise, once any room is cleared, a
    /// retiring pass starts.
    /// </summary>
    private void UpdateController(ZDO controller) {
        WriteSummary(controller);
        RoomState state = (RoomState)controller.GetInt("VE_Room_State", 0);
        if (state is RoomState.Failed or RoomState.Closing) {
            if (closing.Add(controller.m_uid)) StartCoroutine(CloseEncounter(controller));
            return;
        }
        if (controller.GetInt("VE_Room_ClearedRooms", 0) > 0 && retiring.Add(controller.m_uid)) StartCoroutine(RetireRooms(controller));
    }

    /// <summary>
    /// The id is captured first so the finally block can untrack it even if the controller becomes
    /// invalid.
    /// </summary>
    private IEnumerator RetireRooms(ZDO controller) {
        ZDOID id = controller.m_uid;
        try {
            yield return new WaitForSeconds(5f);
            if (!controller.IsValid() || closing.Contains(controller.m_uid)) yield break;
            // Only rooms up to the current index are checked. With 2 cleared and RoomIndex 1,
            // rooms 0 and 1 are checked, while with 3 cleared and RoomIndex 1 still only two are.
            int count = Mathf.Min(controller.GetInt("VE_Room_ClearedRooms", 0), controller.GetInt("VE_Room_RoomIndex", 0) + 1);
            int closed = controller.GetInt("VE_Room_ClosedRooms", 0);
            for (int index = 0; index < count; index++) {
                // The current room stays open while its state is Starting.
                if (index == controller.GetInt("VE_Room_RoomIndex", 0) && controller.GetInt("VE_Room_State", 0) == (int)RoomState.Starting) continue;
                // Each room has one bit in VE_Room_ClosedRooms, so room 2 uses bit value 4.
                int bit = 1 << index;
                if ((closed & bit) != 0) continue;
                Bounds bounds = RoomLayout.Bounds(controller, index);
                if (RoomCleanup.HasPlayers(bounds)) continue;
                ZDO[] records = RoomCleanup.Records(bounds).Where(record => record.m_uid != controller.m_uid).ToArray();
                bool retry = false;
                foreach (ZDO record in records) {
                    GameObject prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                    // Players, prefabs that cannot be resolved and objects tagged for another run
                    // keep the room open. Tombstones move to the recovery point, and any other
                    // object is removed and triggers a recheck.
                    if (prefab == null || prefab.GetComponent<Player>() != null || (record.GetString("VE_Encounter", "").Length != 0 && record.GetString("VE_Encounter", "") != controller.GetString("VE_Room_RunId", ""))) retry = true;
                    else if (prefab.GetComponent<TombStone>() != null) RoomCleanup.Recover(record, controller.GetVec3("VE_RecoveryPosition", Vector3.zero) + Vector3.up * .2f);
                    else { RoomCleanup.Remove(record); retry = true; }
                }
                if (retry) {
                    yield return new WaitForSeconds(1f);
                    // The room is marked closed only when nothing but the controller remains after
                    // a 1 second wait. Otherwise a later pass retries it.
                    if (RoomCleanup.Records(bounds).Any(record => record.m_uid != controller.m_uid)) continue;
                }
                if (RoomCleanup.HasPlayers(bounds)) continue;
                controller.SetOwner(ZNet.GetUID()); closed |= bit; controller.Set("VE_Room_ClosedRooms", closed); ZDOMan.instance.ForceSendZDO(controller.m_uid);
            }
            WriteSummary(controller);
            // Closure starts once the run is Complete and every room from 0 to RoomIndex has its
            // bit set.
            if (controller.GetInt("VE_Room_State", 0) == (int)RoomState.Complete && Enumerable.Range(0, controller.GetInt("VE_Room_RoomIndex", 0) + 1).All(b => (closed & (1 << b)) != 0) && closing.Add(controller.m_uid)) StartCoroutine(CloseEncounter(controller));
        } finally { retiring.Remove(id); }
    }

    /// <summary>
    /// The return pose is read before the request, falling back to the player's current position
    /// when the altar has none.
    /// </summary>
    private IEnumerator EnterRoutine(ZDO altar, Player player, int portal) {
        Vector3 returnPosition = altar.GetVec3("VE_ReturnPosition", player.transform.position);
        Quaternion returnRotation = Quaternion.Euler(altar.GetVec3("VE_ReturnRotation", Vector3.zero));
        yield return Request(Operation.Enter, altar, portal);
        if (!ReadResult(out ZDOID id, out Vector3 destination, out Quaternion rotation)) yield break;
        if (!player.TeleportTo(destination, rotation, true)) yield break;
        float deadline = Time.unscaledTime + 25f;
        RoomRun run = null;
        // For up to 25 seconds the teleport timer is capped at 7 while the destination room is not
        // ready, which holds the player in the teleport.
        while (player != null && player.IsTeleporting() && Time.unscaledTime < deadline) {
            run = RoomRun.Loaded.FirstOrDefault(candidate => candidate.NetworkId == id);
            if (run == null || !run.DestinationReady || !run.ContainsActiveRoom(destination)) player.m_teleportTimer = Mathf.Min(player.m_teleportTimer, 7f);
            yield return null;
        }
        // Admission happens only if the player arrived within 4 m of a ready, active room and is
        // alive. Any other outcome sends the player back to the altar.
        if (run != null && run.DestinationReady && run.ContainsActiveRoom(destination) && player != null && !player.IsDead() && !player.IsTeleporting() && Vector3.Distance(player.transform.position, destination) < 4f) { bool admitted = false; yield return run.Admit(player, success => admitted = success); if (admitted) yield break; }
        if (player != null) {
            player.m_teleporting = false;
            player.m_teleportCooldown = 2f;
            player.TeleportTo(returnPosition, returnRotation, true);
            player.Message(MessageHud.MessageType.Center, "Room loading failed. Returning to the altar.");
        }
    }

    /// <summary>
    /// Marks the run Closing and publishes it. Cleanup is then retried once per second for up to 30
    /// seconds, and a thrown error stops the loop at once.
    /// </summary>
    private IEnumerator CloseEncounter(ZDO controller) {
        ZDOID id = controller.m_uid;
        try {
        controller.SetOwner(ZNet.GetUID());
        controller.Set("VE_Room_State", (int)RoomState.Closing);
        ZDOMan.instance.ForceSendZDO(controller.m_uid);
        WriteSummary(controller);
        float deadline = Time.unscaledTime + 30f;
        string blocked = "";
        while (controller.IsValid() && Time.unscaledTime < deadline) {
            try { blocked = CleanupEncounter(controller); }
            catch (Exception error) { blocked = "Cleanup failed: " + error.GetBaseException().Message; Debug.LogWarning("[Valheim Endgame] " + blocked); break; }
            if (blocked.Length == 0) {
                ZDO altar = ZDOMan.instance.GetZDO(controller.GetZDOID("VE_SourceAltar"));
                if (altar == null) { blocked = "Source altar is unavailable."; break; }
                altar.SetOwner(ZNet.GetUID());
                // The altar is flagged before the controller is removed. FinishClosure runs only
                // after the record is gone, within 3 seconds.
                altar.Set("VE_ClosureReady", true);
                RoomCleanup.Remove(controller);
                float removalDeadline = Time.unscaledTime + 3f;
                while (ZDOMan.instance.GetZDO(id) != null && Time.unscaledTime < removalDeadline) yield return null;
                if (ZDOMan.instance.GetZDO(id) != null) { blocked = "Waiting for controller removal."; break; }
                EncounterController.FinishClosure(altar);
                yield break;
            }
            yield return new WaitForSeconds(1f);
        }
        // A closure that is still blocked leaves the run Failed, with a status the altar shows
        // for a retry.
        if (controller.IsValid()) {
            string occupants = string.Join(", ", Enumerable.Range(0, controller.GetInt("VE_Room_RoomIndex", 0) + 1).Select(index => RoomCleanup.Occupant(RoomLayout.Bounds(controller, index))).Where(name => name != null).Distinct());
            Debug.LogWarning("[Valheim Endgame] Encounter closure stopped: " + blocked + (occupants.Length == 0 ? "" : " Players inside: " + occupants + "."));
            controller.SetOwner(ZNet.GetUID());
            controller.Set("VE_Room_State", (int)RoomState.Failed);
            controller.Set("VE_Room_CleanupStatus", blocked + " Retry closure at the altar.");
            WriteSummary(controller); ZDOMan.instance.ForceSendZDO(controller.m_uid);
        }
        } finally { closing.Remove(id); }
    }

    /// <summary>
    /// Returns an empty string when the encounter is fully cleaned up, or otherwise the reason for
    /// waiting.
    /// </summary>
    private static string CleanupEncounter(ZDO controller) {
        string encounter = controller.GetString("VE_Room_RunId", "");
        // A completed run keeps waiting until the leaderboard confirms its result was recorded.
        if (controller.GetLong("VE_Room_CompletedAt", 0L) != 0L && LeaderboardService.Instance?.EnsureRecorded(controller.m_uid, encounter) != true) return "Waiting for the completed encounter receipt.";
        int rooms = controller.GetInt("VE_Room_RoomIndex", 0) + 1;
        Bounds[] bounds = Enumerable.Range(0, rooms).Select(index => RoomLayout.Bounds(controller, index)).ToArray();
        if (bounds.Any(RoomCleanup.HasPlayers)) return "Waiting for players to leave.";
        Vector3 recovery = controller.GetVec3("VE_RecoveryPosition", Vector3.zero);
        // A zero recovery point, or one inside any room, would leave recovered items in space
        // about to be cleared.
        if (recovery == Vector3.zero || bounds.Any(bound => bound.Contains(recovery))) return "Invalid recovery position.";
        // Gathers records inside any room plus objects tagged with this run, without the
        // controller and without duplicates.
        ZDO[] owned = bounds.SelectMany(RoomCleanup.Records).Concat(EncounterObjects.Records(encounter)).Where(record => record.m_uid != controller.m_uid).Distinct().ToArray();
        string retry = "";
        foreach (ZDO record in owned) {
            string owner = record.GetString("VE_Encounter", "");
            if (owner.Length != 0 && owner != encounter) retry = "Another encounter overlaps the room.";
            else {
                RoomCleanup.Action action = RoomCleanup.Classify(ZNetScene.instance.GetPrefab(record.GetPrefab()));
                if (action == RoomCleanup.Action.Player) continue;
                if (action == RoomCleanup.Action.Recover) {
                    int count = controller.GetInt("VE_Room_RecoveredCount", 0);
                    // Recovered items spread on a golden-angle spiral. Count 5 gives an angle of
                    // 12.0 rad and a distance of 0.4·√5 ≈ 0.89 m at a height of 0.2. Count 100
                    // returns to the center one layer higher, at 0.4, because of the modulo and
                    // the integer division.
                    float angle = count * 2.399963f;
                    float distance = .4f * Mathf.Sqrt(count % 100);
                    RoomCleanup.Recover(record, recovery + new Vector3(Mathf.Cos(angle) * distance, .2f + count / 100 * .2f, Mathf.Sin(angle) * distance));
                    controller.Set("VE_Room_RecoveredCount", count + 1);
                } else if (action == RoomCleanup.Action.Remove) {
                    RoomCleanup.Remove(record);
                    if (retry.Length == 0) retry = "Waiting for object removal.";
                } else retry = "Unrecognized room object retained for recovery.";
            }
        }
        return retry;
    }
}
