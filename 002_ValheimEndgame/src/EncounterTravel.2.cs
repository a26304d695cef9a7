/*
 * Runs encounter actions at an altar as a request and reply over one custom RPC. The client sends
 * an operation, a fresh request id, the altar ZDO id with its data revision, and a portal index,
 * then waits up to ten seconds for the matching reply. The server checks the player and altar,
 * creates or resolves the linked controller ZDO, and answers with an error or the controller id
 * and entry pose. A host runs the same handler in-process. The server also mirrors controller
 * progress onto the altar, retires cleared rooms and drives closure until the controller is
 * removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class EncounterTravel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so callers can reach the component only after it has woken.
        /// </summary>
        internal static EncounterTravel Instance { get; private set; }
        private Jotunn.Entities.CustomRPC rpc;
        /// <summary>
        /// Id of the one in-flight request, or empty when idle. Every public entry point refuses to
        /// start while it is non-empty, so a player has at most one request outstanding.
        /// </summary>
        private string pending = "";
        /// <summary>
        /// Reply to the pending request, positioned just after the request id, so ReadResult starts
        /// at the error string. Null means no answer yet.
        /// </summary>
        private ZPackage reply;
        /// <summary>
        /// Controllers with a running CloseEncounter coroutine. Add returning false stops a second
        /// closure from starting for the same controller.
        /// </summary>
        private readonly HashSet<ZDOID> closing = new HashSet<ZDOID>();
        /// <summary>
        /// Controllers with a running RetireRooms coroutine, guarded the same way as closing.
        /// </summary>
        private readonly HashSet<ZDOID> retiring = new HashSet<ZDOID>();

        private enum Operation { Start, Enter, Close, Summary }
        /// <summary>
        /// Key prefix shared by the per-room integers that WriteSummary copies from controller to
        /// altar.
        /// </summary>
        private const string Prefix = "VE_Room_";

        /// <summary>
        /// Receive is registered as the server-side handler and ReceiveReply as the client-side
        /// one. A package sent to the server peer therefore lands in Receive, and a response sent
        /// back lands in ReceiveReply.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            rpc = NetworkManager.Instance.AddRPC(
                "EncounterAction",
                Receive,
                ReceiveReply);
        }

        /// <summary>
        /// Drops every running request and job at once. The sets are cleared here as well as
        /// stopping the coroutines, so a later UpdateController or Close can start those jobs
        /// again.
        /// </summary>
        internal void CancelOperations()
        {
            StopAllCoroutines();
            pending = "";
            reply = null;
            closing.Clear();
            retiring.Clear();
        }

        /// <summary>
        /// Asks the server to create or reuse the altar's controller. On success it plays the
        /// opening sound and prompts the player to enter a portal; failures are reported by
        /// ReadResult.
        /// </summary>
        internal IEnumerator StartEncounter(RoomRun altar, Player player)
        {
            // Exits silently while another request is pending, so no failure message is shown.
            if (pending.Length != 0) yield break;
            yield return Request(Operation.Start, altar.SavedData, 0);
            if (ReadResult(out _, out _, out _))
            {
                RoomPortalAssets.PlayOpeningSound(altar.transform.position);
                player.Message(MessageHud.MessageType.Center,
                    "Encounter ready. Enter a portal.");
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper. The pending check here only avoids starting a coroutine that
        /// Request would abandon anyway.
        /// </summary>
        internal void Enter(RoomRun altar, Player player, int portal)
        {
            if (pending.Length == 0)
                StartCoroutine(EnterRoutine(altar.SavedData, player, portal));
        }

        internal void Close(RoomRun altar, Player player)
        {
            if (pending.Length == 0) StartCoroutine(CloseRoutine(altar.SavedData));
        }

        /// <summary>
        /// The reply is read only to show an error or a missing response. On success the server has
        /// already started closure itself.
        /// </summary>
        private IEnumerator CloseRoutine(ZDO altar)
        {
            yield return Request(Operation.Close, altar, 0);
            ReadResult(out _, out _, out _);
        }

        /// <summary>
        /// Sends one request and waits for its reply, leaving the result in reply for ReadResult.
        /// The package layout is operation, request id, ZDO id, data revision, portal, which is
        /// exactly the order Receive reads it.
        /// </summary>
        private IEnumerator Request(Operation operation, ZDO record, int portal)
        {
            if (pending.Length != 0) yield break;
            // A new id per request lets ReceiveReply discard late replies to an earlier request
            // that timed out.
            pending = Guid.NewGuid().ToString("N");
            reply = null;
            ZPackage package = new ZPackage();
            package.Write((int)operation);
            package.Write(pending);
            package.Write(record.m_uid);
            package.Write(record.DataRevision);
            package.Write(portal);
            long server = ZRoutedRpc.instance.GetServerPeerID();
            if (ZNet.instance.IsServer())
            {
                package.SetPos(0);
                // Writing moved the read position to the end, so it is reset before the in-process
                // handler reads the same package.
                yield return Receive(ZNet.GetUID(), package);
            }
            else
            {
                // Pushing the owned ZDO first lets the server see the revision written into the
                // package. Receive waits up to three seconds for that revision to arrive.
                if (record.IsOwner())
                    ZDOMan.instance.ForceSendZDO(server, record.m_uid);
                rpc.SendPackage(server, package);
            }
            // Unscaled time keeps the ten-second wait independent of game time scale. The loop
            // also ends if the network shuts down, and reply then stays null.
            float deadline = Time.unscaledTime + 10f;
            while (reply == null && Time.unscaledTime < deadline &&
                   ZNet.instance != null)
                yield return null;
            // Cleared on success and on timeout alike, so a lost reply never blocks later
            // requests.
            pending = "";
        }

        /// <summary>
        /// Consumes reply and resets it to null. On failure the outputs keep their defaults (no id,
        /// origin, identity rotation) and the player gets a centre message.
        /// </summary>
        private bool ReadResult(out ZDOID controller, out Vector3 position,
            out Quaternion rotation)
        {
            controller = ZDOID.None;
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (reply == null)
            {
                Player.m_localPlayer?
                    .Message(MessageHud.MessageType.Center,
                        "No encounter response. Try the altar again.");
                return false;
            }
            // An empty error string marks success. Only then do the controller id, entry position
            // and entry rotation follow.
            string error = reply.ReadString();
            if (error.Length != 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, error);
                reply = null;
                return false;
            }
            controller = reply.ReadZDOID();
            position = reply.ReadVector3();
            // The server sends the rotation as Euler angles, so it is converted back here.
            rotation = Quaternion.Euler(reply.ReadVector3());
            reply = null;
            return true;
        }

        /// <summary>
        /// Accepts a package only from the server peer and only when its leading request id equals
        /// the pending one. Reading that id leaves the package positioned at the error string.
        /// </summary>
        private IEnumerator ReceiveReply(long sender, ZPackage package)
        {
            if (ZNet.instance != null &&
                sender == ZRoutedRpc.instance.GetServerPeerID() &&
                package.ReadString() == pending)
                reply = package;
            yield break;
        }

        /// <summary>
        /// Asks the server to react to a changed controller: mirror it onto the altar and start
        /// retiring or closing. A host does this directly; a client sends a Summary package.
        /// </summary>
        internal void Publish(ZDO controller)
        {
            if (ZNet.instance.IsServer())
            {
                UpdateController(controller);
                return;
            }
            // Uses the same layout as Request, with an empty request id and portal 0. Receive
            // answers Summary without any reply, so nothing waits for one.
            ZPackage package = new ZPackage();
            package.Write((int)Operation.Summary);
            package.Write("");
            package.Write(controller.m_uid);
            package.Write(controller.DataRevision);
            package.Write(0);
            long server = ZRoutedRpc.instance.GetServerPeerID();
            // The server applies the summary only once the sent revision is present, so the
            // controller state is pushed ahead of the RPC.
            ZDOMan.instance.ForceSendZDO(server, controller.m_uid);
            rpc.SendPackage(server, package);
        }

        /// <summary>
        /// Server-side handler for all four operations. Any failure becomes an exception whose base
        /// message is sent back as the error string. Summary returns early without a response;
        /// every other operation answers the sender exactly once.
        /// </summary>
        private IEnumerator Receive(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
            Operation operation = (Operation)package.ReadInt();
            string request = package.ReadString();
            ZDOID id = package.ReadZDOID();
            uint revision = package.ReadUInt();
            int portal = package.ReadInt();
            ZDO source = ZDOMan.instance.GetZDO(id);
            // Waits up to three seconds for the sender's forced ZDO update. A revision still
            // behind after that is rejected below rather than acted on with stale data.
            float deadline = Time.unscaledTime + 3f;
            while (source != null && source.DataRevision < revision &&
                   Time.unscaledTime < deadline) yield return null;
            string error = "";
            ZDO created = null;
            try
            {
                if (source == null || !source.IsValid() ||
                    source.DataRevision < revision)
                    throw new InvalidOperationException(
                        "Encounter state has not arrived. Try again.");
                // A summary is accepted only for a controller the sending peer currently owns.
                // Anything else is dropped without an error.
                if (operation == Operation.Summary)
                {
                    if (EncounterController.IsController(source) &&
                        source.GetOwner() == sender)
                        UpdateController(source);
                    yield break;
                }
                if (!EncounterController.IsAltar(source))
                    throw new InvalidOperationException("Invalid encounter altar.");
                // On a host the sender is the local peer, whose player ZDO comes from the local
                // player. A remote sender is resolved through its peer's character id.
                ZDO player = sender == ZNet.GetUID()
                    ? Player.m_localPlayer?.GetComponent<ZNetView>().GetZDO()
                    : ZDOMan.instance.GetZDO(ZNet.instance.GetPeer(sender)
                        ?.m_characterID ?? ZDOID.None);
                // The sender must own a living player within 20 units of the altar's stored
                // position. For example, a player 25 units away is told to move closer.
                if (player == null || player.GetOwner() != sender ||
                    player.GetBool(ZDOVars.s_dead, false) ||
                    Vector3.Distance(player.GetPosition(),
                        source.GetVec3("VE_AltarPosition", Vector3.zero)) > 20f)
                    throw new InvalidOperationException(
                        "Move to the encounter altar and try again.");
                // The altar's saved link may point to a ZDO that no longer exists, which leaves
                // created null.
                created = ZDOMan.instance.GetZDO(
                    source.GetZDOID("VE_EncounterController"));
                // A link whose target is not a controller, or whose altar identity differs, is
                // refused. Nothing is deleted in that case.
                if (created != null && (!EncounterController.IsController(created) ||
                    created.GetString("VE_AltarIdentity", "") !=
                    source.GetString("VE_AltarIdentity", "")))
                    throw new InvalidOperationException(
                        "The saved encounter link is invalid. Its records were retained.");
                if (operation == Operation.Start)
                {
                    // With no link, a prepared controller that names this altar as its source is
                    // reused. This covers a controller that was prepared but whose link was never
                    // stored on the altar.
                    if (created == null)
                        created = ZDOMan.instance.m_objectsByID.Values
                            .FirstOrDefault(record => EncounterController
                                .IsController(record) &&
                                record.GetBool("VE_Prepared", false) &&
                                record.GetZDOID("VE_SourceAltar") == id);
                    // The request id is passed on to PrepareController as its operation argument.
                    if (created == null) created = Create(source, player, request);
                    WriteSummary(created);
                }
                else if (created == null)
                    throw new InvalidOperationException(
                        "The encounter is unavailable. Its saved altar link was retained.");
                else if (operation == Operation.Enter)
                {
                    EncounterPlacement.ValidateExisting(created);
                    RoomState state = (RoomState)created.GetInt("VE_Room_State", 0);
                    // Valid portals are 0 to Attempts - 1 in Open or Active state, and only portal
                    // 0 in Recovery. Any other state is refused. For example, with Attempts 3 in
                    // state Open, portal 3 is rejected, while in Recovery portal 1 is rejected.
                    if (portal < 0 || state == RoomState.Recovery && portal != 0 ||
                        portal >= created.GetInt("VE_Room_Attempts", 0) &&
                        state != RoomState.Recovery ||
                        state != RoomState.Open && state != RoomState.Active &&
                        state != RoomState.Recovery)
                        throw new InvalidOperationException(
                            "This encounter portal is unavailable.");
                    // More cleared rooms than the current room index means the current room is
                    // done. The next room must be prepared before the entry pose sent back is
                    // meaningful.
                    if (state == RoomState.Active &&
                        created.GetInt("VE_Room_ClearedRooms", 0) >
                            created.GetInt("VE_Room_RoomIndex", 0))
                    {
                        // The controller object may not be loaded on the server, so it is
                        // instantiated from its ZDO when no instance is found.
                        GameObject run = ZNetScene.instance.FindInstance(created.m_uid) ??
                            ZNetScene.instance.CreateObject(created);
                        if (run == null || !run.GetComponent<RoomRun>().PrepareEntry())
                            throw new InvalidOperationException(
                                "The next room is unavailable. The encounter was retained.");
                        WriteSummary(created);
                    }
                }
                else if (operation == Operation.Close)
                {
                    // Participation counts either as the player recorded on the controller or as a
                    // player in the party's history for this run.
                    EncounterParty party = new EncounterParty();
                    party.Refresh(created,
                        created.GetString("VE_Room_RunId", ""));
                    if (created.GetLong("VE_Room_Player", 0L) !=
                            player.GetLong(ZDOVars.s_playerID, 0L) &&
                        !party.HasHistory(player.GetLong(ZDOVars.s_playerID, 0L)))
                        throw new InvalidOperationException(
                            "Only encounter participants can close this encounter.");
                    // Closure runs asynchronously. The reply only confirms that it was started or
                    // was already running.
                    if (closing.Add(created.m_uid))
                        StartCoroutine(CloseEncounter(created));
                }
                else
                    throw new InvalidOperationException("Invalid encounter action.");
            }
            catch (Exception exception)
            {
                // The base exception is used so that a wrapped failure still shows the innermost
                // message.
                error = exception.GetBaseException().Message;
                Debug.LogWarning("[Valheim Endgame] Encounter action: " + error);
            }
            ZPackage response = new ZPackage();
            response.Write(request);
            response.Write(error);
            // Successful Start, Enter and Close replies carry the controller id and its stored
            // entry position and Euler rotation. An error reply carries only the request id and
            // message.
            if (error.Length == 0 && created != null)
            {
                response.Write(created.m_uid);
                response.Write(created.GetVec3("VE_EntryPosition", Vector3.zero));
                response.Write(created.GetVec3("VE_EntryRotation", Vector3.zero));
            }
            // The in-process path skips the request id itself, matching the read that ReceiveReply
            // performs on a remote reply.
            if (sender == ZNet.GetUID())
            {
                response.SetPos(0);
                response.ReadString();
                reply = response;
            }
            else
                rpc.SendPackage(sender, response);
        }

        /// <summary>
        /// Builds a new controller from the tablet stored on the altar. The altar must be unstarted
        /// (state 0) and prepared by the requesting player, and the tablet must fit the altar, the
        /// catalog, the room themes and the effect checks. Every check runs before anything is
        /// spawned.
        /// </summary>
        private static ZDO Create(ZDO altar, ZDO player, string operation)
        {
            if (altar.GetInt("VE_Room_State", 0) != 0 ||
                altar.GetLong("VE_Room_Player", 0L) != player.GetLong(ZDOVars.s_playerID, 0L))
                throw new InvalidOperationException(
                    "Only the player preparing this encounter can start it.");
            string storedTablet = altar.GetString("VE_Room_Tablet", "");
            if (storedTablet.Length == 0)
                throw new InvalidOperationException("Place a tablet first.");
            // The tablet is stored as a serialized inventory. It is loaded into a 1x1 inventory,
            // and Single throws unless exactly one item comes back.
            Inventory temporary = new Inventory("Tablet", null, 1, 1);
            temporary.Load(new ZPackage(storedTablet));
            Tablet tablet = Tablet.Read(temporary.GetAllItems().Single()) ??
                throw new InvalidOperationException("Invalid tablet.");
            EventCatalog events = Plugin.Instance.Catalog;
            if (!events.Accepts(altar, tablet))
                throw new InvalidOperationException(
                    "This tablet cannot be used at this altar.");
            // Each attempt needs its own portal position. For example, a tablet with 4 attempts on
            // an altar with capacity 3 is refused.
            if (tablet.Attempts > altar.GetInt("VE_PortalCapacity", 0))
                throw new InvalidOperationException(
                    "The altar has too few portal positions.");
            EventDefinition encounter = events.Resolve(tablet) ??
                throw new InvalidOperationException("Encounter configuration unavailable.");
            TabletEffects modifiers = tablet.Modifiers;
            string theme = tablet.Theme;
            string style = tablet.Room;
            int attempts = tablet.Attempts;
            if (!RoomAssets.HasTheme(theme))
                throw new InvalidOperationException("Encounter rooms are unavailable: " + theme);
            if (!EncounterRunner.Validate(encounter, out string errors))
                throw new InvalidOperationException(errors);
            SlsIntegration.ValidateEffects(modifiers);
            // The controller is spawned at an allocated centre, turned to match the altar's stored
            // rotation.
            Vector3 center = EncounterPlacement.Allocate(out float footprint);
            GameObject run = UnityEngine.Object.Instantiate(
                PrefabManager.Instance.GetPrefab("VE_EncounterController"),
                center,
                Quaternion.Euler(altar.GetVec3("VE_AltarRotation", Vector3.zero)));
            ZDO controller = run.GetComponent<ZNetView>().GetZDO();
            // VE_Prepared is set only after PrepareController succeeds, so the reuse search in
            // Receive never picks a half-built controller.
            try
            {
                controller.Set("VE_EncounterRadius", footprint);
                run.GetComponent<RoomRun>().PrepareController(altar, operation,
                    encounter, modifiers, theme, style, attempts);
                controller.Set("VE_Prepared", true);
            }
            catch
            {
                // A failed preparation destroys the spawned object, so no orphan controller stays
                // in the world.
                ZNetScene.instance.Destroy(run);
                throw;
            }
            // The server takes ownership before writing, then links the controller and clears the
            // tablet so it cannot start a second encounter.
            altar.SetOwner(ZNet.GetUID());
            altar.Set("VE_EncounterController", controller.m_uid);
            altar.Set("VE_Room_Tablet", "");
            EncounterPlacement.Remember(controller);
            return controller;
        }

        /// <summary>
        /// Copies the controller's room counters and cleanup status onto its source altar and
        /// pushes the altar out. It does nothing when the altar is missing or already linked to a
        /// different controller.
        /// </summary>
        private static void WriteSummary(ZDO controller)
        {
            ZDO altar = ZDOMan.instance.GetZDO(controller.GetZDOID("VE_SourceAltar"));
            if (altar == null || !EncounterController.IsAltar(altar))
                return;
            ZDOID linked = altar.GetZDOID("VE_EncounterController");
            if (!linked.IsNone() && linked != controller.m_uid)
                return;
            altar.SetOwner(ZNet.GetUID());
            altar.Set("VE_EncounterController", controller.m_uid);
            // Each key is copied under the same prefixed name, so the altar reads the same values
            // as the controller.
            foreach (string name in new[]
            {
                "State", "Attempts", "TotalAttempts", "Tier", "RoomIndex", "ClosedRooms"
            })
                altar.Set(Prefix + name,
                    controller.GetInt(Prefix + name, 0));
            altar.Set("VE_Room_CleanupStatus",
                controller.GetString("VE_Room_CleanupStatus", ""));
            ZDOMan.instance.ForceSendZDO(altar.m_uid);
        }

        /// <summary>
        /// Mirrors the controller onto the altar, then starts at most one background job. A Failed
        /// or Closing controller is closed; otherwise any cleared room starts retirement.
        /// </summary>
        private void UpdateController(ZDO controller)
        {
            WriteSummary(controller);
            RoomState state = (RoomState)controller.GetInt("VE_Room_State", 0);
            if (state == RoomState.Failed || state == RoomState.Closing)
            {
                if (closing.Add(controller.m_uid))
                    StartCoroutine(CloseEncounter(controller));
            }
            else if (controller.GetInt("VE_Room_ClearedRooms", 0) > 0 &&
                     retiring.Add(controller.m_uid))
                StartCoroutine(RetireRooms(controller));
        }

        /// <summary>
        /// Empties and marks closed each cleared room that has no players, keeping one bit per room
        /// index in VE_Room_ClosedRooms. When the run is Completed and all rooms are closed, it
        /// starts closure.
        /// </summary>
        private IEnumerator RetireRooms(ZDO controller)
        {
            ZDOID id = controller.m_uid;
            try
            {
                // The delay gives the room time to settle before cleanup. A closure started
                // meanwhile takes over and this job stops.
                yield return new WaitForSeconds(5f);
                if (!controller.IsValid() || closing.Contains(controller.m_uid))
                    yield break;
                // Only rooms up to the current index can be cleared. For example, with
                // ClearedRooms 2 and RoomIndex 1, rooms 0 and 1 are checked.
                int count = Mathf.Min(
                    controller.GetInt("VE_Room_ClearedRooms", 0),
                    controller.GetInt("VE_Room_RoomIndex", 0) + 1);
                int closedRooms = controller.GetInt("VE_Room_ClosedRooms", 0);
                for (int index = 0; index < count; index++)
                {
                    // While in Start state the current room is not handled here.
                    if (index == controller.GetInt("VE_Room_RoomIndex", 0) &&
                        controller.GetInt("VE_Room_State", 0) == (int)RoomState.Start)
                        continue;
                    int bit = 1 << index;
                    if ((closedRooms & bit) != 0) continue;
                    Bounds bounds = RoomLayout.Bounds(controller, index);
                    if (bounds.size == Vector3.zero ||
                        RoomCleanup.HasPlayers(bounds)) continue;
                    ZDO[] records = RoomCleanup.Records(bounds)
                        .Where(record => record.m_uid != controller.m_uid).ToArray();
                    // This local is separate from the request field of the same name. It marks
                    // that something in the room was kept or still has to disappear.
                    bool pending = false;
                    foreach (ZDO record in records)
                    {
                        GameObject prefab =
                            ZNetScene.instance.GetPrefab(record.GetPrefab());
                        // Players, unknown prefabs and objects tagged with another run are kept.
                        // The room then cannot be marked closed on this pass.
                        if (prefab == null || prefab.GetComponent<Player>() != null ||
                            record.GetString("VE_Encounter", "").Length != 0 &&
                            record.GetString("VE_Encounter", "") !=
                                controller.GetString("VE_Room_RunId", ""))
                        {
                            pending = true;
                            continue;
                        }
                        // Tombstones are moved to the recovery point instead of being deleted.
                        if (prefab.GetComponent<TombStone>() != null)
                            RoomCleanup.Recover(record,
                                controller.GetVec3("VE_RecoveryPosition", Vector3.zero) +
                                Vector3.up * 0.2f, parkPosition: true);
                        else
                        {
                            RoomCleanup.Remove(record);
                            pending = true;
                        }
                    }
                    // After removals the room is checked again a second later. Any record left
                    // other than the controller keeps the room open for a later pass.
                    if (pending)
                    {
                        yield return new WaitForSeconds(1f);
                        if (RoomCleanup.Records(bounds)
                            .Any(record => record.m_uid != controller.m_uid))
                            continue;
                    }
                    // Players are checked again because one may have entered during the wait.
                    if (RoomCleanup.HasPlayers(bounds)) continue;
                    controller.SetOwner(ZNet.GetUID());
                    closedRooms |= bit;
                    controller.Set("VE_Room_ClosedRooms", closedRooms);
                    ZDOMan.instance.ForceSendZDO(controller.m_uid);
                }
                WriteSummary(controller);
                // Room indices 0 through RoomIndex must all have their bit set. For example,
                // RoomIndex 2 needs closedRooms to contain 0b111.
                if (controller.GetInt("VE_Room_State", 0) ==
                        (int)RoomState.Completed &&
                    Enumerable.Range(0, controller.GetInt("VE_Room_RoomIndex", 0) + 1)
                        .All(index => (closedRooms & (1 << index)) != 0) &&
                    closing.Add(controller.m_uid))
                    StartCoroutine(CloseEncounter(controller));
            }
            finally
            {
                // Runs even when the coroutine exits early, so the controller can be retired again
                // on a later summary.
                retiring.Remove(id);
            }
        }

        /// <summary>
        /// Teleports the player to the entry pose from the server. If the room never loads, or
        /// admission fails, the player is sent back to the altar's return pose.
        /// </summary>
        private IEnumerator EnterRoutine(ZDO altar, Player player, int portal)
        {
            // The return pose is read before the request. If the altar stores no return position,
            // the player's current spot is used.
            Vector3 returnPosition = altar.GetVec3("VE_ReturnPosition",
                player.transform.position);
            Quaternion returnRotation = Quaternion.Euler(
                altar.GetVec3("VE_ReturnRotation", Vector3.zero));
            yield return Request(Operation.Enter, altar, portal);
            if (!ReadResult(out ZDOID id, out Vector3 destination,
                out Quaternion rotation)) yield break;
            if (!player.TeleportTo(destination, rotation, true)) yield break;
            // Loading is bounded at 25 seconds of unscaled time. The loop ends earlier once the
            // teleport finishes.
            float deadline = Time.unscaledTime + 25f;
            RoomRun run = null;
            while (player != null && player.IsTeleporting() &&
                   Time.unscaledTime < deadline)
            {
                run = RoomRun.Loaded.FirstOrDefault(
                    candidate => candidate.NetworkId == id);
                // A long transition is the ordinary load path. Keep it alive
                // until the destination exists and actually contains the arrival.
                if (run == null || !run.DestinationReady ||
                    !run.ContainsActiveRoom(destination))
                    player.m_teleportTimer = Mathf.Min(
                        player.m_teleportTimer, 7f);
                yield return null;
            }
            // Admission is tried only if the room is ready, holds the destination, and the player
            // is alive, has arrived and stands within 4 units of it.
            if (run != null && run.DestinationReady &&
                run.ContainsActiveRoom(destination) && player != null &&
                !player.IsDead() && !player.IsTeleporting() &&
                Vector3.Distance(player.transform.position, destination) < 4f)
            {
                bool admitted = false;
                yield return run.Admit(player, success => admitted = success);
                if (admitted) yield break;
            }
            // Any failed path ends the teleport state with a short cooldown before sending the
            // player back.
            if (player != null)
            {
                player.m_teleporting = false;
                player.m_teleportCooldown = 2f;
                player.TeleportTo(returnPosition, returnRotation, true);
                player.Message(MessageHud.MessageType.Center,
                    "Room loading failed. Returning to the altar.");
            }
        }

        /// <summary>
        /// Marks the controller Closing and retries cleanup once a second for up to 30 seconds.
        /// When the rooms are clear it flags the altar, removes the controller and waits for the
        /// removal before FinishClosure. If it gives up while the controller still exists, the
        /// controller is set to Failed with the blocking reason.
        /// </summary>
        private IEnumerator CloseEncounter(ZDO controller)
        {
            ZDOID id = controller.m_uid;
            try
            {
                // The server takes ownership so that its state writes are the ones other peers
                // receive.
                controller.SetOwner(ZNet.GetUID());
                controller.Set("VE_Room_State", (int)RoomState.Closing);
                ZDOMan.instance.ForceSendZDO(controller.m_uid);
                WriteSummary(controller);
                float deadline = Time.unscaledTime + 30f;
                string blocked = "";
                while (controller.IsValid() && Time.unscaledTime < deadline)
                {
                    // A thrown cleanup error is final for this attempt. It ends the loop and is
                    // recorded as the failure reason.
                    try { blocked = CleanupEncounter(controller); }
                    catch (Exception exception)
                    {
                        blocked = "Cleanup failed: " + exception.GetBaseException().Message;
                        Debug.LogWarning("[Valheim Endgame] " + blocked);
                        break;
                    }
                    if (blocked.Length == 0)
                    {
                        ZDO altar = ZDOMan.instance.GetZDO(
                            controller.GetZDOID("VE_SourceAltar"));
                        if (altar == null)
                        {
                            blocked = "Source altar is unavailable.";
                            break;
                        }
                        altar.SetOwner(ZNet.GetUID());
                        // The altar is flagged before the controller is removed. If the removal
                        // wait below runs out, the loop ends and the closure is not finished.
                        altar.Set("VE_ClosureReady", true);
                        RoomCleanup.Remove(controller);
                        // Removal is confirmed by the ZDO disappearing, waiting at most three
                        // seconds.
                        float removalDeadline = Time.unscaledTime + 3f;
                        while (ZDOMan.instance.GetZDO(id) != null &&
                               Time.unscaledTime < removalDeadline) yield return null;
                        if (ZDOMan.instance.GetZDO(id) != null)
                        {
                            blocked = "Waiting for controller removal.";
                            break;
                        }
                        EncounterController.FinishClosure(altar);
                        yield break;
                    }
                    yield return new WaitForSeconds(1f);
                }
                // This is skipped when the controller was removed. Otherwise it is marked Failed
                // with a status that asks the player to retry at the altar.
                if (controller.IsValid())
                {
                    controller.SetOwner(ZNet.GetUID());
                    controller.Set("VE_Room_State", (int)RoomState.Failed);
                    controller.Set("VE_Room_CleanupStatus",
                        blocked + " Retry closure at the altar.");
                    WriteSummary(controller);
                    ZDOMan.instance.ForceSendZDO(controller.m_uid);
                }
            }
            finally
            {
                // Lets a later Close or summary start another attempt.
                closing.Remove(id);
            }
        }

        /// <summary>
        /// Runs one cleanup pass and returns an empty string only when nothing blocks closure.
        /// Otherwise it returns the last blocking reason found.
        /// </summary>
        private static string CleanupEncounter(ZDO controller)
        {
            string run = controller.GetString("VE_Room_RunId", "");
            // A completed run must first be confirmed by the leaderboard service. A missing
            // service counts as not confirmed.
            if (controller.GetLong("VE_Room_CompletedAt", 0L) != 0L &&
                LeaderboardService.Instance?.EnsureRecorded(
                    controller.m_uid, run) != true)
                return "Waiting for the completed encounter receipt.";
            // Rooms 0 through RoomIndex are covered, for example three rooms when RoomIndex is 2.
            int roomCount = controller.GetInt("VE_Room_RoomIndex", 0) + 1;
            Bounds[] bounds = Enumerable.Range(0, roomCount)
                .Select(index => RoomLayout.Bounds(controller, index)).ToArray();
            if (bounds.Any(RoomCleanup.HasPlayers))
                return "Waiting for players to leave.";
            Vector3 recovery = controller.GetVec3("VE_RecoveryPosition", Vector3.zero);
            // Recovered items need a set recovery point that lies outside every room.
            if (recovery == Vector3.zero || bounds.Any(bound => bound.Contains(recovery)))
                return "Invalid recovery position.";
            // The cleanup targets every record tagged with this run, wherever it is, plus any
            // record inside a room's bounds. The controller itself is excluded.
            ZDO[] records = ZDOMan.instance.m_objectsByID.Values.Where(record =>
                record.m_uid != controller.m_uid &&
                (record.GetString("VE_Encounter", "") == run ||
                 bounds.Any(bound => bound.Contains(record.GetPosition())))).ToArray();
            string blocked = "";
            foreach (ZDO record in records)
            {
                string owner = record.GetString("VE_Encounter", "");
                // Objects from another run are left alone and block closure, but the remaining
                // records are still processed.
                if (owner.Length != 0 && owner != run)
                {
                    blocked = "Another encounter overlaps the room.";
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                RoomCleanup.Action action = RoomCleanup.Classify(prefab);
                if (action == RoomCleanup.Action.None) continue;
                if (action == RoomCleanup.Action.Recover)
                {
                    int offset = controller.GetInt("VE_Room_RecoveredCount", 0);
                    // Items are placed in a spiral using the golden angle, with 100 items per
                    // layer, each layer 0.2 higher. For example, offset 4 sits at radius 0.8 and
                    // height 0.2, and offset 150 at radius about 2.83 and height 0.4.
                    float angle = offset * 2.399963f;
                    float radius = .4f * Mathf.Sqrt(offset % 100);
                    Vector3 position = recovery + new Vector3(
                        Mathf.Cos(angle) * radius,
                        .2f + offset / 100 * .2f,
                        Mathf.Sin(angle) * radius);
                    RoomCleanup.Recover(record, position, parkPosition: true);
                    controller.Set("VE_Room_RecoveredCount", offset + 1);
                }
                else if (action == RoomCleanup.Action.Remove)
                {
                    RoomCleanup.Remove(record);
                    // Removal is asynchronous, so this pass still reports blocked. A later pass
                    // finds the record gone and can succeed.
                    if (blocked.Length == 0)
                        blocked = "Waiting for object removal.";
                }
                else blocked = "Unrecognized room object retained for recovery.";
            }
            // The last reason found wins, so a later record's reason replaces an earlier one.
            return blocked;
        }
    }
}
