/*
 * Runs a multi-room combat encounter tied to an altar. Its shared state lives in the networked
 * record (ZDO), under keys prefixed "VE_Room_", so the peer that owns that record runs the
 * encounter and other peers only read it. Each player action (placing or retrieving a tablet,
 * activating, taking a portal, ending) starts a coroutine. The coroutine asks the owner for
 * control through an RPC, which grants a short reservation lease, then re-checks its conditions
 * and writes the record. A throttled Update binds the view, rebuilds rooms and portals from saved
 * state, keeps each local player's entry and death count in sync, and on the owner ticks the
 * waves, retires emptied cleared rooms and finally cleans up back to Idle. Rooms are stacked 200
 * units apart below the origin and tracked per index with int bitmasks for closing and closed
 * rooms, and with a count of cleared rooms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using YamlDotNet.Serialization;
using Object = UnityEngine.Object;

namespace ValheimEndgame
{
    /// <summary>
    /// Each enabled instance is listed in Loaded. It works either as the altar itself or, when
    /// IsController is true, as the separate controller record that an altar hands travel and
    /// closing to (see HasController).
    /// </summary>
    public sealed class RoomRun : MonoBehaviour
    {
        /// <summary>
        /// Room keys are built as Prefix + name, so "State" is stored as VE_Room_State; keys such
        /// as VE_Encounter or VE_AltarIdentity are written without the prefix.
        /// </summary>
        private const string Prefix = "VE_Room_";
        /// <summary>
        /// Owner-side RPC through which a peer asks for ownership of the record; handled by
        /// RequestControl.
        /// </summary>
        private const string ControlRpc = "VE_RoomControl";
        /// <summary>
        /// Carries a creature kill to the owner; sent by FlushCreatureDeaths and handled by
        /// ReceiveCreatureDeath.
        /// </summary>
        private const string CreatureDeathRpc = "VE_CreatureDeath";
        /// <summary>
        /// Snapshot of one connected player's position, life and travel status. It prefers the live
        /// Player component when that player is loaded on this peer and falls back to the fields in
        /// their record otherwise.
        /// </summary>
        private readonly struct Presence
        {
            internal readonly ZDO Record;
            internal readonly Vector3 Position;
            internal readonly bool Alive;
            internal readonly bool Traveling;
            internal Presence(ZDO record, Player player)
            {
                Record = record;
                Position = player != null ? player.transform.position : record.GetPosition();
                // Alive requires not dead and health above zero; the record fallback reads a
                // missing health as 0, so a record without health counts as dead.
                Alive = player != null ? !player.IsDead() && player.GetHealth() > 0f
                    : !record.GetBool(ZDOVars.s_dead, false) && record.GetFloat(ZDOVars.s_health, 0f) > 0f;
                // Travel is only known from a loaded Player; a record-only presence is never
                // treated as traveling.
                Traveling = player != null && player.IsTeleporting();
            }
        }

        /// <summary>
        /// Every enabled instance on this peer: added in OnEnable and removed in OnDisable, so
        /// other types can enumerate the rooms loaded here.
        /// </summary>
        internal static readonly HashSet<RoomRun> Loaded = new();
        /// <summary>
        /// Resolved lazily from a parent in Update, or taken directly in PrepareController and
        /// PrepareEntry; Ready depends on it being valid.
        /// </summary>
        private ZNetView view;
        /// <summary>
        /// Creature id mapped to run id, for kills reported locally that are still listed alive in
        /// the owner's saved progress; FlushCreatureDeaths retries them.
        /// </summary>
        private readonly Dictionary<string, string> pendingCreatureDeaths = new();
        /// <summary>
        /// Unscaled time before which FlushCreatureDeaths will not resend; reset to 0 on each new
        /// report so the report goes out at once.
        /// </summary>
        private float nextDeathRetry;
        /// <summary>
        /// Geometry of the room at RoomIndex, set by EnsureRoom; null while Idle or when that room
        /// is not built.
        /// </summary>
        private GameObject room;
        private Bounds roomBounds;
        /// <summary>
        /// Room instances built on this peer, keyed by index; EnsureRoom destroys closed rooms and
        /// rooms past RoomIndex.
        /// </summary>
        private readonly Dictionary<int, RoomInstance> rooms = new();
        /// <summary>
        /// Per cleared room index, the unscaled time it was first seen empty; a room must stay
        /// empty for 2 seconds before it is marked closing.
        /// </summary>
        private readonly Dictionary<int, float> emptySince = new();
        /// <summary>
        /// Bitmask of rooms the server last reported empty, with occupancyConfirmedAt as its
        /// timestamp; non-server altar peers trust it for 2 seconds.
        /// </summary>
        private int confirmedEmptyRooms;
        /// <summary>
        /// Starts at negative infinity so no mask counts as fresh before the first report.
        /// </summary>
        private float occupancyConfirmedAt = float.NegativeInfinity;
        private float nextRetirementUpdate;
        public Transform ReturnPoint;
        public Transform RecoveryPoint;
        [SerializeField] internal RewardChest Rewards;
        public Transform DisplayPoint;
        /// <summary>
        /// Indexed by portal number in RefreshVisuals, so there must be at least as many positions
        /// as a tablet's attempts (Place checks this).
        /// </summary>
        public Transform[] PortalPositions = Array.Empty<Transform>();
        /// <summary>
        /// Item-stand visual of the placed tablet, present only while Idle with a tablet.
        /// </summary>
        private GameObject display;
        private readonly List<RoomPortal> portals = new();
        private GameObject portalLoop;
        private Vector3 arrivalPoint;
        private Quaternion arrivalRotation;
        /// <summary>
        /// Serialized effects text behind savedEffects; each read of Effects compares it with the
        /// record, so YAML is parsed only when the saved text changes.
        /// </summary>
        private string effectsSource = "";
        private TabletEffects savedEffects = new();
        /// <summary>
        /// True while an ownership coroutine runs. It blocks new user actions, Update's owner work
        /// and control requests from other peers. ReleaseControl clears it.
        /// </summary>
        private bool busy;
        private float nextUpdate;
        /// <summary>
        /// Wave runner; it exists only on the owner and is rebuilt from saved progress after
        /// ownership returns.
        /// </summary>
        internal EncounterRunner Encounter;
        /// <summary>
        /// Last summary sent by PublishSummary, used to skip unchanged publishes; cleared while
        /// this peer is not owner so that regaining ownership publishes again.
        /// </summary>
        private string publishedSummary = "";
        private ZDO Data => view.GetZDO();
        internal ZDO HazardData => Data;
        internal bool IsOwner => Ready && view.IsOwner();
        /// <summary>
        /// True for an active party member. For the local player it also requires being alive and
        /// having this run as their saved entry, so a stale party flag alone does not count.
        /// </summary>
        internal bool IsParticipant(long id) => Ready && Party.IsActive(id)
            && (Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != id
                || (!Player.m_localPlayer.IsDead() && LocalEntry(Player.m_localPlayer) == RunId));

        /// <summary>
        /// Closing rights: anyone once the run has Failed or is Closing; otherwise only the player
        /// who placed the tablet or someone with party history in this run.
        /// </summary>
        private bool CanManage(Player player)
        {
            return Ready && ((State is RoomState.Failed or RoomState.Closing)
                || Data.GetLong(Prefix + "Player", 0L) == player.GetPlayerID()
                || Party.HasHistory(player.GetPlayerID()));
        }

        internal GameObject Geometry => room;

        internal TabletEffects Effects
        {
            get
            {
                // The effects are YAML in the record; an empty value, or a view that is not ready,
                // yields a fresh default object.
                string source = Ready ? Data.GetString(Prefix + "Effects", "") : "";
                if (source != effectsSource)
                {
                    // Unmatched properties are ignored, so extra fields in the saved text do not
                    // make deserialization fail.
                    savedEffects = string.IsNullOrEmpty(source)
                        ? new TabletEffects()
                        : new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<TabletEffects>(source);
                    effectsSource = source;
                }
                return savedEffects;
            }
        }
        internal ZDOID NetworkId => Ready ? Data.m_uid : ZDOID.None;
        internal void SaveProgress(string progress)
        {
            // Only the owner writes progress; calls on other peers are dropped without effect.
            if (Ready && view.IsOwner()) Data.Set(Prefix + "Progress", progress);
        }

        /// <summary>
        /// Empty when no run is active; cleanup resets it to empty.
        /// </summary>
        internal string RunId => Data.GetString(Prefix + "RunId", "");
        public int LivingCreatures => Encounter?.Alive ?? 0;
        public string AvailableTabletEffects => EpicLootIntegration.RegisteredEffectNames;
        public int CurrentGroup => Ready ? Data.GetInt(Prefix + "Wave", 0) : 0;
        public int RoomIndex => Ready ? Data.GetInt(Prefix + "RoomIndex", 0) : 0;
        /// <summary>
        /// Falls back to 1 before the view is ready.
        /// </summary>
        internal int WavesPerRoom => Ready ? SavedWavesPerRoom(Data) : 1;

        /// <summary>
        /// Reads the configured waves per room, defaulting to 1 when absent. Any saved value other
        /// than 1 or 3 throws; inside Update that moves an active run to Recovery.
        /// </summary>
        private static int SavedWavesPerRoom(ZDO record)
        {
            int value = record.GetInt(Prefix + "WavesPerRoom", 1);
            return value is 1 or 3 ? value
                : throw new InvalidOperationException("Invalid saved waves per room.");
        }

        /// <summary>
        /// Integer division maps a zero-based wave to its room: with 3 waves per room wave 4 is in
        /// room 1, and with 1 wave per room wave 4 is room 4.
        /// </summary>
        internal int RoomForWave(int waveIndex) => waveIndex / WavesPerRoom;
        /// <summary>
        /// Ceiling division: 7 waves at 3 per room need (7 + 2) / 3 = 3 rooms.
        /// </summary>
        internal int RoomsForWaves(int waves) => (waves + WavesPerRoom - 1) / WavesPerRoom;
        /// <summary>
        /// ClearedRooms is a count of rooms cleared from index 0 upward, so a count of 2 marks
        /// rooms 0 and 1 as cleared; negative indices are never cleared.
        /// </summary>
        internal bool IsRoomCleared(int index) => Ready && index >= 0
            && Data.GetInt(Prefix + "ClearedRooms", 0) > index;
        internal bool CurrentRoomCleared => IsRoomCleared(RoomIndex);
        public string RoomName => !Ready ? "" : RoomLayout.Room(Data, RoomIndex);
        public string Theme => !Ready ? "" : RoomLayout.Theme(Data);
        public float RoomHeight => Ready ? Origin.y : 0f;
        /// <summary>
        /// Counts the active room's spawn points after floor snapping and 2-unit de-duplication.
        /// </summary>
        public int ValidSpawnPoints => room == null ? 0 : SpawnPoints().Length;
        /// <summary>
        /// State is stored as an int; a view that is not ready reports Idle.
        /// </summary>
        public RoomState State => Ready ? (RoomState)Data.GetInt(Prefix + "State", 0) : RoomState.Idle;
        public int Attempts => Ready ? Data.GetInt(Prefix + "Attempts", 0) : 0;
        /// <summary>
        /// In Idle the total shown is 7; otherwise it is the saved total, defaulting to 6, from
        /// which CountDeaths subtracts party deaths.
        /// </summary>
        private int TotalAttempts => State == RoomState.Idle ? 7 : Data.GetInt(Prefix + "TotalAttempts", 6);
        public bool HasTablet => Ready && Data.GetString(Prefix + "Tablet", "") != "";
        public string CleanupStatus => Ready ? Data.GetString(Prefix + "CleanupStatus", "") : "";
        public bool CanClose => State is RoomState.Complete or RoomState.Failed or RoomState.Closing;
        private bool Ready => view != null && view.IsValid();
        private Vector3 BaseOrigin => Data.GetVec3(Prefix + "Origin", Vector3.zero);
        /// <summary>
        /// Rooms are stacked downward: room 0 sits at the origin and room 2 at 400 units below it.
        /// </summary>
        private static Vector3 RoomPosition(Vector3 origin, int index) => origin - Vector3.up * (index * 200f);
        private Vector3 Origin => RoomPosition(BaseOrigin, RoomIndex);
        /// <summary>
        /// Idle only reports whether a tablet is placed; otherwise the text shows tier, one-based
        /// room number, state and remaining/total attempts, plus any cleanup status on a second
        /// line.
        /// </summary>
        public string Description => State == RoomState.Idle
            ? (HasTablet ? "Tablet ready." : "Place a tablet first.")
            : $"Tier {Data.GetInt(Prefix + "Tier", 0)} — Room {RoomIndex + 1} — {State} — {Attempts}/{TotalAttempts} attempts"
              + (CleanupStatus.Length == 0 ? "" : "\n" + CleanupStatus);

        private void OnEnable() { Loaded.Add(this); }
        /// <summary>
        /// The owner saves the runner's progress before going inactive so another peer can restore
        /// it; the finally keeps Loaded accurate even if saving throws.
        /// </summary>
        private void OnDisable()
        {
            try { if (Ready && view.IsOwner()) Encounter?.Save(); }
            finally { Loaded.Remove(this); }
        }
        /// <summary>
        /// Destroys the rooms, portals and display this instance created; the saved record is
        /// untouched.
        /// </summary>
        private void OnDestroy()
        {
            ClearVisuals();
        }

        private void Update()
        {
            // Runs at most four times a second on unscaled time, so scaling game time does not
            // slow it.
            if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + 0.25f;
            // Until the view is valid, each pass searches the parents for one; both RPC handlers
            // are registered once, when it first becomes valid.
            if (!Ready)
            {
                var candidate = GetComponentInParent<ZNetView>();
                if (candidate == null || !candidate.IsValid()) return;
                view = candidate;
                view.Register<long>(ControlRpc, RequestControl);
                view.Register<string, string>(CreatureDeathRpc, ReceiveCreatureDeath);
            }
            try
            {
                // A controller rebinds itself to its record on each pass, before visuals are
                // refreshed.
                if (IsController) EncounterController.Bind(this, Data);
                RefreshVisuals();
                // An altar that hands the run to a separate controller stops here; the steps below
                // belong to the object that runs the encounter.
                if (HasController) return;
                // Every peer keeps its local entry, status display and completion credit up to
                // date, evacuates a local player standing in an unavailable room and resends kill
                // reports.
                MaintainLocalEntry();
                EncounterStatus.Refresh(this);
                RecordCompletion();
                EvacuateLocalPlayer();
                FlushCreatureDeaths();
                // Non-owners drop their runner so that, if ownership comes back, the encounter is
                // restored from saved progress rather than from stale local state.
                if (!view.IsOwner()) { Encounter = null; publishedSummary = ""; return; }
                CountDeaths();
                // While an ownership coroutine is running, the owner skips retirement, ticking and
                // cleanup so they do not race it.
                if (busy) return;
                RetireCompletedRooms();
                if (State is RoomState.Active or RoomState.Starting)
                {
                    // A new owner rebuilds the runner from the saved definition and progress
                    // before ticking; RestoreEncounter throws when that is impossible, which the
                    // catch below handles.
                    if (Encounter == null) RestoreEncounter();
                    Encounter.Tick();
                }
                // An altar in Failed or Closing starts cleanup only when every cleared room up to
                // the current index has its ClosedRooms bit. Example: with ClearedRooms 2 and
                // RoomIndex 3, rooms 0 and 1 must be closed. With nothing cleared the range is
                // empty and cleanup starts at once.
                if (!IsController && State is RoomState.Failed or RoomState.Closing
                    && Enumerable.Range(0, Math.Min(Data.GetInt(Prefix + "ClearedRooms", 0), RoomIndex + 1))
                       .All(index => (Data.GetInt(Prefix + "ClosedRooms", 0) & 1 << index) != 0))
                    BeginCleanup();
                PublishSummary();
            }
            catch (Exception exception)
            {
                Debug.LogError("[Valheim Endgame] Room update retained saved state: " + exception);
                // Saved state is kept; an Active or Starting run switches to Recovery so players
                // can leave and close it, and updates back off for 5 seconds.
                if (Ready && view.IsOwner() && State is RoomState.Active or RoomState.Starting) SetState(RoomState.Recovery);
                nextUpdate = Time.unscaledTime + 5f;
            }
        }

        /// <summary>
        /// Runs on the current owner. It grants control only to the peer that owns the named
        /// player's character, when that player is in a room or within 6 units of the altar. While
        /// this peer is busy, only its own requests pass.
        /// </summary>
        private void RequestControl(long sender, long playerId)
        {
            if (!Ready || !view.IsOwner() || busy && sender != ZNet.GetUID()) return;
            var player = Player.GetAllPlayers().FirstOrDefault(p =>
                p.GetPlayerID() == playerId && p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
            if (player == null || !Contains(player.transform.position)
                && Vector3.Distance(player.transform.position, transform.position) > 6f) return;
            long owner = Data.GetLong(Prefix + "Player", 0L);
            // An idle altar holding another player's tablet cannot be taken over.
            if (State == RoomState.Idle && owner != 0L && owner != playerId) return;
            long reservation = Data.GetLong(Prefix + "Reservation", 0L);
            // The reservation is a lease: another peer's unexpired one (ReserveUntil, in
            // network-time ticks) blocks the request, while the requester's own or an expired one
            // is overwritten.
            if (reservation != 0L && reservation != sender
                && Data.GetLong(Prefix + "ReserveUntil", 0L) > ZNet.instance.GetTime().Ticks) return;
            Data.Set(Prefix + "Reservation", sender);
            // The lease lasts 10 seconds of network time; TravelRoutine extends it to 40 during
            // teleports.
            Data.Set(Prefix + "ReserveUntil", ZNet.instance.GetTime().AddSeconds(10).Ticks);
            Encounter?.Save();
            // Save progress before handing ownership to another peer.
            if (sender != ZNet.GetUID()) Encounter = null;
            // Ownership moves last, after the lease and the progress are written, so the new owner
            // finds both in the record.
            Data.SetOwner(sender);
        }

        /// <summary>
        /// Queues a kill report and sends it immediately by clearing the retry timer; a repeated
        /// report for the same creature overwrites its entry.
        /// </summary>
        internal void ReportCreatureDeath(string id, string run)
        {
            pendingCreatureDeaths[id] = run; nextDeathRetry = 0f; FlushCreatureDeaths();
        }

        /// <summary>
        /// Resends each queued kill at most once a second until the owner's saved progress no
        /// longer lists the creature as alive. Entries for another run, or any entry when no
        /// progress is saved, are dropped. Example: a kill made while ownership is moving is resent
        /// every second until the new owner saves progress without that creature.
        /// </summary>
        private void FlushCreatureDeaths()
        {
            if (!Ready || Time.unscaledTime < nextDeathRetry || pendingCreatureDeaths.Count == 0) return;
            nextDeathRetry = Time.unscaledTime + 1f;
            string progress = Data.GetString(Prefix + "Progress", "");
            var saved = progress.Length == 0 ? null : EncounterRunner.ReadProgress(progress);
            // Iterates a copy because entries are removed during the loop.
            foreach (var death in pendingCreatureDeaths.ToArray())
            {
                if (death.Value != RunId || saved == null || !saved.Alive.Contains(death.Key))
                    pendingCreatureDeaths.Remove(death.Key);
                else view.InvokeRPC(CreatureDeathRpc, death.Key, death.Value);
            }
        }

        /// <summary>
        /// Owner-side. It accepts kills only for the current run while Active or Starting, and only
        /// from this peer, the server, or a peer owning the character of a player with party
        /// history in this run.
        /// </summary>
        private void ReceiveCreatureDeath(long sender, string creature, string run)
        {
            if (!IsOwner || RunId != run || State is not (RoomState.Active or RoomState.Starting)
                || (sender != ZNet.GetUID() && sender != ZRoutedRpc.instance.GetServerPeerID()
                    && !Player.GetAllPlayers().Any(player => Party.HasHistory(player.GetPlayerID())
                        && player.GetComponent<ZNetView>().GetZDO().GetOwner() == sender))) return;
            // With a live runner the kill is applied directly; the saved progress below is edited
            // only while no runner exists.
            if (Encounter != null) { Encounter.Died(creature); return; }

            // The group may already be starting while its saved runner is restored.
            string progress = Data.GetString(Prefix + "Progress", ""); if (progress.Length == 0) return;
            // Removing the creature from the saved alive list means a runner restored later will
            // not wait for it; an unchanged list is not rewritten.
            var saved = EncounterRunner.ReadProgress(progress); if (saved.RunId != run) return;
            if (saved.Alive.Remove(creature)) SaveProgress(new SerializerBuilder().Build().Serialize(saved));
        }


        /// <summary>
        /// Local gate for every user action: only the local player, when no coroutine is running
        /// and they are alive and not teleporting. An idle altar holding another player's tablet is
        /// refused with a message; every other case is checked again inside the coroutine.
        /// </summary>
        private bool UserAllowed(Humanoid user)
        {
            if (!Ready || user != Player.m_localPlayer || busy || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting()) return false;
            long owner = Data.GetLong(Prefix + "Player", 0L);
            if (State != RoomState.Idle || owner == 0L || owner == Player.m_localPlayer.GetPlayerID()) return true;
            Tell("Another player has placed this tablet.");
            return false;
        }

        /// <summary>
        /// Asks the owner for control, then polls every 0.1 seconds until this peer owns the record
        /// or the attempts run out, resending on every fifth poll except the last. With 30 attempts
        /// that is about 3 seconds, with resends after polls 5, 10, 15, 20 and 25. It can end
        /// without ownership, so callers must check Controlled afterwards.
        /// </summary>
        private IEnumerator Own(Player player, int attempts = 30)
        {
            view.InvokeRPC(ControlRpc, player.GetPlayerID());
            for (int i = 0; i < attempts && Ready && !view.IsOwner(); i++)
            {
                yield return new WaitForSeconds(0.1f);
                if ((i % 5 == 4) && (i + 1) < attempts && Ready && !view.IsOwner())
                    view.InvokeRPC(ControlRpc, player.GetPlayerID());
            }
        }

        /// <summary>
        /// Clears the reservation only when this peer owns the record and holds the reservation,
        /// then always clears busy. Each ownership coroutine calls it from a finally, so an early
        /// exit cannot leave the altar locked.
        /// </summary>
        private void ReleaseControl()
        {
            if (Ready && view.IsOwner() && Data.GetLong(Prefix + "Reservation", 0L) == ZNet.GetUID())
            {
                Data.Set(Prefix + "Reservation", 0L);
                Data.Set(Prefix + "ReserveUntil", 0L);
            }
            busy = false;
        }
        internal void ClearRoomForDevelopment(Player player)
        {
            if (UserAllowed(player)) StartCoroutine(ClearRoomRoutine(player));
        }

        /// <summary>
        /// Clears the current wave. It requires control, an Active run, the player inside the
        /// active room, and a running wave that belongs to this room which is not yet cleared.
        /// </summary>
        private IEnumerator ClearRoomRoutine(Player player)
        {
            busy = true;
            try
            {
                yield return Own(player, 30);
                if (!Controlled(player) || State != RoomState.Active
                    || !ContainsActiveRoom(player.transform.position)) yield break;
                if (Encounter == null) RestoreEncounter();
                // Group counts waves from 1: Group 0 means no wave has started yet, and Group - 1
                // is the running wave's index, which must map to the current room.
                if (Encounter.Group == 0
                    || RoomForWave(Encounter.Group - 1) != RoomIndex || CurrentRoomCleared)
                {
                    Console.instance.AddString("Wait for this room's wave to start.");
                    yield break;
                }
                Encounter.ClearCurrentRoom();
                Console.instance.AddString("Clearing this wave. The room exit opens after its final wave.");
            }
            finally { ReleaseControl(); }
        }

        /// <summary>
        /// Final check after Own: this peer owns the record, the tablet owner rule holds while
        /// Idle, and the reservation is free, held by this peer or expired.
        /// </summary>
        private bool Controlled(Player player) => Ready && view.IsOwner() && player != null
            && (State != RoomState.Idle || Data.GetLong(Prefix + "Player", 0L) == 0L
                || Data.GetLong(Prefix + "Player", 0L) == player.GetPlayerID())
            && (Data.GetLong(Prefix + "Reservation", 0L) == 0L
                || Data.GetLong(Prefix + "Reservation", 0L) == ZNet.GetUID()
                || Data.GetLong(Prefix + "ReserveUntil", 0L) < ZNet.instance.GetTime().Ticks);

        /// <summary>
        /// Returns true whenever the interaction is consumed, including refusals that show a
        /// message; false only when UserAllowed rejects the user. The checks run in order: the
        /// catalog accepts the tier, there are enough portal positions for the tablet's attempts,
        /// the theme is loaded, and the tablet is readable.
        /// </summary>
        public bool Place(Humanoid user, ItemDrop.ItemData item)
        {
            if (!UserAllowed(user)) return false;
            Tablet.Initialize(item);
            var tablet = Tablet.Read(item);
            if (tablet != null && Plugin.Instance?.Catalog?.Accepts(Data, tablet) != true)
            {
                Tell("This altar does not accept this encounter tier.");
                return true;
            }
            if (tablet != null && tablet.Attempts > PortalPositions.Length)
            {
                Tell("This altar has too few portal positions for this tablet.");
                return true;
            }
            if (tablet != null && !RoomAssets.HasTheme(tablet.Theme))
            {
                Tell("No enabled, loaded rooms for tablet theme: " + tablet.Theme);
                return true;
            }
            if (tablet == null)
            {
                Tell("This tablet's tier or monster catalog is unavailable.");
                return true;
            }
            StartCoroutine(PlaceRoutine(user as Player, item));
            return true;
        }

        private IEnumerator PlaceRoutine(Player player, ItemDrop.ItemData item)
        {
            busy = true;
            try
            {
                yield return Own(player, 30);
                // Conditions are checked again after ownership arrives, because the state, the
                // tablet slot or the inventory may have changed during the wait.
                if (!Controlled(player) || State != RoomState.Idle || HasTablet || !NearAltar(player)
                    || !player.GetInventory().ContainsItem(item)) yield break;
                // A copy with stack 1 is saved into a one-slot inventory and encoded as Base64
                // package data, so only one tablet from a stack is stored.
                var souvenir = new Inventory("Tablet", null, 1, 1);
                var keepsake = item.Clone(); keepsake.m_stack = 1; souvenir.AddItem(keepsake);
                var package = new ZPackage(); souvenir.Save(package);
                string serialized = package.GetBase64();
                // The record is written only after removal succeeds; if removal fails nothing is
                // stored and the player keeps the tablet.
                if (!player.GetInventory().RemoveItem(item, 1)) yield break;
                Data.Set(Prefix + "Tablet", serialized);
                Data.Set(Prefix + "Player", player.GetPlayerID());
                Tell("Tablet placed. Use the front of the altar to activate it.");
            }
            finally { ReleaseControl(); }
        }

        public bool Retrieve(Humanoid user)
        {
            if (!UserAllowed(user)) return false;
            StartCoroutine(RetrieveRoutine(user as Player));
            return true;
        }

        /// <summary>
        /// Rebuilds the one-slot inventory from the saved Base64 package; callers read it only when
        /// HasTablet is true.
        /// </summary>
        private Inventory ReadTablet()
        {
            var inventory = new Inventory("Tablet", null, 1, 1);
            inventory.Load(new ZPackage(Data.GetString(Prefix + "Tablet", "")));
            return inventory;
        }

        private IEnumerator RetrieveRoutine(Player player)
        {
            busy = true;
            try
            {
                yield return Own(player, 30);
                if (!Controlled(player) || State != RoomState.Idle || !HasTablet || !NearAltar(player)) yield break;
                // Single() expects exactly one stored item, matching the one-slot inventory
                // written by PlaceRoutine.
                var stored = ReadTablet().GetAllItems().Single();
                // The record is cleared only after the item fits, so a full inventory leaves the
                // tablet on the altar.
                if (!player.GetInventory().AddItem(stored)) { Tell("Make space in your inventory."); yield break; }
                Data.Set(Prefix + "Tablet", "");
                Data.Set(Prefix + "Player", 0L);
            }
            finally { ReleaseControl(); }
        }


        /// <summary>
        /// With a separate controller, a finished run is closed through a remote request and any
        /// other run is refused; otherwise activation runs locally.
        /// </summary>
        public bool Activate(Humanoid user)
        {
            if (!UserAllowed(user)) return false;
            if (HasController)
            {
                if (CanClose)
                    return RequestRemoteClose(user as Player);
                Tell("This encounter is already open. Enter a portal or use End encounter.");
                return true;
            }
            StartCoroutine(ActivateRoutine(user as Player));
            return true;
        }

        private IEnumerator ActivateRoutine(Player player)
        {
            busy = true;
            try
            {
                yield return Own(player, 30);
                if (!Controlled(player) || !NearAltar(player)) yield break;
                // For a finished or closing run, activation closes it. CleanupStarted is reset so
                // the 30-second removal timeout in Cleanup starts fresh, and Update begins cleanup
                // once the cleared rooms are retired.
                if (CanClose)
                {
                    if (!CanManage(player))
                    {
                        Tell("Only encounter participants can close this room.");
                        yield break;
                    }
                    Data.Set(Prefix + "CleanupStarted", 0L);
                    SetState(RoomState.Closing);
                    yield break;
                }
                if (State != RoomState.Idle || !HasTablet)
                {
                    Tell("Place a tablet first, or finish the current room.");
                    yield break;
                }
                // A new encounter needs an empty reward chest; a missing chest blocks it too.
                if (Rewards == null || !Rewards.Empty)
                {
                    Tell("Collect the shared chest rewards before starting another encounter.");
                    yield break;
                }
                var item = ReadTablet().GetAllItems().Single();
                Tablet.Initialize(item);
                var tablet = Tablet.Read(item);
                if (tablet == null) yield break;
                if (!RoomAssets.HasTheme(tablet.Theme)) { Tell("No enabled, loaded rooms for tablet theme: " + tablet.Theme); yield break; }
                if (tablet.Room != null && !RoomAssets.HasRoom(tablet.Room))
                { Tell("The tablet's room is not loaded: " + tablet.Room); yield break; }
                // The tablet resolves to an encounter definition; the definition and the tablet's
                // modifiers are validated before anything is written.
                var definition = Plugin.Instance?.Catalog?.Resolve(tablet);
                if (definition == null) { Tell("No encounter is configured for this tier."); yield break; }
                if (!EncounterRunner.Validate(definition, out string failure))
                {
                    Debug.LogError("[Valheim Endgame] Encounter rejected: " + failure);
                    Tell("The encounter is unavailable: " + failure);
                    yield break;
                }
                // Effect validation reports problems by throwing; the innermost exception's
                // message is shown to the player.
                try { SlsIntegration.ValidateEffects(tablet.Modifiers); }
                catch (Exception exception) { Tell(exception.GetBaseException().Message); yield break; }
                // Altar, recovery and chest positions go into the record before travel starts, so
                // a controller prepared from this altar can copy them.
                SaveStagingPositions();
                yield return EncounterTravel.Instance.StartEncounter(this, player);
            }
            finally { ReleaseControl(); }
        }
        /// <summary>
        /// Requires the user within 5 units of the portal. With a separate controller, entry is
        /// handed over by portal index; otherwise TravelRoutine runs here.
        /// </summary>
        public bool Travel(Humanoid user, RoomPortal portal)
        {
            if (!UserAllowed(user) || Vector3.Distance(user.transform.position, portal.transform.position) > 5f) return false;
            if (HasController)
            {
                EncounterTravel.Instance.Enter(this, user as Player, portal.Index);
                return true;
            }
            StartCoroutine(TravelRoutine(user as Player, portal));
            return true;
        }

        private IEnumerator TravelRoutine(Player player, RoomPortal portal)
        {
            busy = true;
            try
            {
                // Waits up to about 15 seconds (150 polls) for ownership, longer than other
                // actions.
                yield return Own(player, 150);
                if (!Controlled(player)) { Tell("The encounter is busy. Try the portal again in a moment."); yield break; }
                if (portal == null || Vector3.Distance(player.transform.position, portal.transform.position) > 5f)
                { Tell("Move closer to the portal and try again."); yield break; }
                // Keep the reservation through the teleport and wave startup.
                Data.Set(Prefix + "ReserveUntil", ZNet.instance.GetTime().AddSeconds(40).Ticks);
                // Room exit portals go through AdvanceRoom rather than the entry rules below.
                if (portal.IsNextRoom) { yield return AdvanceRoom(player, portal); yield break; }
                bool leaving = portal.IsExit;
                // Entering after the current room is cleared first builds the next room, which is
                // only allowed while Active.
                if (!leaving && CurrentRoomCleared)
                {
                    if (State != RoomState.Active) { Tell("Completed rooms cannot be entered again."); yield break; }
                    if (!PrepareNextRoom()) yield break;
                }
                if (!leaving && IsRoomUnavailable(RoomIndex)) { Tell("This completed room has closed. Wait for the next room to become available."); yield break; }
                // In Recovery only portal 0 works, as a way back into the room. Otherwise the
                // portal index must be below the remaining attempts and the state Open, Active or
                // Complete. Example: with 2 attempts left, portals 0 and 1 work and portal 2 is
                // refused.
                bool started = State == RoomState.Recovery && portal.Index == 0;
                if (!leaving && !started && (Attempts <= portal.Index
                    || State is not (RoomState.Open or RoomState.Active or RoomState.Complete)))
                { Tell("This portal is unavailable. Check the encounter at the altar."); yield break; }
                if (leaving && !Contains(player.transform.position)) { Tell("Enter the room before using its return portal."); yield break; }

                EnsureRoom();
                Vector3 destination = leaving ? ReturnPoint.position : arrivalPoint;
                Quaternion destinationRotation = leaving ? ReturnPoint.rotation : arrivalRotation;
                if (!leaving && !SafeArrival()) { Tell("The room floor is unavailable."); yield break; }
                // A controller teleports directly without waiting for arrival, then leaves the
                // party and republishes its record.
                if (leaving && IsController)
                {
                    if (player.TeleportTo(destination, destinationRotation, true))
                    {
                        LeaveParty(player);
                        EncounterTravel.Instance.Publish(Data);
                    }
                    yield break;
                }
                bool arrived = false;
                // Other cases wait for TravelTo to confirm arrival through the callback.
                yield return TravelTo(player, destination, destinationRotation, success => arrived = success);
                if (!arrived) yield break;
                if (leaving) { LeaveParty(player); yield break; }
                // Arriving in an Open or Active run joins the party. Deaths are published first,
                // then the player is added, marked as entered and the party saved, and only then
                // are attempts recounted.
                if (State is RoomState.Open or RoomState.Active)
                {
                    PublishDeaths(player);
                    Party.Join(player.GetPlayerID(), player.GetPlayerName());
                    SetLocalEntry(player, true);
                    Party.Save(Data);
                    CountDeaths();
                }

                // Only an arrival into an Open run starts the encounter; later arrivals stop here.
                if (State != RoomState.Open) yield break;
                EventDefinition definition = new DeserializerBuilder()
                    .IgnoreUnmatchedProperties().Build()
                    .Deserialize<EventDefinition>(Data.GetString(Prefix + "Definition", ""));
                if (definition == null)
                {
                    // Never silently substitute a tier's default (or empty!) encounter.
                    SetState(RoomState.Recovery);
                    Tell("The event configuration is unavailable. Return through the exit.");
                    yield break;
                }
                // Without at least one spawn point the run moves to Recovery instead of starting.
                var points = SpawnPoints();
                if (points.Length == 0) { SetState(RoomState.Recovery); Tell("The room has no safe spawn points. Return through the entrance."); yield break; }

                // Starting brackets the runner's creation; kill reports and Update treat Starting
                // like Active, and Active follows once the runner's first progress is saved.
                SetState(RoomState.Starting);
                if (!EncounterRunner.Validate(definition, out string failure))
                {
                    SetState(RoomState.Recovery);
                    Debug.LogError("[Valheim Endgame] Start requires recovery: " + failure);
                    Tell("The encounter could not start safely. Return through the exit and close the room.");
                    yield break;
                }
                var effects = Effects;
                Encounter = new EncounterRunner(this, definition, effects, points);
                Encounter.Save();
                SetState(RoomState.Active);
                Tell(string.IsNullOrWhiteSpace(definition.StartMessage)
                    ? $"Tier {definition.Tier} has started." : definition.StartMessage);
            }
            finally { ReleaseControl(); }
        }

        /// <summary>
        /// Phase one retries the teleport every 0.1 seconds for up to 3 seconds while this peer
        /// keeps control and the player lives. Phase two waits up to 30 seconds for the teleport to
        /// finish. Success needs the player alive, not teleporting, within 4 units of the
        /// destination and still controlled; any other outcome reports false and shows a message.
        /// </summary>
        private IEnumerator TravelTo(Player player, Vector3 destination,
            Quaternion rotation, Action<bool> completed)
        {
            float startDeadline = Time.unscaledTime + 3f;
            bool started = false;
            while (Controlled(player) && !player.IsDead() && Time.unscaledTime < startDeadline)
            {
                if (!player.IsTeleporting() && player.TeleportTo(destination, rotation, true))
                { started = true; break; }
                yield return new WaitForSeconds(0.1f);
            }
            if (started)
            {
                float arrivalDeadline = Time.unscaledTime + 30f;
                while (player != null && player.IsTeleporting() && Time.unscaledTime < arrivalDeadline)
                    yield return null;
                if (player != null && !player.IsDead() && !player.IsTeleporting()
                    && Vector3.Distance(player.transform.position, destination) <= 4f && Controlled(player))
                { completed(true); yield break; }
            }
            completed(false);
            Tell("Portal travel did not complete. Wait a moment and try again.");
        }

        /// <summary>
        /// Runs on the dying local player's peer. It counts only deaths inside a room of the
        /// current run, for a party member whose entry is this run, while Active or Starting. The
        /// count is stored on the player as "runId|count", capped at 1000; then the player leaves
        /// the party and the count is published on their character record for the owner to collect.
        /// </summary>
        internal void RecordDeath(Player player)
        {
            if (!Ready || player != Player.m_localPlayer || !Contains(player.transform.position)
                || !Party.HasHistory(player.GetPlayerID()) || LocalEntry(player) != RunId || State is not (RoomState.Active or RoomState.Starting)) return;
            int deaths = Math.Min(1000, LocalDeaths(player) + 1);
            player.m_customData[DeathCounterKey] = RunId + "|" + deaths;
            LeaveParty(player);
            PublishDeaths(player);
            if (IsOwner) CountDeaths();
        }
        private string DeathCounterKey => "melravex.ValheimEndgame.Deaths." + RunId;

        /// <summary>
        /// Returns the larger of the party's saved count and the local counter, so a lost local
        /// value never lowers it. A second key built from the record id is also tried. A local
        /// value is used only when it has two fields and the first equals the current run. Example:
        /// party 2 and local "run|3" give 3; a local value from another run gives 2.
        /// </summary>
        private int LocalDeaths(Player player)
        {
            int saved = Party.Deaths(player.GetPlayerID());
            if (!player.m_customData.TryGetValue(DeathCounterKey, out string local)
                && !player.m_customData.TryGetValue("melravex.ValheimEndgame.Deaths." + NetworkId, out local)) return saved;
            string[] parts = local.Split('|');
            return parts.Length == 2 && parts[0] == RunId && int.TryParse(parts[1], out int value)
                ? Math.Max(saved, Math.Min(1000, value)) : saved;
        }

        /// <summary>
        /// Writes run and count onto the player's own character record and forces it to be sent, so
        /// the owner's ReconcileParty can read it; nothing is written when both values already
        /// match.
        /// </summary>
        private void PublishDeaths(Player player)
        {
            ZDO record = player.GetComponent<ZNetView>().GetZDO(); int deaths = LocalDeaths(player);
            if (record.GetString("VE_EncounterDeathRun", "") == RunId && record.GetInt("VE_EncounterDeaths", 0) == deaths)
                return;
            record.Set("VE_EncounterDeathRun", RunId);
            record.Set("VE_EncounterDeaths", deaths);
            ZDOMan.instance.ForceSendZDO(record.m_uid);
        }

        /// <summary>
        /// Rebuilds the runner on a peer that has just become owner. The saved definition must
        /// validate and the room needs spawn points and a safe floor, otherwise it throws and
        /// Update moves the run to Recovery. Saved progress is applied before the runner is stored,
        /// and the state is forced to Active even if it was Starting.
        /// </summary>
        private void RestoreEncounter()
        {
            var definition = new DeserializerBuilder()
                .IgnoreUnmatchedProperties().Build()
                .Deserialize<EventDefinition>(Data.GetString(Prefix + "Definition", ""));
            if (definition == null || !EncounterRunner.Validate(definition, out _))
                throw new InvalidOperationException("Saved encounter definition is unavailable.");
            var points = SpawnPoints();
            if (points.Length == 0 || !SafeArrival()) throw new InvalidOperationException("Saved room floor is unavailable.");
            var effects = Effects;
            var runner = new EncounterRunner(this, definition, effects, points);
            runner.Restore(Data.GetString(Prefix + "Progress", ""));
            Encounter = runner;
            SetState(RoomState.Active);
            Debug.Log($"[Valheim Endgame] Restored encounter {RunId}; group={Encounter.Group}; alive={Encounter.Alive}; attempts={Attempts}");
        }

        /// <summary>
        /// Recounts attempts after reconciling the party: remaining = max(0, TotalAttempts - total
        /// deaths). With 6 total and 2 deaths, 4 remain; at 0 the run fails. Only Open, Active and
        /// Starting runs are counted, so deaths after completion cannot fail it.
        /// </summary>
        private void CountDeaths()
        {
            if (!IsOwner) return;
            ReconcileParty();
            if (State is not (RoomState.Open or RoomState.Active or RoomState.Starting)) return;
            int attempts = Math.Max(0, TotalAttempts - Party.TotalDeaths);
            if (attempts != Attempts) Data.Set(Prefix + "Attempts", attempts);
            if (attempts == 0) SetState(RoomState.Failed);
        }

        /// <summary>
        /// Sends the local player to ReturnPoint when they stand in a room that is closing or
        /// closed, or in any room once the run has Failed or is Closing. Only a controller also
        /// removes them from the party here.
        /// </summary>
        private void EvacuateLocalPlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            int occupied = RoomAt(player.transform.position);
            if (occupied < 0 || (!IsRoomUnavailable(occupied) && State is not (RoomState.Failed or RoomState.Closing))) return;
            if (player.TeleportTo(ReturnPoint.position, ReturnPoint.rotation, true) && IsController) LeaveParty(player);
        }

        /// <summary>
        /// Ends an Active or Starting run with its result after claiming ownership. Completion is
        /// captured once, guarded by CompletedAt, from a party reconciled just before; AliveInside
        /// decides who was present.
        /// </summary>
        internal void Finished(bool completed)
        {
            if (!Ready || State is not (RoomState.Active or RoomState.Starting)) return;
            view.ClaimOwnership();
            if (completed && Data.GetLong(Prefix + "CompletedAt", 0L) == 0)
            {
                ReconcileParty();
                Party.CaptureCompletion(Data, AliveInside);
                Data.Set(Prefix + "CompletedAt", ZNet.instance.GetTime().Ticks);
            }
            SetState(completed ? RoomState.Complete : RoomState.Failed);
            if (completed) RecordCompletion();
        }

        /// <summary>
        /// Runs on every Update on every peer. The owner or the server records a completed run on
        /// the leaderboard. Each peer separately credits tier progression to its own local player
        /// if eligible, unless the record disables progression.
        /// </summary>
        private void RecordCompletion()
        {
            if (Ready && Data.GetLong(Prefix + "CompletedAt", 0L) != 0L
                && (view.IsOwner() || ZNet.instance.IsServer()))
                LeaderboardService.Instance?.EnsureRecorded(NetworkId, RunId);
            var player = Player.m_localPlayer;
            if (Ready && Data.GetBool("VE_AdvancesProgression", true) && player != null
                && Party.IsEligible(player.GetPlayerID()) && Data.GetLong(Prefix + "CompletedAt", 0L) != 0L)
                TabletProgression.Complete(player, Data.GetInt(Prefix + "Tier", 0), NetworkId, RunId);
        }

        /// <summary>
        /// Stops the waves and moves an Active or Starting run to Recovery, with a status telling
        /// players to leave; ignored on non-owners and in other states.
        /// </summary>
        internal void FailHazards(string reason)
        {
            if (!IsOwner || State is not (RoomState.Active or RoomState.Starting)) return;
            Encounter?.Stop();
            ReportCleanup($"Hazard setup failed: {reason}. Leave through the gateway and close the room.");
            SetState(RoomState.Recovery);
        }

        internal bool Contains(Vector3 position) => RoomAt(position) >= 0;

        /// <summary>
        /// Returns the first room index, from 0 to the current one, whose bounds contain the
        /// position, or -1 when Idle or outside all rooms. Bounds come from the built room when
        /// present, else from saved layout data, so peers without the geometry can still test
        /// positions.
        /// </summary>
        internal int RoomAt(Vector3 position)
        {
            if (!Ready || State == RoomState.Idle) return -1;
            for (int i = 0; i <= RoomIndex; i++)
                if (BoundsForRoom(i).Contains(position)) return i;
            return -1;
        }

        private Bounds BoundsForRoom(int index) => rooms.TryGetValue(index, out var placed)
            ? placed.Bounds : RoomLayout.Bounds(Data, index);
        /// <summary>
        /// A room is unavailable once its bit is set in ClosingRooms or ClosedRooms; -1 from RoomAt
        /// is never unavailable. Example: ClosedRooms 0b101 makes rooms 0 and 2 unavailable.
        /// </summary>
        internal bool IsRoomUnavailable(int index) => index >= 0
            && ((Data.GetInt(Prefix + "ClosingRooms", 0) | Data.GetInt(Prefix + "ClosedRooms", 0)) & 1 << index) != 0;
        internal bool ContainsActiveRoom(Vector3 position) => Ready && room != null && roomBounds.Contains(position);
        internal ZDO[] ActiveRoomRecords() => RoomCleanup.Records(roomBounds);

        /// <summary>
        /// ClearedRooms only grows; a count at or below the saved one is ignored. Progress is saved
        /// first, then every non-player character, projectile and hazard tagged with this run is
        /// removed.
        /// </summary>
        internal void MarkRoomCleared(int count)
        {
            if (!IsOwner || Data.GetInt(Prefix + "ClearedRooms", 0) >= count) return;
            Encounter?.Save();
            Data.Set(Prefix + "ClearedRooms", count);
            // Remove the cleared wave's creatures, projectiles and hazards.
            foreach (var record in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString("VE_Encounter", "") == RunId).ToArray())
            {
                var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                if (prefab != null && ((prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null)
                    || prefab.GetComponent<Projectile>() != null || prefab.GetComponent<RoomHazard>() != null))
                    RoomCleanup.Remove(record);
            }
            Tell("Room cleared. The exit gate is open.");
        }

        /// <summary>
        /// Handles a room's exit portal. The portal's room must be cleared, not closing or closed,
        /// not past the current room, and the room the player stands in.
        /// </summary>
        private IEnumerator AdvanceRoom(Player player, RoomPortal portal)
        {
            if (IsRoomUnavailable(portal.RoomIndex) || !IsRoomCleared(portal.RoomIndex)
                || portal.RoomIndex > RoomIndex || RoomAt(player.transform.position) != portal.RoomIndex)
            { Tell("Clear this room before using its exit."); yield break; }
            // Once the run is over or recovering, an exit leads out to ReturnPoint instead of
            // onward; a Complete run stays open for others, and any other such state moves to
            // Closing.
            if (State is RoomState.Complete or RoomState.Failed or RoomState.Closing or RoomState.Recovery)
            {
                if (IsController)
                {
                    if (player.TeleportTo(ReturnPoint.position, ReturnPoint.rotation, true))
                    {
                        LeaveParty(player);
                        // A completed encounter stays open for the rest of the party.
                        if (State != RoomState.Complete) SetState(RoomState.Closing);
                        EncounterTravel.Instance.Publish(Data);
                    }
                    yield break;
                }
                bool returned = false; yield return TravelTo(player, ReturnPoint.position,
                    ReturnPoint.rotation, success => returned = success);
                if (returned) LeaveParty(player);
                if (returned && State != RoomState.Complete) SetState(RoomState.Closing);
                yield break;
            }
            if (State != RoomState.Active)
            { Tell("This room exit is unavailable. Use the entrance to return."); yield break; }

            int previous = RoomIndex;
            // The current room's exit builds the next room first; an earlier room's exit leads to
            // the current room, which is already built.
            if (portal.RoomIndex == previous && !PrepareNextRoom()) yield break;

            Vector3 destination = arrivalPoint;
            Quaternion destinationRotation = arrivalRotation;
            if (IsRoomUnavailable(RoomIndex) || !SafeArrival()) { Tell("The next room entrance is unavailable."); yield break; }
            bool arrived = false; yield return TravelTo(player, destination,
                destinationRotation, success => arrived = success);

            // If travel fails right after this call advanced the index, the index is rolled back
            // and the geometry rebuilt; an index advanced earlier is left as is.
            if (!arrived)
            {
                if (Controlled(player) && RoomIndex == previous + 1)
                {
                    Data.Set(Prefix + "RoomIndex", previous);
                    EnsureRoom();
                }
                yield break;
            }
            // After arrival, the runner spawns in the new room.
            Encounter?.SetSpawnPoints(SpawnPoints());
            if (IsController) EncounterTravel.Instance.Publish(Data);
        }

        /// <summary>
        /// Selects and saves the layout for the next index, advances RoomIndex and builds the room,
        /// then checks floor, spawn points and hazard setup. Physics.SyncTransforms lets the
        /// raycasts see the newly placed colliders. On any failure the index is restored and the
        /// previous room rebuilt; if that room is already closing or closed, the run goes to
        /// Recovery.
        /// </summary>
        private bool PrepareNextRoom()
        {
            int previous = RoomIndex;
            try
            {
                RoomLayout.Select(Data, previous + 1);
                Data.Set(Prefix + "RoomIndex", previous + 1);
                EnsureRoom();
                Physics.SyncTransforms();
                if (!SafeArrival() || SpawnPoints().Length == 0)
                    throw new InvalidOperationException("No safe arrival or spawn points.");
                RoomHazards.Validate(room, Effects);
                Encounter?.SetSpawnPoints(SpawnPoints());
                PublishSummary();
                return true;
            }
            catch (Exception exception)
            {
                Data.Set(Prefix + "RoomIndex", previous); EnsureRoom();
                Tell("The next room is unavailable: " + exception.Message);
                if (IsRoomUnavailable(previous)) SetState(RoomState.Recovery);
                return false;
            }
        }

        /// <summary>
        /// Requires a run that is not idle and not busy, closing rights, and the player in a room
        /// or within 6 units of the altar.
        /// </summary>
        internal bool CanEndEncounter(Player player) => Ready && !busy && State != RoomState.Idle && CanManage(player)
            && (Contains(player.transform.position) || Vector3.Distance(player.transform.position, transform.position) <= 6f);

        internal string EndEncounterHint
            => "\n[" + (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace")
                + " + $KEY_Use] End encounter and recover belongings";

        /// <summary>
        /// Ends the run from within 5 units of the altar. A separate controller receives a close
        /// request; otherwise each refusal is reported and the interaction consumed.
        /// </summary>
        internal bool EndFromAltar(Humanoid user)
        {
            if (!Ready || user != Player.m_localPlayer
                || user is not Player player || !NearAltar(player)) return false;
            if (HasController) return RequestRemoteClose(player);
            if (State == RoomState.Closing) { Tell("The room is already closing."); return true; }
            if (busy) { Tell("Encounter control is busy. Try again shortly."); return true; }
            if (State == RoomState.Idle) { Tell("There is no encounter to end."); return true; }
            if (!CanManage(player)) { Tell("Only encounter participants can close this room."); return true; }
            EndEncounter(player);
            Tell("Ending encounter. Recovering belongings beside the Dungeon Master.");
            return true;
        }

        internal void EndEncounter(Player player)
        {
            if (HasController) { RequestRemoteClose(player); return; }
            StartCoroutine(EndEncounterRoutine(player));
        }

        /// <summary>
        /// The run id is captured first so that a run replaced during the ownership wait is not
        /// closed. The runner stops and the state becomes Closing; if a player inside cannot be
        /// teleported out, the run moves to Recovery so they can walk out through the gateway.
        /// </summary>
        private IEnumerator EndEncounterRoutine(Player player)
        {
            string run = RunId;
            busy = true;
            try
            {
                yield return Own(player, 30);
                if (!Controlled(player)) { Tell("Could not obtain encounter control. Try again."); yield break; }
                if (RunId != run || State == RoomState.Idle || !CanManage(player)
                    || !Contains(player.transform.position)
                    && Vector3.Distance(player.transform.position, transform.position) > 6f) yield break;
                Encounter?.Stop();
                // The encounter is over even if a living participant needs to walk out.
                SetState(RoomState.Closing);
                PublishSummary();
                if (Contains(player.transform.position) && !player.TeleportTo(ReturnPoint.position, ReturnPoint.rotation, true))
                {
                    SetState(RoomState.Recovery);
                    PublishSummary();
                    Tell("Encounter stopped. Use the room gateway to leave, then close it at the altar.");
                }
            }
            finally { ReleaseControl(); }
        }

        /// <summary>
        /// busy is set before starting so Update cannot start cleanup twice; Cleanup clears it in
        /// its finally, so Update retries on a later pass.
        /// </summary>
        private void BeginCleanup()
        {
            if (busy) return;
            busy = true;
            StartCoroutine(CleanupSafely());
        }

        /// <summary>
        /// Owner-side, once a second. It saves the bounds of built rooms so other peers can test
        /// positions, asks for server occupancy when this peer is a client, then works through each
        /// cleared room in turn.
        /// </summary>
        private void RetireCompletedRooms()
        {
            if (IsController || State == RoomState.Idle || Time.unscaledTime < nextRetirementUpdate) return;
            nextRetirementUpdate = Time.unscaledTime + 1f;
            foreach (var room in rooms) RoomLayout.SaveBounds(Data, room.Key, room.Value.Bounds);
            int cleared = Math.Min(Data.GetInt(Prefix + "ClearedRooms", 0), RoomIndex + 1);
            if (cleared > 0 && !ZNet.instance.IsServer() && !IsController) RoomOccupancy.Request(this);
            for (int i = 0; i < cleared; i++)
            {
                int bit = 1 << i;
                bool closing = (Data.GetInt(Prefix + "ClosedRooms", 0) & bit) != 0;
                var bounds = BoundsForRoom(i);
                // Any player inside resets that room's empty timer.
                if (!RoomIsEmpty(i, bounds)) { emptySince.Remove(i); continue; }
                // A room must be seen empty for 2 seconds across passes before its ClosingRooms
                // bit is set; the first empty pass only records the time.
                if (!closing)
                {
                    if (!emptySince.TryGetValue(i, out float since))
                    { emptySince[i] = Time.unscaledTime; continue; }
                    if (Time.unscaledTime - since < 2f) continue;
                    Data.Set(Prefix + "ClosingRooms", Data.GetInt(Prefix + "ClosingRooms", 0) | bit);
                }
                // Every record inside the bounds except this one is examined each pass, even in
                // rooms already closed, so later drops are swept as well.
                var records = RoomCleanup.Records(bounds).Where(record => record.m_uid != NetworkId).ToArray();
                bool blocked = false;
                foreach (var record in records)
                {
                    var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                    if (prefab != null && prefab.GetComponent<Player>() != null) continue;
                    string owner = record.GetString("VE_Encounter", "");
                    // Objects tagged with another run block closure and are left in place.
                    if (owner.Length > 0 && owner != RunId)
                    {
                        // A newly entered encounter may already occupy this geometry.
                        ReportCleanup($"Room {i + 1} overlaps another encounter object; closure is waiting.");
                        blocked = true; continue;
                    }
                    // Graves go to the recovery spiral. Any other object is removed, and each
                    // removal blocks closure until a later pass finds nothing left.
                    if (prefab != null && prefab.GetComponentInChildren<TombStone>(true) != null) RecoverBelongings(record);
                    else { RoomCleanup.Remove(record); blocked = true; }
                }
                // ClosedRooms is set on the first pass that finds nothing left to remove.
                if (!blocked && !closing)
                {
                    Data.Set(Prefix + "ClosedRooms", Data.GetInt(Prefix + "ClosedRooms", 0) | bit);
                    emptySince.Remove(i);
                    Debug.Log($"[Valheim Endgame] Completed room {i + 1} closed; graves recovered and remaining loot removed.");
                }
            }
            // Once the current room is cleared and closed, an Active run builds the next room, and
            // a Complete run with every room closed moves to Closing.
            if (!CurrentRoomCleared || (Data.GetInt(Prefix + "ClosedRooms", 0) & (1 << RoomIndex)) == 0) return;
            if (State == RoomState.Active) PrepareNextRoom();
            else if (State == RoomState.Complete
                && Enumerable.Range(0, RoomIndex + 1).All(index => (Data.GetInt(Prefix + "ClosedRooms", 0) & 1 << index) != 0))
                SetState(RoomState.Closing);
        }

        /// <summary>
        /// The server checks the room directly. Elsewhere, any loaded player inside means occupied,
        /// and a controller never treats a room as empty. An altar client trusts the server's empty
        /// mask only if it is at most 2 seconds old.
        /// </summary>
        private bool RoomIsEmpty(int index, Bounds bounds)
        {
            if (ZNet.instance.IsServer()) return !RoomCleanup.HasPlayers(bounds);
            if (Player.GetAllPlayers().Any(player => bounds.Contains(player.transform.position))) return false;
            if (IsController) return false;
            return (confirmedEmptyRooms & (1 << index)) != 0
                && Time.unscaledTime - occupancyConfirmedAt <= 2f;
        }

        /// <summary>
        /// Receives the server's empty-room mask for this run; rooms reported occupied lose their
        /// empty timer, so the 2-second wait starts over.
        /// </summary>
        internal void ConfirmRoomOccupancy(string run, int empty)
        {
            if (!IsOwner || run != RunId) return;
            confirmedEmptyRooms = empty; occupancyConfirmedAt = Time.unscaledTime;
            foreach (int index in emptySince.Keys.Where(index => (empty & (1 << index)) == 0).ToArray())
                emptySince.Remove(index);
        }

        /// <summary>
        /// Places each recovered grave on a spiral around RecoveryPoint. The angle advances by a
        /// fixed step per recovery, the radius is 0.4 times the square root of the count modulo
        /// 100, and the height rises 0.2 per hundred. Example: count 4 gives radius 0.8 at height
        /// 0.2; count 150 gives radius about 2.83 at height 0.4. It throws instead of placing
        /// belongings back inside a room.
        /// </summary>
        private void RecoverBelongings(ZDO record)
        {
            int recovered = Data.GetInt(Prefix + "RecoveredCount", 0);
            float angle = recovered * 2.399963f;
            float distance = 0.4f * Mathf.Sqrt(recovered % 100);
            const int rings = 100;
            var position = RecoveryPoint.position + new Vector3(
                Mathf.Cos(angle) * distance, .2f + recovered / rings * .2f, Mathf.Sin(angle) * distance);
            if (Contains(position)) throw new InvalidOperationException("Recovery point is inside the encounter room.");
            RoomCleanup.Recover(record, position, false);
            Data.Set(Prefix + "RecoveredCount", recovered + 1);
        }

        /// <summary>
        /// Steps Cleanup by hand because C# does not allow yield return inside a try block that has
        /// a catch. An exception from any step clears busy, logs, and on the owner moves the run to
        /// Recovery with a status.
        /// </summary>
        private IEnumerator CleanupSafely()
        {
            IEnumerator steps = Cleanup();
            while (true)
            {
                try
                {
                    if (!steps.MoveNext()) yield break;
                }
                catch (Exception exception)
                {
                    busy = false;
                    Debug.LogError("[Valheim Endgame] Cleanup failed; saved room retained: " + exception);
                    if (Ready && view.IsOwner())
                    {
                        ReportCleanup("Cleanup failed. Room retained; retry recovery at the altar.");
                        SetState(RoomState.Recovery);
                    }
                    yield break;
                }
                yield return steps.Current;
            }
        }

        /// <summary>
        /// One cleanup pass, repeated by Update until the altar reaches Idle. It waits for the
        /// leaderboard to confirm a completed run and for 15 seconds after completion, then needs
        /// no living player in any room before recovering graves and removing other run objects.
        /// Every early exit releases control, so the next pass starts over.
        /// </summary>
        private IEnumerator Cleanup()
        {
            try
            {
                Encounter?.Stop();
                long completedAt = Data.GetLong(Prefix + "CompletedAt", 0L);
                if (completedAt != 0L && LeaderboardService.Instance?.EnsureRecorded(NetworkId, RunId) != true)
                { ReportCleanup("Waiting for the server to save the completed encounter."); yield break; }
                // Example: a run completed 10 seconds ago exits here and is tried again on a later
                // Update.
                if (completedAt != 0L && ZNet.instance.GetTime().Ticks - completedAt
                    < TimeSpan.FromSeconds(15).Ticks) yield break;
                yield return new WaitForSeconds(1f);
                if (!Ready || !view.IsOwner()) yield break;
                if (Player.GetAllPlayers().Any(p => !p.IsDead() && Contains(p.transform.position)))
                {
                    ReportCleanup("Waiting for living players to leave the room."); yield break;
                }
                var records = CleanupRecords();
                int recovered = Data.GetInt(Prefix + "RecoveredCount", 0);
                string failure = "";
                foreach (var record in records)
                {
                    if (!Ready || !view.IsOwner()) yield break;
                    var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                    string owner = record.GetString("VE_Encounter", "");
                    if (owner.Length > 0 && owner != RunId)
                    { failure = $"Overlapping encounter object {record.m_uid}; retained for recovery."; continue; }
                    var action = RoomCleanup.Classify(prefab);
                    if (action == RoomCleanup.Action.Retain) continue;
                    // Inside a cleared room, everything except graves is removed, whatever
                    // Classify chose.
                    if (IsRoomCleared(RoomAt(record.GetPosition()))
                        && prefab != null && prefab.GetComponentInChildren<TombStone>(true) == null)
                        action = RoomCleanup.Action.Remove;
                    if (action == RoomCleanup.Action.Recover)
                    { RecoverBelongings(record); recovered = Data.GetInt(Prefix + "RecoveredCount", 0); }
                    else if (action == RoomCleanup.Action.Remove) RoomCleanup.Remove(record);
                    else failure = $"Retained {prefab?.name ?? record.GetPrefab().ToString()} ({record.m_uid}) for recovery.";
                }
                Physics.SyncTransforms();
                // Any retained object stops the close: the run goes to Recovery and the reason is
                // shown.
                if (failure.Length > 0)
                {
                    ReportCleanup(failure); SetState(RoomState.Recovery);
                    Tell(failure + " Recovered belongings are beside the Dungeon Master."); yield break;
                }

                ReportCleanup($"Removing encounter objects; recovered {recovered} belongings/loot objects.");
                yield return new WaitForSeconds(1f);
                if (!Ready || !view.IsOwner() || Player.GetAllPlayers().Any(p => !p.IsDead() && Contains(p.transform.position))) yield break;
                // After a second, non-retained objects still present keep the room from closing.
                var remaining = CleanupRecords().Where(z => RoomCleanup.Classify(ZNetScene.instance.GetPrefab(z.GetPrefab())) != RoomCleanup.Action.Retain).ToArray();
                if (remaining.Length > 0)
                {
                    ReportCleanup($"Waiting for removal of {remaining.Length} room objects.");
                    // The first waiting pass stamps CleanupStarted; if objects remain more than 30
                    // seconds later, the run goes to Recovery.
                    long started = Data.GetLong(Prefix + "CleanupStarted", 0L);
                    if (started == 0L) Data.Set(Prefix + "CleanupStarted", ZNet.instance.GetTime().Ticks);
                    else if (ZNet.instance.GetTime().Ticks - started > TimeSpan.FromSeconds(30).Ticks)
                    { ReportCleanup($"Removal has not completed for {remaining[0].m_uid}. Retry recovery at the altar."); SetState(RoomState.Recovery); }
                    yield break;
                }
                // Nothing remains, so the run keys are reset, the state returns to Idle and the
                // local visuals are cleared.
                Encounter = null;
                Data.Set(Prefix + "Definition", ""); Data.Set(Prefix + "Progress", ""); Data.Set(Prefix + "Effects", "");
                Data.Set(Prefix + "RunId", "");
                Data.Set(Prefix + "Player", 0L); Data.Set(Prefix + "Tablet", ""); Data.Set(Prefix + "Participants", "");
                Data.Set(Prefix + "CompletionPlayers", ""); Data.Set(Prefix + "Attempts", 0); Data.Set(Prefix + "TotalAttempts", 0);
                Data.Set(Prefix + "Reservation", 0L); Data.Set(Prefix + "CompletedAt", 0L); Data.Set(Prefix + "CleanupStarted", 0L);
                Data.Set(Prefix + "CleanupStatus", ""); Data.Set(Prefix + "RecoveredCount", 0); SetState(RoomState.Idle); ClearVisuals();
                Debug.Log($"[Valheim Endgame] Room closed; recovered {recovered} grave/item objects.");
            }
            finally { ReleaseControl(); }
        }

        /// <summary>
        /// Candidates are every record except this one that lies in a room or is tagged with the
        /// current run; the tag test is skipped when no run id is set.
        /// </summary>
        private ZDO[] CleanupRecords() => ZDOMan.instance.m_objectsByID.Values
            .Where(z => z.m_uid != NetworkId && (Contains(z.GetPosition())
                || (RunId.Length > 0 && z.GetString("VE_Encounter", "") == RunId))).ToArray();

        /// <summary>
        /// Writes the status only when it changes, so repeated passes do not flood the log or
        /// rewrite the record.
        /// </summary>
        private void ReportCleanup(string message)
        {
            if (CleanupStatus == message) return;
            Data.Set(Prefix + "CleanupStatus", message);
            Debug.Log("[Valheim Endgame] Cleanup " + RunId + ": " + message);
        }

        /// <summary>
        /// Brings the local visuals in line with saved state: the tablet display while Idle with a
        /// tablet, nothing else while Idle, and for a running encounter the rooms plus one portal
        /// per remaining attempt.
        /// </summary>
        private void RefreshVisuals()
        {
            if (HasTablet && State == RoomState.Idle && display == null)
            {
                var attach = ItemStand.GetAttachPrefab(TabletItem.VisualPrefab(ReadTablet().GetAllItems()[0]));
                if (attach != null) display = Instantiate(ItemStand.GetAttachGameObject(attach), DisplayPoint.position, DisplayPoint.rotation, DisplayPoint);
            }
            if (!HasTablet || State != RoomState.Idle)
            {
                if (display != null) { Destroy(display); display = null; }
            }
            if (State == RoomState.Idle)
            {
                if (room != null || portals.Count > 0 || portalLoop != null) ClearVisuals();
                return;
            }
            // An altar with a separate controller builds no rooms; a controller builds rooms but
            // no portals.
            if (!HasController) EnsureRoom();
            if (IsController) return;
            // Portal count: none when the current room is closing or closed, one in Recovery, none
            // in Failed or Closing, else one per remaining attempt. Example: Active with 3
            // attempts shows portals 0–2; after a death the highest one is destroyed.
            int requested = IsRoomUnavailable(RoomIndex) ? 0 : State == RoomState.Recovery ? 1
                : State is RoomState.Failed or RoomState.Closing ? 0 : Attempts;
            if (requested > 0 && portalLoop == null) portalLoop = RoomPortalAssets.CreateLoop(transform);
            if (requested == 0 && portalLoop != null)
            {
                Destroy(portalLoop);
                portalLoop = null;
            }
            while (portals.Count > requested)
            {
                Destroy(portals[portals.Count - 1].gameObject);
                portals.RemoveAt(portals.Count - 1);
            }
            while (portals.Count < requested)
            {
                int index = portals.Count; var position = PortalPositions[index];
                portals.Add(RoomPortalAssets.Create(this, position.position, position.rotation, index));
            }
        }

        /// <summary>
        /// Builds every missing, not-closed room from 0 to RoomIndex and makes the current one
        /// active. RoomIndex must be 0–14 so that each room fits a bit of the int masks. Closed
        /// rooms and rooms past the index are destroyed first, and it returns early when the active
        /// room is already current. The owner saves each new room's bounds. The arrival point is
        /// one unit in front of and below the entrance marker, snapped to the floor when one is
        /// found.
        /// </summary>
        private void EnsureRoom()
        {
            if (RoomIndex is < 0 or >= 15)
                throw new InvalidOperationException("Invalid saved room index.");
            foreach (int index in rooms.Keys.Where(index => (Data.GetInt(Prefix + "ClosedRooms", 0) & 1 << index) != 0 || index > RoomIndex).ToArray())
            {
                rooms[index].Destroy();
                rooms.Remove(index);
            }
            if (room != null && rooms.TryGetValue(RoomIndex, out var current) && room == current.Geometry) return;
            for (int index = 0; index <= RoomIndex; index++)
            {
                if ((Data.GetInt(Prefix + "ClosedRooms", 0) & (1 << index)) != 0 || rooms.ContainsKey(index)) continue;
                string prefab = RoomLayout.Room(Data, index);
                if (!RoomAssets.HasRoom(prefab)) throw new InvalidOperationException("Unknown saved room: " + prefab);
                var origin = RoomPosition(BaseOrigin, index);
                var placed = new RoomInstance(this, prefab, index, origin, transform.rotation);
                rooms.Add(index, placed);
                if (IsOwner) RoomLayout.SaveBounds(Data, index, placed.Bounds);
            }
            if (room != null)
            {
                // The hazards component on the previously active geometry is disabled and
                // destroyed, so hazards run only in the active room.
                var legacy = room.GetComponent<RoomHazards>();
                if (legacy != null) { legacy.enabled = false; Destroy(legacy); }
            }
            if (!rooms.TryGetValue(RoomIndex, out var active)) { room = null; return; }
            room = active.Geometry;
            roomBounds = active.Bounds;
            var markers = room.GetComponent<EndgameRoom>();
            var marker = markers.Entrance;
            arrivalPoint = marker.position + marker.forward - marker.up;
            arrivalRotation = marker.rotation;
            if (FindFloor(arrivalPoint, out Vector3 floor)) arrivalPoint = floor;
            room.AddComponent<RoomHazards>().Configure(this, room, Effects);
        }

        /// <summary>
        /// Arrival is safe when a ray from 2 units above the point, reaching 4 units down, hits a
        /// floor collider of the active room whose normal y exceeds 0.7, about 45 degrees of slope
        /// at most.
        /// </summary>
        private bool SafeArrival() => room != null
            && Physics.Raycast(arrivalPoint + Vector3.up * 2f, Vector3.down, out var hit, 4f,
                FloorMask, QueryTriggerInteraction.Ignore)
            && hit.normal.y > 0.7f && hit.collider.transform.IsChildOf(room.transform);

        private static int FloorMask => RoomFloor.Mask;
        private bool FindFloor(Vector3 marker, out Vector3 point)
        {
            point = default;
            return room != null && RoomFloor.Find(room, marker, out point);
        }

        /// <summary>
        /// Snaps each spawn marker of the active room to the floor, dropping markers with no floor
        /// and any point within 2 units of one already kept.
        /// </summary>
        private Vector3[] SpawnPoints()
        {
            if (room == null) return Array.Empty<Vector3>();
            var candidates = new List<Vector3>();
            foreach (var marker in room.GetComponent<EndgameRoom>().CreatureSpawns)
                if (FindFloor(marker.position, out var point) && candidates.All(p => Vector3.Distance(p, point) > 2f)) candidates.Add(point);
            return candidates.ToArray();
        }

        /// <summary>
        /// Destroys everything built locally and resets occupancy tracking; the saved record is
        /// untouched.
        /// </summary>
        private void ClearVisuals()
        {
            if (portalLoop != null) Destroy(portalLoop);
            portalLoop = null;
            foreach (var portal in portals) if (portal != null) Destroy(portal.gameObject);
            portals.Clear(); foreach (var placed in rooms.Values) placed.Destroy(); rooms.Clear(); emptySince.Clear(); confirmedEmptyRooms = 0; occupancyConfirmedAt = float.NegativeInfinity;
            room = null; if (display != null) Destroy(display); display = null;
        }

        private void SetState(RoomState state)
        {
            Data.Set(Prefix + "State", (int)state);
            Debug.Log($"[Valheim Endgame] Room {view.GetZDO().m_uid}: {state}; attempts={Attempts}; group={CurrentGroup}; alive={LivingCreatures}");
        }
        private bool NearAltar(Player player) => Vector3.Distance(player.transform.position, transform.position) <= 5f;
        private static void Tell(string message) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);

        internal bool IsController => Ready && EncounterController.IsController(Data);
        internal ZDO SavedData => Data;
        /// <summary>
        /// True for an altar that has a controller record id, or that is running and has an altar
        /// identity; such altars forward travel and closing to EncounterTravel.
        /// </summary>
        private bool HasController => Ready && !IsController
            && (!Data.GetZDOID("VE_EncounterController").IsNone()
                || (State != RoomState.Idle && Data.GetString("VE_AltarIdentity", "").Length != 0));

        /// <summary>
        /// Copies the altar's positions, rotations and portal capacity into the record before the
        /// encounter starts.
        /// </summary>
        private void SaveStagingPositions()
        {
            Data.Set("VE_ReturnPosition", ReturnPoint.position); Data.Set("VE_ReturnRotation", ReturnPoint.eulerAngles);
            Data.Set("VE_RecoveryPosition", RecoveryPoint.position); Data.Set("VE_ExteriorPosition", view.transform.position);
            Data.Set("VE_PortalCapacity", PortalPositions.Length);
            Data.Set("VE_AltarPosition", transform.position); Data.Set("VE_AltarRotation", transform.eulerAngles);
            Data.Set(Prefix + "RewardPosition", Rewards.transform.position);
            Data.Set(Prefix + "RewardRotation", Rewards.transform.eulerAngles);
        }

        /// <summary>
        /// Sets up a newly spawned controller record from the altar. It registers the RPCs, shares
        /// an identity with the altar (creating it once), copies staging positions, and writes the
        /// definition, effects, attempts and layout. It then builds room 0, throws if the floor,
        /// spawn points or hazards fail, and ends in Open with the entry point published.
        /// </summary>
        internal void PrepareController(ZDO altar, string operation, EventDefinition definition,
            TabletEffects effects, string theme, string fixedRoom, int attempts)
        {
            view = GetComponent<ZNetView>();
            view.Register<long>(ControlRpc, RequestControl);
            view.Register<string, string>(CreatureDeathRpc, ReceiveCreatureDeath);
            string identity = altar.GetString("VE_AltarIdentity", "");
            if (identity.Length == 0)
            {
                identity = Guid.NewGuid().ToString("N"); altar.Set("VE_AltarIdentity", identity);
            }
            Data.Set("VE_AltarIdentity", identity);
            Data.Set("VE_SourceAltar", altar.m_uid);
            foreach (string key in new[] { "VE_ReturnPosition", "VE_ReturnRotation",
                "VE_RecoveryPosition", "VE_ExteriorPosition", "VE_Room_RewardPosition", "VE_Room_RewardRotation" })
                Data.Set(key, altar.GetVec3(key, Vector3.zero));
            EncounterController.Bind(this, Data);
            Data.Set(Prefix + "Origin", transform.position);
            Data.Set("VE_Leaderboard", definition.Leaderboard);
            Data.Set("VE_AdvancesProgression", definition.AdvancesProgression);
            Data.Set(Prefix + "WavesPerRoom", definition.WavesPerRoom);
            Data.Set(Prefix + "Tier", definition.Tier);
            Data.Set(Prefix + "Attempts", attempts); Data.Set(Prefix + "TotalAttempts", attempts);
            Data.Set(Prefix + "Player", altar.GetLong(Prefix + "Player", 0L));
            Data.Set(Prefix + "RunId", operation);
            Data.Set(Prefix + "Definition", new SerializerBuilder().Build().Serialize(definition));
            Data.Set(Prefix + "Effects", new SerializerBuilder().Build().Serialize(effects));
            RoomLayout.Initialize(Data, theme, fixedRoom);
            // Non-empty stage room names fix the room chosen for that stage index.
            for (int i = 0; i < definition.StageRooms.Count; i++)
                if (definition.StageRooms[i].Length != 0) Data.Set(Prefix + "SelectedRoom" + i, definition.StageRooms[i]);
            EnsureRoom();
            Physics.SyncTransforms();
            if (!SafeArrival() || SpawnPoints().Length == 0)
                throw new InvalidOperationException("The room has no safe arrival or spawn points.");
            RoomHazards.Validate(room, Effects);
            Data.Set("VE_EntryPosition", arrivalPoint);
            Data.Set("VE_EntryRotation", arrivalRotation.eulerAngles);
            SetState(RoomState.Open);
        }

        /// <summary>
        /// A controller that owns its record republishes only when the
        /// state/attempts/room/closed-mask/status string changes, refreshing the entry point first.
        /// </summary>
        private void PublishSummary()
        {
            if (!IsController || !IsOwner) return;
            string summary = $"{State}:{Attempts}:{RoomIndex}:{Data.GetInt(Prefix + "ClosedRooms", 0)}:{CleanupStatus}";
            if (summary == publishedSummary) return;
            if (room != null)
            {
                Data.Set("VE_EntryPosition", arrivalPoint);
                Data.Set("VE_EntryRotation", arrivalRotation.eulerAngles);
            }
            publishedSummary = summary;
            EncounterTravel.Instance.Publish(Data);
        }

        private bool RequestRemoteClose(Player player)
        {
            EncounterTravel.Instance.Close(this, player);
            return true;
        }

        internal bool DestinationReady => Ready && room != null && SafeArrival();

        /// <summary>
        /// Used when the controller is entered: claims ownership, rebinds, builds the room and, if
        /// an Active run's current room is already cleared, prepares the next one; returns false
        /// only when that fails.
        /// </summary>
        internal bool PrepareEntry()
        {
            if (!Ready)
            {
                view = GetComponent<ZNetView>();
                view.Register<long>(ControlRpc, RequestControl);
                view.Register<string, string>(CreatureDeathRpc, ReceiveCreatureDeath);
            }
            view.ClaimOwnership();
            EncounterController.Bind(this, Data);
            EnsureRoom();
            return !CurrentRoomCleared || State != RoomState.Active || PrepareNextRoom();
        }

        /// <summary>
        /// Admits a player who has arrived in the controller's room. It waits up to about 10
        /// seconds for control and needs the player inside and a safe destination. Recovery admits
        /// without joining; Open or Active joins the party, and the first admission into Open
        /// starts the encounter. result is called only on success.
        /// </summary>
        internal IEnumerator Admit(Player player, Action<bool> result)
        {
            busy = true;
            try
            {
                yield return Own(player, 100);
                if (!Controlled(player) || !Contains(player.transform.position) || !DestinationReady) yield break;
                if (State == RoomState.Recovery) { result(true); yield break; }
                if (State is not (RoomState.Open or RoomState.Active)) yield break;
                PublishDeaths(player);
                Party.Join(player.GetPlayerID(), player.GetPlayerName());
                SetLocalEntry(player, true);
                Party.Save(Data);
                CountDeaths();
                if (State == RoomState.Open)
                {
                    var definition = new DeserializerBuilder().Build()
                        .Deserialize<EventDefinition>(Data.GetString(Prefix + "Definition", ""));
                    if (!EncounterRunner.Validate(definition, out string failure))
                        throw new InvalidOperationException(failure);
                    SetState(RoomState.Starting);
                    Encounter = new EncounterRunner(this, definition, Effects, SpawnPoints());
                    Encounter.Save();
                    SetState(RoomState.Active);
                    if (!string.IsNullOrWhiteSpace(definition.StartMessage)) Tell(definition.StartMessage);
                }
                PublishSummary();
                result(true);
            }
            finally { ReleaseControl(); }
        }

        /// <summary>
        /// Cached locally but reloaded from the record on every Party access, so reads always
        /// reflect the latest saved members.
        /// </summary>
        private readonly EncounterParty party = new();
        /// <summary>
        /// Filled by ReconcileParty and read by AliveInside.
        /// </summary>
        private readonly Dictionary<long, Presence> presentPlayers = new();

        private EncounterParty Party
        {
            get { party.Refresh(Data, RunId); return party; }
        }

        /// <summary>
        /// The local player's saved active run id, or empty when none is stored.
        /// </summary>
        private static string LocalEntry(Player player)
            => player.m_customData.TryGetValue("melravex.ValheimEndgame.ActiveEncounter", out string id) ? id : "";

        /// <summary>
        /// Records or clears the player's current run in their custom data and on their character
        /// record, which ReconcileParty reads. Leaving is skipped when neither source names this
        /// run, so another run's entry survives. The record is rewritten and forced out only when
        /// its value changes.
        /// </summary>
        private void SetLocalEntry(Player player, bool entered)
        {
            var record = player.GetComponent<ZNetView>()?.GetZDO();
            if (!entered && LocalEntry(player) != RunId && record?.GetString("VE_EncounterActiveRun", "") != RunId) return;
            string value = entered ? RunId : "";
            if (entered) player.m_customData["melravex.ValheimEndgame.ActiveEncounter"] = value;
            else if (LocalEntry(player) == RunId) player.m_customData.Remove("melravex.ValheimEndgame.ActiveEncounter");
            if (record == null || record.GetString("VE_EncounterActiveRun", "") == value) return;
            record.Set("VE_EncounterActiveRun", value);
            if (IsController) record.Set("VE_MapEncounter", entered ? NetworkId : ZDOID.None);
            ZDOMan.instance.ForceSendZDO(record.m_uid);
        }

        /// <summary>
        /// Every peer clears the entry; only the owner marks the member inactive in the saved
        /// party.
        /// </summary>
        private void LeaveParty(Player player)
        {
            SetLocalEntry(player, false);
            if (!IsOwner) return;
            var current = Party;
            current.SetActive(player.GetPlayerID(), false);
            current.Save(Data);
        }

        /// <summary>
        /// Keeps the local player's entry consistent on each Update. Being dead, outside the rooms,
        /// or in an idle, failed or closing run leaves the party; otherwise the entry is written
        /// again. Skipped during the intro and while teleporting.
        /// </summary>
        private void MaintainLocalEntry()
        {
            var player = Player.m_localPlayer;
            if (player == null || RunId.Length == 0 || LocalEntry(player) != RunId
                || player.InIntro() || player.IsTeleporting()) return;
            if (player.IsDead() || !Contains(player.transform.position)
                || State is RoomState.Idle or RoomState.Failed or RoomState.Closing)
                LeaveParty(player);
            else SetLocalEntry(player, true);
        }

        /// <summary>
        /// Owner-side. Presence is built from each connected peer's character record, using the
        /// loaded Player where available, and from the local player directly. A member is active
        /// when alive, tagged with this run, and inside a room or still teleporting after being
        /// active, unless the run has Failed or is Closing. Deaths published on character records
        /// are collected only while attempts are being counted.
        /// </summary>
        private void ReconcileParty()
        {
            if (!IsOwner || State == RoomState.Idle || RunId.Length == 0) return;
            var current = Party;
            presentPlayers.Clear();
            // Use each peer's own character record, and the local player's record directly.
            var online = Player.GetAllPlayers();
            foreach (var peer in ZNet.instance.GetPlayerList())
            {
                var viewer = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (viewer == null) continue;
                long id = viewer.GetLong(ZDOVars.s_playerID, 0L);
                if (id == 0L) continue;
                var remote = online.FirstOrDefault(candidate => candidate.GetPlayerID() == id);
                presentPlayers[id] = new Presence(viewer, remote);
            }
            var local = Player.m_localPlayer;
            if (local != null)
            {
                var record = local.GetComponent<ZNetView>()?.GetZDO();
                if (record != null) presentPlayers[local.GetPlayerID()] = new Presence(record, local);
            }
            bool counting = State is RoomState.Open or RoomState.Active or RoomState.Starting;
            foreach (var member in current.Members)
            {
                bool verified = presentPlayers.TryGetValue(member.Id, out var viewer);
                bool present = verified && viewer.Alive
                    && viewer.Record.GetString("VE_EncounterActiveRun", "") == RunId
                    && (Contains(viewer.Position) || (member.Active && viewer.Traveling))
                    && State is not (RoomState.Failed or RoomState.Closing);
                current.SetActive(member.Id, present);
                if (counting && verified && viewer.Record.GetString("VE_EncounterDeathRun", "") == RunId)
                    current.RecordDeaths(member.Id, viewer.Record.GetInt("VE_EncounterDeaths", 0));
            }
            current.Save(Data);
        }

        /// <summary>
        /// Used when capturing completion; depends on presentPlayers from the ReconcileParty call
        /// made just before.
        /// </summary>
        private bool AliveInside(long id)
            => presentPlayers.TryGetValue(id, out var player) && player.Alive
               && Contains(player.Position) && player.Record.GetString("VE_EncounterActiveRun", "") == RunId;
    }
}
