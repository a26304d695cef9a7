/*
 * Runs a server-side ledger of body retrieval bounties over two routed RPCs. Clients serialize a
 * BountyMessage to JSON and send it through Request and Send. The server's OnRequest checks the
 * sender's identity, rate, distance and tombstone state, then changes the ledger through
 * Ledger.Commit. Each coin or item move becomes a pending BountyTransaction, which the client
 * confirms with a "receipt" handled by Complete. Join and stoneLoaded messages from senders whose
 * identity has not resolved wait in PendingLifecycle until CharacterDataReceived replays them.
 * OnReply keeps only replies that come from the server and mirrors their records into
 * ClientRecords, so Register must run first to clear every cache before it binds the handlers.
 */
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using UnityEngine;

namespace DraviFen.BodyBounties
{
    static class BountyService
    {
        /// <summary>
        /// Requests and replies use separate names, so Send can choose the matching local handler
        /// by comparing the name with RequestRpc alone.
        /// </summary>
        const string RequestRpc = "Braterel_BountyRequest_v1";
        const string ReplyRpc = "Braterel_BountyReply_v1";
        /// <summary>
        /// The cached ledger belongs to the world whose UID is in _world, and the Ledger getter
        /// rebuilds it when the current world UID differs.
        /// </summary>
        static BountyLedger _ledger;
        static long _world;
        /// <summary>
        /// Holds the realtime of each sender's last rate-limited request, and OnRequest drops the
        /// next one if it comes less than 0.1 seconds later.
        /// </summary>
        static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();
        /// <summary>
        /// Queued lifecycle messages for each sender, keyed by Action plus Stone. A repeated join,
        /// or a stoneLoaded for the same stone, replaces the earlier entry instead of adding one.
        /// </summary>
        static readonly Dictionary<long, Dictionary<string, BountyMessage>> PendingLifecycle = new Dictionary<long, Dictionary<string, BountyMessage>>();
        /// <summary>
        /// Client-side mirror. OnReply updates ClientWorld from any reply whose World is non-zero,
        /// and fills ClientRecords from list and stoneStatus replies.
        /// </summary>
        internal static long ClientWorld;
        internal static readonly Dictionary<string, BountyRecord> ClientRecords = new Dictionary<string, BountyRecord>();
        /// <summary>
        /// Raised after every reply from the server has been applied, whatever its Action.
        /// </summary>
        internal static event Action<BountyMessage> Received;
        /// <summary>
        /// Clears the ledger cache, the rate limits, the queued lifecycle messages and the client
        /// mirror before binding, so a new session starts without the previous world's state.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            _ledger = null;
            LastRequest.Clear();
            PendingLifecycle.Clear();
            ClientRecords.Clear();
            rpc.Register<ZPackage>(RequestRpc, OnRequest);
            rpc.Register<ZPackage>(ReplyRpc, OnReply);
        }
        /// <summary>
        /// Expects the "user:id" form that this code stores from m_uid.ToString(). For example,
        /// "123:45" gives ZDOID(123, 45), while "abc", "1:2:3" or an id outside uint range give
        /// ZDOID.None.
        /// </summary>
        internal static ZDOID ParseId(string value)
        {
            var parts = value.Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out var user) ||
                !uint.TryParse(parts[1], out var id)) return ZDOID.None;
            return new ZDOID(user, id);
        }
        /// <summary>
        /// On the host the server is the local UID, and on a client it is the routed server peer
        /// ID. When ZNet is not running the result is always false.
        /// </summary>
        internal static bool FromServer(long sender) => ZNet.instance != null && sender ==
            (ZNet.instance.IsServer() ? ZNet.GetUID() : ZRoutedRpc.instance.GetServerPeerID());
        internal static void Request(BountyMessage message)
        {
            // Server-side synthetic lifecycle notifications use a null Player. They
            // must survive a client menu restart while ZNet still references the
            // previous singleplayer world; dropping them leaves a loaded stone locked.
            if (ZRoutedRpc.instance == null ||
                (Player.m_localPlayer == null && message.Action != "stoneReady")) return;
            // Requests always target the server. When this process is the host, Send handles the
            // request in place.
            Send(ZNet.instance.IsServer() ? ZNet.GetUID() : ZRoutedRpc.instance.GetServerPeerID(),
                RequestRpc, message);
        }
        static void Send(long peer, string rpc, BountyMessage message)
        {
            // The package holds a single JSON string, which OnRequest and OnReply read back with
            // ReadString.
            var package = new ZPackage();
            package.Write(JsonConvert.SerializeObject(message));
            // Jotunn/Valheim routing cannot invoke a remote method on the sender's own
            // routed queue. The server is also the local listen host, so consume locally.
            if (peer == ZNet.GetUID())
            {
                package.SetPos(0);
                // Any rpc name other than RequestRpc is handed to OnReply.
                if (rpc == RequestRpc) OnRequest(peer, package); else OnReply(peer, package);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, package);
        }
        /// <summary>
        /// Gives the ledger for the current world, building it on first use or after a change of
        /// world.
        /// </summary>
        static BountyLedger Ledger
        {
            get
            {
                var uid = ZNet.instance.GetWorldUID();
                if (_ledger == null || _world != uid)
                {
                    _world = uid;
                    // The ledger receives the world UID and a shared folder under the legacy save
                    // data path.
                    _ledger = new BountyLedger(uid, Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy),
                        "BraterelBodyBounties"));
                    // Relinking runs only when a ledger is built, so tombstones whose session IDs
                    // changed are matched once per world load.
                    RelinkStones(_ledger);
                }
                return _ledger;
            }
        }

        // Server IDs are session-local. Tombstone ownership and timestamp are
        // serialized in the world and identify the corpse across restart.
        static void RelinkStones(BountyLedger ledger)
        {
            // Tombstones are not loaded sectors merely because a bounty exists.
            // ZDOMan keeps unloaded world objects queryable as ghosts, so recover
            // moved IDs directly without waiting for their area to stream in.
            var stones = new List<ZDO>(); int cursor = 0;
            // The loop has no body because GetAllZDOsWithPrefabIterative appends results into
            // stones and advances the cursor itself. It repeats until the call returns true.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", stones, ref cursor));
            var moved = new Dictionary<string, string>();
            foreach (var record in ledger.Data.Bounties.Values)
            {
                // Records that are already finished never need their tombstone again.
                if (record.State == BountyState.Cancelled ||
                    record.State == BountyState.Reclaimed) continue;
                var linked = ZDOMan.instance.GetZDO(ParseId(record.Stone));
                // A stored ID that still resolves to the right tombstone needs no change.
                if (linked != null && IsStone(linked, record)) continue;
                // Records without a time of death fall back to the tombstone's map
                // coordinates. Pickup validates ownership, prefab, and contents again.
                var stone = stones.FirstOrDefault(s => IsStone(s, record));
                // Collects the moves first and commits them together, so the ledger is not changed
                // while its Bounties collection is being enumerated.
                if (stone != null) moved[record.Id] = stone.m_uid.ToString();
            }
            if (moved.Count == 0) return;
            // A single commit writes every relinked stone ID.
            ledger.Commit(data => { foreach (var item in moved) data.Bounties[item.Key].Stone = item.Value; });
            DraviFenPlugin.Log.LogInfo(
                $"Re-linked {moved.Count} body retrieval bounties to their tombstones after the world load.");
        }
        /// <summary>
        /// Matches on prefab and owner, then on time of death when it was recorded. With
        /// TimeOfDeath 0 it matches on horizontal distance instead. For a record at X=10, Z=20, a
        /// stone at (10.5, y, 20.3) is about 0.58 away and matches.
        /// </summary>
        static bool IsStone(ZDO stone, BountyRecord record) =>
            stone.GetPrefab() == "Player_tombstone".GetStableHashCode() &&
            stone.GetLong(ZDOVars.s_owner) == record.Owner &&
            (record.TimeOfDeath != 0 ? stone.GetLong(ZDOVars.s_timeOfDeath) == record.TimeOfDeath :
                Utils.DistanceXZ(stone.GetPosition(), new Vector3(record.X, 0, record.Z)) < 1);
        /// <summary>
        /// Every validation failure becomes an InvalidOperationException. OnRequest catches it,
        /// logs it and usually sends its text back as an error reply.
        /// </summary>
        static void Require(bool condition, string message)
        { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// A null peer means the request came from the host's own player, so the local player
        /// object is used. The distance is full 3D, unlike the XZ check in IsStone.
        /// </summary>
        static bool Near(ZNetPeer peer, ZDO target, float distance)
        {
            var player = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : Player.m_localPlayer?.m_nview.GetZDO();
            return player != null && Vector3.Distance(player.GetPosition(), target.GetPosition()) <= distance;
        }
        static ZDO Stone(string id)
        {
            // Resolves the stored ID and accepts only a tombstone prefab, so a stale ID that now
            // points at some other object is rejected.
            var stone = ZDOMan.instance.GetZDO(ParseId(id));
            Require(stone != null && stone.GetPrefab() == "Player_tombstone".GetStableHashCode(),
                "That tombstone no longer exists.");
            return stone;
        }

        // A request may name the port, but every accepted request resolves that ID
        // on the host. The delivery port is immovable, so a copied ID cannot make a
        // distant player or a trespasser deliver another player's parcel.
        static void RequirePort(string id, ZNetPeer peer)
        {
            // The port must exist, be the bounty NPC prefab, and lie within 8 units of the
            // requesting player.
            var port = ZDOMan.instance.GetZDO(ParseId(id));
            Require(port != null && port.GetPrefab() == "BraterelBountyNPC".GetStableHashCode() && Near(peer, port, 8f),
                "Use a nearby bounty NPC.");
        }
        internal static string Contents(ZDO stone)
        {
            // Returns "" when the tombstone has no item bytes yet. Callers treat that as "not
            // available" instead of "empty".
            var bytes = stone.GetByteArray(ZDOVars.s_items);
            // The Base64 text serves as the stored contents and as the input for
            // BountyInventory.Hash, so equal bytes always give equal fingerprints.
            return bytes == null ? "" : Convert.ToBase64String(bytes);
        }
        static BountyRecord Describe(ZDO stone, long player)
        {
            // Throws when the contents are missing or hold no items. The "stones" handler catches
            // this to skip such tombstones.
            var contents = Contents(stone); Require(!string.IsNullOrEmpty(contents), "The tombstone inventory is not available yet.");
            var inv = BountyInventory.Load(contents); Require(inv.NrOfItems() > 0, "The tombstone is empty.");
            var position = stone.GetPosition();
            // The snapshot records the position, owner, time of death, weight, contents and
            // fingerprint that later checks compare against.
            return new BountyRecord
            {
                Stone = stone.m_uid.ToString(), Owner = stone.GetLong(ZDOVars.s_owner), OwnerName = stone.GetString(ZDOVars.s_ownerName),
                X = position.x, Y = position.y, Z = position.z, TimeOfDeath = stone.GetLong(ZDOVars.s_timeOfDeath),
                Weight = inv.GetTotalWeight(), Contents = contents, Fingerprint = BountyInventory.Hash(contents)
            };
        }
        static bool Active(BountyRecord bounty) => bounty.State != BountyState.Cancelled && bounty.State != BountyState.Reclaimed;
        /// <summary>
        /// Unlike Active, this also returns Reclaimed records. It returns the first record for the
        /// stone that is not Cancelled.
        /// </summary>
        internal static BountyRecord ServerRecord(string stone) => Ledger.Data.Bounties.Values
            .FirstOrDefault(bounty => bounty.Stone == stone && bounty.State != BountyState.Cancelled);
        static void OnRequest(long sender, ZPackage package)
        {
            // Only the server handles requests; on a client the call returns at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Declared outside the try block so that the catch can log the action and decide
            // whether to send an error reply.
            string action = "";
            try
            {
                // Packages larger than 65536 bytes are rejected before they are deserialized.
                Require(package.Size() <= 65536, "Request too large.");
                // A JSON "null" body deserializes to null and is rejected here.
                var message = JsonConvert.DeserializeObject<BountyMessage>(package.ReadString()) ?? throw new InvalidOperationException("Invalid request.");
                action = message.Action;
                ZNetPeer peer; long player;

                // RPCs are not ordered with respect to CharacterID (and tab/crossplay
                // identity can arrive a heartbeat late). A valid prior sender GUID/non-zero
                // legacy mapping is still enough for liveness and mutation checks. A
                // prepared session-login sender has no stable ID yet, but must be able to
                // join/recover under its fallback identity without gaining one on receipts.
                if (!PlayerResolver.TryGetSenderPlayerId(sender, out _, out _) &&
                    (message.Action == "join" || message.Action == "stoneLoaded"))
                {
                    // Queues only when the sender is a connected peer that reports ready.
                    // Otherwise the Require below fails, and because the action is join or
                    // stoneLoaded the failure is only logged.
                    var connected = PlayerResolver.FindPeerBySender(sender);
                    if (connected != null && connected.IsReady())
                    {
                        if (!PendingLifecycle.TryGetValue(sender, out var queued))
                            PendingLifecycle[sender] = queued = new Dictionary<string, BountyMessage>();
                        // Once a sender has 256 queued entries, further messages are dropped,
                        // including ones that would replace an existing key.
                        if (queued.Count < 256)
                            queued[message.Action + message.Stone] = message;
                        // Returns without a reply. CharacterDataReceived replays the message once
                        // the sender's identity resolves.
                        return;
                    }
                }
                // The one exception is a stoneReady sent by the host to itself, which may pass
                // without a resolved player identity.
                Require(PlayerResolver.TryGetSenderPlayerId(sender, out _, out _) ||
                    (message.Action == "stoneReady" && sender == ZNet.GetUID()), "Player identity is unavailable.");
                PlayerResolver.TryGetSenderPlayerId(sender, out player, out peer);
                // Receipts and lifecycle actions bypass the rate limit so they are never lost. Any
                // other action from the same sender within 0.1 seconds is dropped silently. For
                // example, a list at 10.00 followed by an accept at 10.05 drops the accept.
                if (message.Action != "receipt" && message.Action != "stoneReady" &&
                    message.Action != "stoneLoaded" && message.Action != "ownerRecovered" &&
                    message.Action != "join")
                {
                    if (LastRequest.TryGetValue(sender, out var previous) &&
                        Time.realtimeSinceStartup - previous < 0.1f) return;
                    LastRequest[sender] = Time.realtimeSinceStartup;
                }
                var ledger = Ledger;
                switch (message.Action)
                {
                    // Tells the client how to treat a tombstone it has just loaded. The tombstone
                    // must be within 150 units of the player.
                    case "stoneLoaded":
                        {
                            var stone = Stone(message.Stone);
                            Require(Near(peer, stone, 150), "Tombstone is outside the loaded area.");
                            var match = ledger.Data.Bounties.Values.FirstOrDefault(bounty => bounty.Stone == message.Stone && bounty.State != BountyState.Cancelled);
                            // Success carries "locked" for InTransit, Delivered and Reclaimed,
                            // while Error "locked" marks a pickup still Collecting. ApplyStatus
                            // receives both flags separately.
                            var locked = match != null && (match.State == BountyState.InTransit || match.State == BountyState.Delivered || match.State == BountyState.Reclaimed);
                            Send(sender, ReplyRpc, new BountyMessage
                            {
                                Action = "stoneStatus", Stone = message.Stone, Success = locked,
                                Error = match != null && match.State == BountyState.Collecting ? "locked" : "",
                                Records = match == null ? new List<BountyRecord>() : new List<BountyRecord> { Public(match) }
                            });
                            break;
                        }
                    case "ownerRecovered":
                        // Only the owner's idle Posted or Accepted bounty for this stone
                        // qualifies. Its full reward is refunded, and a bounty with a pending
                        // transaction is left alone.
                        var owned = ledger.Data.Bounties.Values.FirstOrDefault(bounty => bounty.Stone == message.Stone && bounty.Owner == player && (bounty.State == BountyState.Posted || bounty.State == BountyState.Accepted));
                        if (owned != null && owned.Pending == "") StartTransaction(sender, owned, player, "refund", owned.Reward);
                        break;
                    case "list":
                    case "join":
                        // Updates stale snapshots first, so that Recover and the list see current
                        // tombstone state.
                        RefreshAvailable();
                        Recover(sender, player);
                        SendList(sender, player); break;
                    case "stones":
                        {
                            // Lists the player's own tombstones that can be posted. This requires
                            // standing at a bounty NPC.
                            RequirePort(message.Port, peer); RefreshAvailable();
                            var stones = new List<ZDO>(); int cursor = 0;
                            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", stones, ref cursor));
                            var records = new List<BountyRecord>();
                            foreach (var stone in stones.Where(stone => stone.GetLong(ZDOVars.s_owner) == player))
                            {
                                // An active bounty blocks posting another one for the same
                                // corpse. Cancelled or reclaimed records do not.
                                if (ledger.Data.Bounties.Values.Any(bounty => bounty.Stone == stone.m_uid.ToString() && Active(bounty))) continue;
                                // Tombstones whose inventory is unsynced or empty are left out of
                                // the list instead of failing the whole request.
                                try { records.Add(Describe(stone, player)); } catch (InvalidOperationException) { continue; }
                            }
                            Send(sender, ReplyRpc, new BountyMessage { Action = "stones", Records = records, World = _world });
                            break;
                        }
                    case "post":
                        // Posting requires a port, a positive reward, ownership, no active bounty
                        // for the stone, and unchanged contents.
                        RequirePort(message.Port, peer);
                        Require(message.Reward > 0, "Enter a positive whole-number reward in Coins.");
                        var post = Stone(message.Stone);
                        Require(post.GetLong(ZDOVars.s_owner) == player, "Only the owner can post this tombstone.");
                        Require(!ledger.Data.Bounties.Values.Any(bounty => bounty.Stone == message.Stone && Active(bounty)), "This tombstone already has a bounty.");
                        var posted = Describe(post, player);
                        // The fingerprint the client selected must equal the current one, so a
                        // bounty always covers exactly the items the owner saw.
                        Require(posted.Fingerprint == message.Fingerprint, "The contents changed. Select the tombstone again.");
                        // The bounty stays Reserving until the reserve receipt arrives. Complete
                        // then moves it to Posted, or to Cancelled if the receipt fails.
                        posted.Reward = message.Reward; posted.PostedUtc = DateTime.UtcNow.Ticks; posted.State = BountyState.Reserving;
                        var reservation = new BountyTransaction { Bounty = posted.Id, Player = player, Kind = "reserve", Coins = posted.Reward };
                        // Linking the pending transaction blocks StartTransaction from adding
                        // another one until Complete clears it.
                        posted.Pending = reservation.Id;
                        // The bounty and its reservation are added in one commit, so neither is
                        // ever saved without the other.
                        ledger.Commit(data => { data.Bounties.Add(posted.Id, posted); data.Transactions.Add(reservation.Id, reservation); });
                        Offer(sender, reservation); break;
                    case "receipt":
                        Complete(sender, player, message); break;
                    default:
                        // Every remaining action needs an existing bounty Id.
                        Require(ledger.Data.Bounties.TryGetValue(message.Id, out var record), "This bounty no longer exists.");
                        switch (message.Action)
                        {
                            case "accept":
                                // Several players may accept the same bounty, but never its owner.
                                // Accepting during InTransit only adds the player and leaves the
                                // state unchanged.
                                Require(record.Owner != player, "You cannot accept your own bounty.");
                                Require(record.State == BountyState.Posted || record.State == BountyState.Accepted || record.State == BountyState.InTransit,
                                    "This bounty is not available.");
                                ledger.Commit(data =>
                                {
                                    // Changes the record inside data, the instance the commit acts
                                    // on, instead of the record captured before the commit.
                                    var saved = data.Bounties[record.Id];
                                    saved.Accepted.Add(player);
                                    if (saved.State == BountyState.Posted) saved.State = BountyState.Accepted;
                                });
                                Changed(); break;
                            case "cancel":
                                RequirePort(message.Port, peer);
                                Require(record.Owner == player, "Only the owner can cancel this bounty.");
                                // InTransit is deliberately absent: the parcel may already
                                // be with a retriever before their receipt backup exists.
                                Require(record.State == BountyState.Posted || record.State == BountyState.Accepted,
                                    "Pickup has already started.");
                                // A refund transaction also moves the bounty to Refunding at once.
                                StartTransaction(sender, record, player, "refund", record.Reward); break;
                            case "inspect":
                                {
                                    var stone = Stone(record.Stone);
                                    // The player must be within 5 units of the tombstone, have
                                    // accepted the bounty, not own it, and the bounty must be
                                    // Accepted.
                                    Require(Near(peer, stone, 5), "Move closer to the tombstone.");
                                    Require(record.Accepted.Contains(player) && record.Owner != player,
                                        "Accept this bounty first.");
                                    Require(record.State == BountyState.Accepted,
                                        "This bounty cannot be collected.");
                                    var preview = Describe(stone, player);
                                    // The retriever may preview too much to carry. Contents return only
                                    // to the owner, after an atomic claim already locked this tombstone.
                                    preview.Id = record.Id; preview.Reward = record.Reward; preview.Contents = "";
                                    Send(sender, ReplyRpc, new BountyMessage
                                    { Action = "confirm", Records = new List<BountyRecord> { preview }, World = _world });
                                    break;
                                }
                            case "collect":
                                {
                                    var stone = Stone(record.Stone);
                                    Require(Near(peer, stone, 5), "Move closer to the tombstone.");
                                    // A pending transaction also blocks collection, so two
                                    // collects on the same bounty cannot both begin.
                                    Require(record.Accepted.Contains(player) && record.Owner != player &&
                                        record.State == BountyState.Accepted && record.Pending == "", "This bounty cannot be collected.");
                                    var actual = Describe(stone, player);
                                    // The fingerprint must match the one the client inspected, so
                                    // a pickup always moves the items that were previewed.
                                    Require(actual.Fingerprint == message.Fingerprint, "The contents changed. Inspect the tombstone again.");
                                    ledger.Commit(data =>
                                    {
                                        var saved = data.Bounties[record.Id];
                                        // Marks the claim before asking for the lock. A second
                                        // collector's Require then fails because the state is no
                                        // longer Accepted.
                                        saved.State = BountyState.Collecting; saved.Collector = player;
                                        // Store the read already performed by this same RPC.
                                        saved.Contents = actual.Contents;
                                        saved.Weight = actual.Weight; saved.Fingerprint = actual.Fingerprint;
                                    });
                                    // The answer comes back as a stoneReady request from the
                                    // tombstone's ZDO owner.
                                    TombstoneBounty.RequestLock(stone, record.Id, actual.Fingerprint);
                                    break;
                                }
                            case "stoneReady":
                                {
                                    var stone = Stone(record.Stone);
                                    // Only the current ZDO owner of the tombstone may report, and
                                    // only while the bounty is Collecting.
                                    Require(stone.GetOwner() == sender && record.State == BountyState.Collecting,
                                        "Unexpected tombstone owner response.");
                                    if (!message.Success ||
                                        message.Fingerprint != record.Fingerprint)
                                    {
                                        // On refusal or changed contents, the bounty returns to
                                        // Accepted and the lock is released with false.
                                        ledger.Commit(data => data.Bounties[record.Id].State = BountyState.Accepted);
                                        TombstoneBounty.ReleaseLock(stone, false);
                                        DraviFenPlugin.Log.LogWarning(
                                            $"Bounty pickup refused by the tombstone owner: success={message.Success}, " +
                                            $"fingerprint matches={message.Fingerprint == record.Fingerprint}.");
                                        var failedPeer = PeerFor(record.Collector);
                                        // PeerFor returns 0 when the collector is offline. The
                                        // error is then only logged.
                                        if (failedPeer != 0)
                                            Send(failedPeer, ReplyRpc, new BountyMessage { Action = "error",
                                                Error = "Pickup failed: the tombstone is open or its contents changed. Inspect it again." });
                                        Changed();
                                        break;
                                    }
                                    Require(record.Pending == "", "Pickup already has a transaction.");
                                    var retriever = PeerFor(record.Collector);
                                    // When the retriever is offline this throws. Because the
                                    // action is stoneReady it is only logged, and the bounty stays
                                    // Collecting for Recover to handle.
                                    Require(retriever != 0, "Retriever disconnected. Pickup will resume when they reconnect.");
                                    // The parcel transaction goes to the retriever's peer with 0
                                    // coins. Complete then moves the bounty to InTransit on
                                    // success, or back to Accepted on failure.
                                    StartTransaction(retriever, record, record.Collector, "parcel", 0);
                                    break;
                                }
                            case "deliver":
                                RequirePort(message.Port, peer);
                                // Any accepted non-owner may deliver an InTransit bounty at a
                                // port. The deliver transaction carries the full reward.
                                Require(record.State == BountyState.InTransit && record.Accepted.Contains(player) && record.Owner != player,
                                    "Accept this bounty and carry its parcel to deliver it.");
                                StartTransaction(sender, record, player, "deliver", record.Reward); break;
                            case "reclaim":
                                RequirePort(message.Port, peer);
                                Require(record.State == BountyState.Delivered && record.Owner == player, "These contents are not available to you.");
                                // The reclaim transaction carries the bounty's stored contents as
                                // its Items.
                                StartTransaction(sender, record, player, "reclaim", 0); break;
                            default: throw new InvalidOperationException("Unknown bounty action.");
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                // Every rejection is logged together with the action, if it was parsed.
                DraviFenPlugin.Log.LogWarning($"Bounty request rejected ({action}): {exception.Message}");
                // Session recovery is best effort after unrelated mod/world reloads; an
                // unexpected reference mismatch there must not become an in-game error.
                if (action != "stoneLoaded" && action != "ownerRecovered" &&
                    action != "join" && action != "stoneReady")
                    Send(sender, ReplyRpc, new BountyMessage { Action = "error", Error = exception.Message });
            }
        }
        /// <summary>
        /// Finds the peer UID for a player ID. It falls back to the host's own UID for the local
        /// player, and returns 0 when the player is not connected.
        /// </summary>
        static long PeerFor(long player)
        {
            foreach (var peer in ZNet.instance.GetConnectedPeers())
                if (PlayerResolver.TryGetPeerPlayerId(peer, out var id) && id == player) return peer.m_uid;
            return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == player ? ZNet.GetUID() : 0;
        }
        /// <summary>
        /// Rechecks idle Posted and Accepted bounties. A missing or emptied tombstone moves the
        /// bounty to Refunding, and changed contents replace its snapshot.
        /// </summary>
        static void RefreshAvailable()
        {
            var changed = new Dictionary<string, BountyRecord>();
            foreach (var bounty in Ledger.Data.Bounties.Values)
            {
                // Bounties that are busy or in any other state are left as they are.
                if (bounty.Pending != "" || (bounty.State != BountyState.Posted && bounty.State != BountyState.Accepted)) continue;
                var stone = ZDOMan.instance.GetZDO(ParseId(bounty.Stone));
                if (stone == null) { changed[bounty.Id] = null; continue; }
                var contents = Contents(stone);
                // Unsynced contents give no information, so the record is kept unchanged.
                if (string.IsNullOrEmpty(contents)) continue;
                if (BountyInventory.Hash(contents) == bounty.Fingerprint) continue;
                // A null entry means "refund". Any other value is a fresh snapshot to copy into
                // the record.
                if (BountyInventory.Load(contents).NrOfItems() == 0) changed[bounty.Id] = null;
                else changed[bounty.Id] = Describe(stone, bounty.Owner);
            }
            // Changes are collected while enumerating and applied in a single commit.
            if (changed.Count != 0) Ledger.Commit(data =>
            {
                foreach (var item in changed)
                {
                    var record = data.Bounties[item.Key];
                    // The bounty is only marked Refunding here. Recover later starts the refund
                    // transaction when the owner lists or joins.
                    if (item.Value == null) { record.State = BountyState.Refunding; continue; }
                    record.Contents = item.Value.Contents; record.Weight = item.Value.Weight; record.Fingerprint = item.Value.Fingerprint;
                }
            });
        }
        static void StartTransaction(long sender, BountyRecord bounty, long player, string kind, int coins)
        {
            // At most one pending transaction is allowed per bounty.
            Require(bounty.Pending == "", "A transaction is already pending. Reopen the bounty page to resume it.");
            var transaction = new BountyTransaction { Bounty = bounty.Id, Player = player, Kind = kind,
                Coins = coins, Items = kind == "reclaim" ? bounty.Contents : "" };
            // The transaction and its link from the bounty are saved together, so a receipt can
            // always find its pending bounty.
            Ledger.Commit(data =>
            {
                data.Transactions.Add(transaction.Id, transaction);
                data.Bounties[bounty.Id].Pending = transaction.Id;
                if (kind == "refund") data.Bounties[bounty.Id].State = BountyState.Refunding;
            });
            Offer(sender, transaction);
        }
        /// <summary>
        /// Sends the transaction with a Public copy of its bounty, so the client never receives the
        /// stored Contents through this reply.
        /// </summary>
        static void Offer(long sender, BountyTransaction transaction)
        {
            var affected = Public(Ledger.Data.Bounties[transaction.Bounty]);
            Send(sender, ReplyRpc, new BountyMessage { Action = "transaction", Transaction = transaction, Records = new List<BountyRecord> { affected }, World = _world });
        }
        static void Complete(long sender, long player, BountyMessage message)
        {
            // The receipt must name a transaction that belongs to the same player.
            Require(Ledger.Data.Transactions.TryGetValue(message.Id, out var transaction) && transaction.Player == player, "Unknown inventory receipt.");
            // A repeated receipt for a completed transaction only resends the list, so duplicate
            // receipts have no effect.
            if (transaction.Completed) { SendList(sender, player); return; }
            var record = Ledger.Data.Bounties[transaction.Bounty];
            // The bounty must still point at this transaction, or the receipt is refused.
            Require(record.Pending == transaction.Id, "Transaction is not pending.");
            Ledger.Commit(data =>
            {
                // Items are cleared once the transaction is completed.
                var saved = data.Transactions[transaction.Id]; saved.Completed = true; saved.Failed = !message.Success; saved.Items = "";
                var bounty = data.Bounties[transaction.Bounty]; bounty.Pending = "";
                // Successful receipts advance the bounty by transaction kind. A failed reserve
                // cancels the bounty, and a failed parcel reverts it to Accepted. Any other failed
                // kind keeps its state with Pending cleared. A failed refund therefore stays
                // Refunding, and Recover retries it.
                if (message.Success) switch (saved.Kind)
                {
                    case "reserve": bounty.State = BountyState.Posted; break;
                    case "refund": bounty.State = BountyState.Cancelled; break;
                    case "parcel": bounty.State = BountyState.InTransit; break;
                    case "deliver": bounty.State = BountyState.Delivered; break;
                    case "reclaim": bounty.State = BountyState.Reclaimed; bounty.Contents = ""; break;
                }
                else if (saved.Kind == "reserve") bounty.State = BountyState.Cancelled;
                else if (saved.Kind == "parcel") bounty.State = BountyState.Accepted;
            });
            // The tombstone lock taken for a parcel is released whether the receipt succeeded or
            // failed, and the result is passed along.
            if (transaction.Kind == "parcel")
            {
                var stone = ZDOMan.instance.GetZDO(ParseId(record.Stone));
                if (stone != null) TombstoneBounty.ReleaseLock(stone, message.Success);
            }
            // A successful reserve is announced to every connected peer.
            if (transaction.Kind == "reserve" && message.Success)
                foreach (var peer in ZNet.instance.GetConnectedPeers())
                    Send(peer.m_uid, ReplyRpc, new BountyMessage { Action = "announcement",
                        Error = record.OwnerName + " posted a body retrieval bounty for " + record.Reward + " Coins. Open Body retrieval bounties in the compendium." });
            // Changed runs at the end of every completed receipt.
            Changed();
        }
        /// <summary>
        /// Runs on list and join. It clears abandoned claims, starts owed refunds, re-offers
        /// unfinished transactions, and renews locks for this player's claims.
        /// </summary>
        static void Recover(long sender, long player)
        {
            // A claim whose retriever is no longer connected is not a held pickup.
            // Return it to Accepted and release the tombstone.
            foreach (var interrupted in Ledger.Data.Bounties.Values.Where(bounty => bounty.State == BountyState.Collecting &&
                bounty.Pending == "" && PeerFor(bounty.Collector) == 0).ToArray())
            {
                Ledger.Commit(data => data.Bounties[interrupted.Id].State = BountyState.Accepted);
                var interruptedStone = ZDOMan.instance.GetZDO(ParseId(interrupted.Stone));
                if (interruptedStone != null) TombstoneBounty.ReleaseLock(interruptedStone, false);
            }
            foreach (var bounty in Ledger.Data.Bounties.Values.Where(bounty => bounty.Owner == player && bounty.Pending == "" &&
                (bounty.State == BountyState.Posted || bounty.State == BountyState.Accepted || bounty.State == BountyState.Refunding)).ToArray())
            {
                var stone = ZDOMan.instance.GetZDO(ParseId(bounty.Stone));
                // A refund is owed when the bounty is already Refunding, its tombstone is gone, or
                // its loaded inventory is empty. Unsynced contents do not trigger one.
                if (bounty.State == BountyState.Refunding || stone == null ||
                    (!string.IsNullOrEmpty(Contents(stone)) && BountyInventory.Load(Contents(stone)).NrOfItems() == 0))
                    StartTransaction(sender, bounty, player, "refund", bounty.Reward);
            }
            // Each unfinished transaction is sent again, so the client can apply it and return a
            // receipt.
            foreach (var transaction in Ledger.Data.Transactions.Values.Where(transaction => !transaction.Completed && transaction.Player == player).ToArray())
                Offer(sender, transaction);
            // Claims held by this player while they were offline get their tombstone lock
            // requested again.
            foreach (var interrupted in Ledger.Data.Bounties.Values.Where(bounty => bounty.State == BountyState.Collecting &&
                bounty.Pending == "" && bounty.Collector == player).ToArray())
            {
                var stone = ZDOMan.instance.GetZDO(ParseId(interrupted.Stone));
                if (stone != null) TombstoneBounty.RequestLock(stone, interrupted.Id, interrupted.Fingerprint);
            }
        }
        /// <summary>
        /// Copies only the listed fields, so Contents and TimeOfDeath never leave the server in
        /// lists. Accepted is copied into a new set.
        /// </summary>
        static BountyRecord Public(BountyRecord record) => new BountyRecord
        {
            Id = record.Id, Stone = record.Stone, Owner = record.Owner, OwnerName = record.OwnerName,
            X = record.X, Y = record.Y, Z = record.Z, Reward = record.Reward, Weight = record.Weight,
            PostedUtc = record.PostedUtc, State = record.State, Accepted = new HashSet<long>(record.Accepted),
            Fingerprint = record.Fingerprint, Parcel = record.Parcel, Collector = record.Collector, Pending = record.Pending
        };
        /// <summary>
        /// Replays queued lifecycle messages through OnRequest for senders whose identity has now
        /// resolved.
        /// </summary>
        internal static void CharacterDataReceived()
        {
            // Valheim finishes character RPC registration before ZNet peer PlayerID
            // replication. Replay queued lifecycle messages once the sender resolves.
            if (PendingLifecycle.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (var sender in PendingLifecycle.Keys.ToArray())
            {
                // A sender who is no longer connected has their queue discarded.
                if (PlayerResolver.FindPeerBySender(sender) == null) { PendingLifecycle.Remove(sender); continue; }
                // A sender still unresolved keeps their queue for the next call.
                if (!PlayerResolver.TryGetSenderPlayerId(sender, out _, out _)) continue;
                var queued = PendingLifecycle[sender].Values.ToArray();
                // The queue is removed before replay, so a replayed message that fails to resolve
                // again can be queued afresh.
                PendingLifecycle.Remove(sender);
                foreach (var message in queued)
                {
                    var package = new ZPackage();
                    package.Write(JsonConvert.SerializeObject(message));
                    package.SetPos(0);
                    OnRequest(sender, package);
                }
            }
        }
        static void SendList(long sender, long player)
        {
            // Each player sees every active bounty, plus any finished ones they own or accepted.
            var records = Ledger.Data.Bounties.Values.Where(bounty => Active(bounty) || bounty.Owner == player || bounty.Accepted.Contains(player)).Select(Public).ToList();
            Send(sender, ReplyRpc, new BountyMessage { Action = "list", Records = records, World = _world });
        }
        static void Changed()
        {
            // Each connected peer with a resolved player ID gets its own filtered list, and the
            // host's local player gets one as well.
            foreach (var peer in ZNet.instance.GetConnectedPeers()) if (PlayerResolver.TryGetPeerPlayerId(peer, out var player)) SendList(peer.m_uid, player);
            if (Player.m_localPlayer != null) SendList(ZNet.GetUID(), Player.m_localPlayer.GetPlayerID());
        }
        static void OnReply(long sender, ZPackage package)
        {
            // Replies from anyone but the server are ignored.
            if (!FromServer(sender)) return;
            try
            {
                var message = JsonConvert.DeserializeObject<BountyMessage>(package.ReadString());
                // A reply with World 0 keeps the last known world.
                if (message.World != 0) ClientWorld = message.World;
                if (message.Action == "list")
                {
                    // A list replaces the whole mirror, so records absent from it disappear on the
                    // client.
                    ClientRecords.Clear();
                    foreach (var record in message.Records) ClientRecords[record.Id] = record;
                    TombstoneBounty.RefreshLoaded();
                }
                if (message.Action == "stoneStatus")
                {
                    // A stoneStatus merges its records into the mirror without clearing it.
                    foreach (var record in message.Records) ClientRecords[record.Id] = record;
                    TombstoneBounty.ApplyStatus(message.Stone, message.Error == "locked", message.Success);
                }
                if (message.Action == "transaction") BountyClientTransactions.Apply(message);
                // The announcement text is XML-escaped before it is wrapped in color markup for
                // chat.
                if (message.Action == "announcement") Chat.instance?.AddString("<color=#EBC66B>" + SecurityElement.Escape(message.Error) + "</color>");
                Received?.Invoke(message);
            }
            catch (Exception exception) { DraviFenPlugin.Log.LogError("Bounty response failed: " + exception.Message); }
        }
    }
}
