/*
 * Runs a multi-room encounter tied to an altar or to a separate controller object, keeping all
 * shared state in the object's networked ZDO so whichever peer owns it can carry the run on.
 * Player actions at the altar or portals start coroutines that first ask the current owner for
 * control through an RPC with a short reservation. Once control arrives, each coroutine rechecks
 * its conditions, writes the ZDO and releases control. Update, throttled to four passes a second,
 * does the rest: it keeps room geometry and portals in step, tracks party membership and deaths,
 * ticks the encounter, and retires cleared rooms. It then cleans up and returns the altar to Idle.
 * Tablets and offerings stay on the altar as serialized inventories until activation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEndgame
{
    /// <summary>
    /// One component per altar or controller object. Most properties read the ZDO on every call
    /// instead of caching, so their values follow ownership changes made by other peers.
    /// </summary>
    public sealed class RoomRun : MonoBehaviour
    {
        private const string Prefix = "VE_Room_";
        /// <summary>
        /// RPC every peer sends to the current owner to ask for ZDO ownership; Own sends it and
        /// RequestControl handles it.
        /// </summary>
        private const string ControlRpc = "VE_RoomControl";

        public Transform ReturnPoint;
        public Transform RecoveryPoint;
        public Transform DisplayPoint;
        /// <summary>
        /// RefreshVisuals puts portal i at PortalPositions[i], so this array needs at least as many
        /// marks as the largest portal count it is asked to show.
        /// </summary>
        public Transform[] PortalPositions = Array.Empty<Transform>();

        private ZNetView view;
        /// <summary>
        /// Geometry of the current room (RoomIndex); earlier rooms that are still open stay loaded
        /// in rooms as well.
        /// </summary>
        private GameObject room;
        /// <summary>
        /// Bounds of the current room only; ContainsActiveRoom, ActiveRoomRecords and AliveInside
        /// use these instead of every loaded room.
        /// </summary>
        private Bounds roomBounds;
        /// <summary>
        /// Loaded room instances keyed by room index. EnsureRoom builds open rooms up to RoomIndex
        /// that are not yet loaded and destroys closed ones or those past it.
        /// </summary>
        private readonly Dictionary<int, RoomInstance> rooms = new();
        /// <summary>
        /// Time each cleared room was first seen empty. RetireCompletedRooms needs two continuous
        /// seconds of emptiness before it marks a room closing.
        /// </summary>
        private readonly Dictionary<int, float> emptySince = new();
        /// <summary>
        /// Starts at negative infinity so the occupancy bitmask below counts as stale until
        /// ConfirmRoomOccupancy first runs.
        /// </summary>
        private float occupancyConfirmedAt = float.NegativeInfinity;
        /// <summary>
        /// Bitmask from the last occupancy confirmation; bit i set means room i was reported empty.
        /// </summary>
        private int confirmedEmptyRooms;
        private float nextRetirementUpdate;
        private readonly List<RoomPortal> portals = new();
        private GameObject display;
        private GameObject portalLoop;
        private Vector3 arrivalPoint;
        private Quaternion arrivalRotation;
        /// <summary>
        /// Raw YAML that savedEffects was last built from; Effects deserializes again only when the
        /// ZDO string differs from this.
        /// </summary>
        private string effectsSource = "";
        private TabletEffects savedEffects = new();
        /// <summary>
        /// Message of the latest failed PrepareNextRoom; every new attempt resets it to empty
        /// first.
        /// </summary>
        internal string NextRoomFailure { get; private set; } = "";
        /// <summary>
        /// Set while a control coroutine or cleanup runs. It blocks new user actions, control
        /// requests from other peers, and Update's owner-side retirement, ticking and cleanup.
        /// ReleaseControl clears it.
        /// </summary>
        private bool busy;
        private float nextUpdate;
        /// <summary>
        /// Last summary sent by PublishSummary; nothing is published until the summary text
        /// changes.
        /// </summary>
        private string publishedSummary = "";
        private float nextEscapeCheck;
        private readonly EncounterParty party = new();
        /// <summary>
        /// Rebuilt by each ReconcileParty call; AliveInside reads it afterwards, so it only
        /// reflects presence as of the latest reconciliation.
        /// </summary>
        private readonly Dictionary<long, Presence> presentPlayers = new();
        /// <summary>
        /// Runner for the waves; kept only on the owner and rebuilt from saved progress when it is
        /// absent.
        /// </summary>
        internal EncounterRunner Encounter;
        /// <summary>
        /// Every enabled RoomRun; OnEnable adds it and OnDisable removes it.
        /// </summary>
        internal static readonly HashSet<RoomRun> Loaded = new();

        private const string OfferingsKey = "VE_Room_Offerings";
        /// <summary>
        /// Dereferences view directly, so most callers guard it with Ready because view is assigned
        /// lazily.
        /// </summary>
        private ZDO Data => view.GetZDO();
        internal ZDO HazardData => Data;
        internal bool IsOwner => Ready && view.IsOwner();
        /// <summary>
        /// Remote ids only need an active party entry. For the local player the id must also belong
        /// to a living character whose saved entry matches this run. A dead local player therefore
        /// stops counting before the party record catches up.
        /// </summary>
        internal bool IsParticipant(long id) =>
            Ready && Party.IsActive(id) &&
            (Player.m_localPlayer == null ||
             Player.m_localPlayer.GetPlayerID() != id ||
             (!Player.m_localPlayer.IsDead() && LocalEntry(Player.m_localPlayer) == RunId));
        /// <summary>
        /// States in which anyone, not only participants, may close the room.
        /// </summary>
        internal static bool AnyoneCanClose(RoomState state) =>
            state is RoomState.Recovery or RoomState.Complete or RoomState.Failed;
        /// <summary>
        /// In a closable state anyone may manage the room; otherwise only the player who placed the
        /// tablet or someone in the party history.
        /// </summary>
        private bool CanManage(Player player) => Ready && (CanClose ||
            Data.GetLong("VE_Room_Player", 0) == player.GetPlayerID() || Party.HasHistory(player.GetPlayerID()));
        internal GameObject Geometry => room;
        /// <summary>
        /// Caches the deserialized effects by the raw ZDO text, so repeated reads cost one string
        /// comparison. An empty or unloaded value yields an empty TabletEffects.
        /// </summary>
        internal TabletEffects Effects {
            get {
                var text = Ready ? Data.GetString("VE_Room_Effects", "") : "";
                if (text != effectsSource) {
                    savedEffects = string.IsNullOrEmpty(text)
                        ? new TabletEffects()
                        : Yaml.CompatibleReader.Deserialize<TabletEffects>(text);
                    effectsSource = text;
                }
                return savedEffects;
            }
        }
        internal ZDOID NetworkId => Ready ? Data.m_uid : ZDOID.None;
        /// <summary>
        /// Only the ZDO owner writes progress; on other peers the call does nothing.
        /// </summary>
        internal void SaveProgress(string progress) {
            if (Ready && view.IsOwner()) Data.Set("VE_Room_Progress", progress);
        }
        internal string RunId => Data.GetString("VE_Room_RunId", "");
        /// <summary>
        /// Zero whenever this peer holds no runner, which is the case on every non-owner.
        /// </summary>
        public int LivingCreatures => Encounter?.Alive ?? 0;
        public string AvailableTabletEffects => EpicLootIntegration.RegisteredEffectNames;
        public int CurrentGroup => Ready ? Data.GetInt("VE_Room_Wave", 0) : 0;
        internal int Tier => Ready ? Data.GetInt("VE_Room_Tier", 1) : 1;
        public int RoomIndex => Ready ? Data.GetInt("VE_Room_RoomIndex", 0) : 0;
        internal int WavesPerRoom => Ready ? SavedWavesPerRoom(Data) : 1;

        /// <summary>
        /// Only 1 or 3 waves per room are accepted; any other saved value throws, so the room and
        /// wave arithmetic below only ever divides by one of those.
        /// </summary>
        private static int SavedWavesPerRoom(ZDO record)
        {
            var waves = record.GetInt("VE_Room_WavesPerRoom", 1);
            if (waves is 1 or 3) return waves;
            throw new InvalidOperationException("Invalid saved waves per room.");
        }

        /// <summary>
        /// Integer division maps zero-based waves to rooms; with 3 waves per room, wave 4 belongs
        /// to room 1.
        /// </summary>
        internal int RoomForWave(int waveIndex) => waveIndex / WavesPerRoom;
        /// <summary>
        /// Ceiling division: with 3 waves per room, 7 waves need (7 + 2) / 3 = 3 rooms.
        /// </summary>
        internal int RoomsForWaves(int waves) => (waves + WavesPerRoom - 1) / WavesPerRoom;
        /// <summary>
        /// VE_Room_ClearedRooms holds a count, not an index: a count of 2 marks rooms 0 and 1 as
        /// cleared.
        /// </summary>
        internal bool IsRoomCleared(int index) =>
            Ready && index >= 0 && Data.GetInt("VE_Room_ClearedRooms", 0) > index;
        /// <summary>
        /// Once the whole run is Complete, every non-negative index counts as complete even if its
        /// cleared count was never written.
        /// </summary>
        internal bool IsRoomComplete(int index) =>
            index >= 0 && (IsRoomCleared(index) || State == RoomState.Complete);
        internal bool CurrentRoomCleared => IsRoomCleared(RoomIndex);
        public string RoomName => Ready ? RoomLayout.Room(Data, RoomIndex) : "";
        public string Theme => Ready ? RoomLayout.Theme(Data) : "";
        public float RoomHeight => Ready ? Origin.y : 0;
        public int ValidSpawnPoints => room == null ? 0 : SpawnPoints().Length;
        public RoomState State => Ready ? (RoomState)Data.GetInt("VE_Room_State", 0) : RoomState.Idle;
        public int Attempts => Ready ? Data.GetInt("VE_Room_Attempts", 0) : 0;
        /// <summary>
        /// Fixed at 7 while Idle. Otherwise the saved run total is read, defaulting to 6 when
        /// absent; CountDeaths subtracts party deaths from it.
        /// </summary>
        private int TotalAttempts => State == RoomState.Idle ? 7 : Data.GetInt("VE_Room_TotalAttempts", 6);
        public bool HasTablet => Ready && Data.GetString("VE_Room_Tablet", "") != "";
        public string CleanupStatus => Ready ? Data.GetString("VE_Room_CleanupStatus", "") : "";
        public bool CanClose => AnyoneCanClose(State);
        /// <summary>
        /// Most members go through Ready because view is assigned lazily by Update,
        /// PrepareController or PrepareEntry and can be null or invalid before then.
        /// </summary>
        private bool Ready => view != null && view.IsValid();
        private Vector3 BaseOrigin => Data.GetVec3("VE_Room_Origin", Vector3.zero);
        /// <summary>
        /// Position of the current room, derived by RoomLayout from the base origin and RoomIndex.
        /// </summary>
        private Vector3 Origin => RoomLayout.Position(BaseOrigin, RoomIndex);
        /// <summary>
        /// Reads the tier straight from the ZDO with a default of 0, unlike Tier, which defaults to
        /// 1.
        /// </summary>
        public string Description => State == RoomState.Idle
            ? (HasTablet ? "Tablet ready." : "Place a tablet first.")
            : $"Tier {Data.GetInt("VE_Room_Tier", 0)} — Room {RoomIndex + 1}" +
              $" — {State} — {Attempts}/{TotalAttempts} attempts" +
              (CleanupStatus.Length == 0 ? "" : "\n" + CleanupStatus);

        private void OnEnable() => Loaded.Add(this);

        /// <summary>
        /// Only the owner saves; the finally keeps Loaded accurate even when saving throws.
        /// </summary>
        private void OnDisable()
        {
            try {
                if (Ready && view.IsOwner()) Encounter?.Save();
            } finally {
                Loaded.Remove(this);
            }
        }
        /// <summary>
        /// Destroys only local geometry and portals; the ZDO and its saved run stay untouched.
        /// </summary>
        private void OnDestroy() => ClearVisuals();
        private void Update()
        {
            // Throttles to one pass per 0.25 s of unscaled time, so pausing or time scaling does
            // not stop room logic.
            if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + 0.25f;
            // During a camera-tools replay session all local room visuals are torn down and
            // nothing else runs.
            if (CameraToolsReplay.InSession) {
                if (room != null || rooms.Count > 0 || portals.Count > 0 || portalLoop != null || display != null)
                    ClearVisuals();
                return;
            }
            // Binds to the ZNetView on this or a parent object once it is valid and registers both
            // RPC handlers. This runs only while Ready is false, so registration happens once per
            // binding.
            if (!Ready) {
                var owner = GetComponentInParent<ZNetView>();
                if (owner == null || !owner.IsValid()) return;
                view = owner;
                view.Register<long>(ControlRpc, RequestControl);
                view.Register<string, string>("VE_EncounterReport", ReceiveReport);
            }
            // Order matters. Visuals come first, and an altar whose run lives on a separate
            // controller stops there. Every peer then does its own bookkeeping, and only the owner
            // goes on to count deaths, retire rooms, tick the encounter and start cleanup.
            try {
                if (IsController) EncounterController.Bind(this, Data);
                RefreshVisuals();
                if (HasController) return;
                MaintainLocalEntry();
                EncounterStatus.Refresh(this);
                RecordCompletion();
                EvacuateLocalPlayer();
                ReturnEscapedCreatures();
                // Non-owners drop their runner so only the owner ticks one; on regaining ownership
                // RestoreEncounter rebuilds it from saved progress.
                if (!view.IsOwner()) {
                    Encounter = null;
                    publishedSummary = "";
                    return;
                }
                CountDeaths();
                // While a control or cleanup coroutine runs, retirement, ticking and cleanup wait
                // for a later pass.
                if (busy) return;
                RetireCompletedRooms();
                if (State is RoomState.Active or RoomState.Starting) {
                    // A runner can be absent after an ownership change or a reload.
                    // RestoreEncounter rebuilds it or throws, and the catch below turns that throw
                    // into Recovery.
                    if (Encounter == null) RestoreEncounter();
                    Encounter.Tick();
                }
                // Cleanup starts only once every cleared room up to the current one is closed.
                // With 2 rooms cleared and RoomIndex 3, bits 0 and 1 of ClosedRooms must both be
                // set. With none cleared the range is empty, so cleanup can begin at once.
                if (!IsController && State is RoomState.Failed or RoomState.Closing &&
                    Enumerable.Range(0, Math.Min(Data.GetInt("VE_Room_ClearedRooms", 0), RoomIndex + 1))
                        .All(index => (Data.GetInt("VE_Room_ClosedRooms", 0) & (1 << index)) != 0)) BeginCleanup();
                PublishSummary();
            } catch (Exception exception) {
                Debug.LogError("[Valheim Endgame] Room update retained saved state: " + exception);
                if (Ready && view.IsOwner() && State is RoomState.Active or RoomState.Starting)
                    SetState(RoomState.Recovery);
                nextUpdate = Time.unscaledTime + 5;
            }
        }

        /// <summary>
        /// Runs on the current owner. The sender must own the character with the given id, and that
        /// character must stand inside a room or within 6 m of the altar. An unexpired reservation
        /// held by another peer refuses the request. Otherwise the sender gets a 10-second
        /// reservation and ownership, with the runner saved first so the new owner can restore it.
        /// </summary>
        private void RequestControl(long sender, long playerId)
        {
            // While this peer is busy, only its own requests are accepted.
            if (!Ready || !view.IsOwner() || (busy && sender != ZNet.GetUID())) return;
            var player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerId &&
                p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
            if (player == null || (!Contains(player.transform.position) &&
                Vector3.Distance(player.transform.position, transform.position) > 6)) return;
            var recordedPlayer = Data.GetLong("VE_Room_Player", 0);
            // While Idle, only the player who placed the tablet can take control of an altar that
            // holds one.
            if (State == RoomState.Idle && recordedPlayer != 0 && recordedPlayer != playerId) return;
            var reservation = Data.GetLong("VE_Room_Reservation", 0);
            // Reservation expiry is compared in network-time ticks, the same clock used when
            // writing it below.
            if (reservation != 0 && reservation != sender &&
                Data.GetLong("VE_Room_ReserveUntil", 0) > ZNet.instance.GetTime().Ticks) return;
            Data.Set("VE_Room_Reservation", sender);
            Data.Set("VE_Room_ReserveUntil", ZNet.instance.GetTime().AddSeconds(10).Ticks);
            Encounter?.Save();
            // Granting ownership to another peer drops the local runner; granting it to this peer
            // keeps it.
            if (sender != ZNet.GetUID()) Encounter = null;
            Data.SetOwner(sender);
        }

        /// <summary>
        /// Accepts only the local player, and only when not busy, dead or teleporting. Outside
        /// Idle, or when no tablet owner is recorded, any local player passes; otherwise only the
        /// tablet owner does.
        /// </summary>
        private bool UserAllowed(Humanoid user) {
            if (!Ready || user != Player.m_localPlayer || busy || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting()) return false;
            var owner = Data.GetLong("VE_Room_Player", 0);
            if (State != RoomState.Idle || owner == 0 || owner == Player.m_localPlayer.GetPlayerID()) return true;
            Tell("Another player has placed this tablet.");
            return false;
        }

        /// <summary>
        /// Sends the control request, then polls every 0.1 s up to attempts times, resending after
        /// every fifth wait except the last. With 30 attempts the request goes out at most 6 times
        /// over about 3 seconds. The routine can end without ownership, so callers must still check
        /// Controlled.
        /// </summary>
        private IEnumerator Own(Player player, int attempts = 30)
        {
            view.InvokeRPC(ControlRpc, player.GetPlayerID());
            for (var i = 0; i < attempts && Ready && !view.IsOwner(); i++) {
                yield return new WaitForSeconds(0.1f);
                if (i % 5 == 4 && i + 1 < attempts && Ready && !view.IsOwner()) view.InvokeRPC(ControlRpc, player.GetPlayerID());
            }
        }

        /// <summary>
        /// Clears the reservation only when this peer holds it, leaving another peer's reservation
        /// in place; busy is cleared in every case.
        /// </summary>
        private void ReleaseControl() {
            if (Ready && view.IsOwner() && Data.GetLong("VE_Room_Reservation", 0) == ZNet.GetUID()) {
                Data.Set("VE_Room_Reservation", 0L);
                Data.Set("VE_Room_ReserveUntil", 0L);
            }
            busy = false;
        }

        internal void ClearRoomForDevelopment(Player player, bool completeRoom = false) {
            if (!UserAllowed(player)) return;
            StartCoroutine(ClearRoomRoutine(player, completeRoom));
        }

        /// <summary>
        /// The player must be inside the active room. Group 0 means no wave has started; otherwise
        /// Group - 1 is the current wave's index, which must fall in this room while the room is
        /// not yet cleared.
        /// </summary>
        private IEnumerator ClearRoomRoutine(Player player, bool completeRoom) {
            busy = true;
            try {
                yield return Own(player, 30);
                if (!Controlled(player) || State != RoomState.Active || !ContainsActiveRoom(player.transform.position)) yield break;
                if (Encounter == null) RestoreEncounter();
                if (Encounter.Group == 0 || RoomForWave(Encounter.Group - 1) != RoomIndex || CurrentRoomCleared) {
                    Console.instance.AddString("Wait for this room's wave to start.");
                    yield break;
                }
                Encounter.ClearCurrentRoom(completeRoom);
                Console.instance.AddString(completeRoom
                    ? "Clearing this room and skipping its remaining waves. Use the exit when it opens."
                    : "Clearing this wave. The room exit opens after its final wave.");
            } finally {
                ReleaseControl();
            }
        }

        /// <summary>
        /// Ownership alone is not enough. While Idle the tablet-owner rule applies, and a
        /// reservation held by another peer blocks control until it expires. A zero reservation, or
        /// one held by this peer, passes.
        /// </summary>
        private bool Controlled(Player player) => Ready && view.IsOwner() && player != null &&
            (State != RoomState.Idle || Data.GetLong("VE_Room_Player", 0) == 0 || Data.GetLong("VE_Room_Player", 0) == player.GetPlayerID()) &&
            (Data.GetLong("VE_Room_Reservation", 0) == 0 || Data.GetLong("VE_Room_Reservation", 0) == ZNet.GetUID() ||
             Data.GetLong("VE_Room_ReserveUntil", 0) < ZNet.instance.GetTime().Ticks);

        /// <summary>
        /// Returns false only when the user is not allowed; a rejected tablet still returns true
        /// after its reason is shown.
        /// </summary>
        public bool Place(Humanoid user, ItemDrop.ItemData item) {
            if (!UserAllowed(user)) return false;
            Tablet.Initialize(item);
            var problem = PlacementProblem(Tablet.Read(item));
            if (problem != null) { Tell(problem); return true; }
            StartCoroutine(PlaceRoutine(user as Player, item));
            return true;
        }

        /// <summary>
        /// A tablet is acceptable when the catalog resolves its tier and a loaded room exists for
        /// its theme; null means there is no problem.
        /// </summary>
        private string PlacementProblem(Tablet tablet) {
            if (tablet == null || Plugin.Instance?.Catalog?.CanResolve(tablet.Tier) != true)
                return "This tablet's tier or monster catalog is unavailable.";
            return RoomAssets.HasTheme(tablet.Theme) ? null :
                $"No enabled, loaded rooms for tablet theme: {tablet.Theme}";
        }
        /// <summary>
        /// Stops at the first problem and returns its message, or null when activation may proceed.
        /// Exceptions thrown while preparing offerings or validating effects become the returned
        /// message instead of escaping.
        /// </summary>
        internal string ActivationProblem(Player player) {
            if (!Ready) return "The altar is not loaded.";
            if (HasController || State != RoomState.Idle) return "An encounter is already open at this altar.";
            if (!HasTablet) return "Place a tablet in the slot.";
            if (TabletOwner != player.GetPlayerID()) return "Another player placed this tablet. Only they can activate it.";
            if (!NearAltar(player)) return "Move closer to the altar.";
            var item = StoredTablet;
            Tablet.Initialize(item);
            var tablet = Tablet.Read(item);
            var problem = PlacementProblem(tablet);
            if (problem != null) return problem;
            if (tablet.Room != null && !RoomAssets.HasRoom(tablet.Room))
                return $"The tablet's room is not loaded: {tablet.Room}";
            var definition = Plugin.Instance?.Catalog?.Resolve(tablet);
            if (definition == null) return "No encounter is configured for this tier.";
            problem = OfferingProblem(tablet, item);
            if (problem != null) return problem;
            try {
                if (StoredOfferings.Count > 0)
                    EncounterEvents.PrepareEncounter(definition, EncounterEvents.Snapshot(
                        Plugin.Instance.Catalog.Offerings, StoredOfferings));
                SlsIntegration.ValidateEffects(tablet.Modifiers);
            } catch (Exception exception) { return exception.GetBaseException().Message; }
            // A theme boss room is required only when the definition has no fixed final boss room,
            // the tablet names no room, and the definition places a theme boss stage.
            if (definition.FinalBossRoom.Length == 0 && tablet.Room == null &&
                definition.ThemeBossStage() >= 0 &&
                RoomAssets.BossRoomProblem(tablet.Theme) is string bossProblem) return bossProblem;
            if (!EncounterRunner.Validate(definition, out var encounterProblem)) {
                Debug.LogError("[Valheim Endgame] Encounter rejected: " + encounterProblem);
                return "The encounter is unavailable: " + encounterProblem;
            }
            return null;
        }

        /// <summary>
        /// Single throws unless the stored inventory holds exactly one item.
        /// </summary>
        internal ItemDrop.ItemData StoredTablet => HasTablet ? ReadTablet().GetAllItems().Single() : null;
        internal long TabletOwner => Ready ? Data.GetLong("VE_Room_Player", 0) : 0;
        internal bool Busy => busy;
        /// <summary>
        /// Joins tablet, offerings, owner, state, controller flag and busy into one string, so a
        /// change to any of them changes the value.
        /// </summary>
        internal string PanelState => Ready
            ? string.Join("|", Data.GetString("VE_Room_Tablet", ""),
                Data.GetString(OfferingsKey, ""), TabletOwner, (int)State, HasController, busy)
            : "";

        /// <summary>
        /// Rechecks everything once ownership arrives. A one-item clone is serialized into a 1x1
        /// inventory before the player's stack is reduced. The ZDO is written only if the removal
        /// succeeded, so a failed removal leaves the altar empty.
        /// </summary>
        private IEnumerator PlaceRoutine(Player player, ItemDrop.ItemData item) {
            busy = true;
            try {
                yield return Own(player);
                if (!Controlled(player) || State != RoomState.Idle || HasTablet || !NearAltar(player) ||
                    !player.GetInventory().ContainsItem(item)) yield break;
                var one = new Inventory("Tablet", null, 1, 1);
                var copy = item.Clone();
                copy.m_stack = 1;
                one.AddItem(copy);
                var package = new ZPackage();
                one.Save(package);
                var text = package.GetBase64();
                if (!player.GetInventory().RemoveItem(item, 1)) yield break;
                Data.Set("VE_Room_Tablet", text);
                Data.Set("VE_Room_Player", player.GetPlayerID());
                Tell("Tablet placed. Open the altar to review its rewards and activate it.");
            } finally { ReleaseControl(); }
        }

        internal bool Retrieve(Humanoid user, Action<ItemDrop.ItemData> retrieved) {
            if (!UserAllowed(user)) return false;
            StartCoroutine(RetrieveRoutine(user as Player, retrieved));
            return true;
        }

        /// <summary>
        /// Deserializes the stored base64 tablet string into a fresh 1x1 inventory.
        /// </summary>
        private Inventory ReadTablet() {
            var inventory = new Inventory("Tablet", null, 1, 1);
            inventory.Load(new ZPackage(Data.GetString("VE_Room_Tablet", "")));
            return inventory;
        }

        /// <summary>
        /// The tablet goes into the player's inventory before the slot is cleared, so a full
        /// inventory leaves it on the altar. The owner is forgotten only when no offerings remain,
        /// because PlaceOfferingRoutine ties offerings to TabletOwner.
        /// </summary>
        private IEnumerator RetrieveRoutine(Player player, Action<ItemDrop.ItemData> retrieved) {
            busy = true;
            try {
                yield return Own(player);
                if (!Controlled(player) || State != RoomState.Idle || !HasTablet || !NearAltar(player)) yield break;
                var tablet = ReadTablet().GetAllItems().Single();
                if (!player.GetInventory().AddItem(tablet)) { Tell("Make space in your inventory."); yield break; }
                Data.Set("VE_Room_Tablet", "");
                if (!HasOfferings) Data.Set("VE_Room_Player", 0L);
                retrieved(tablet);
            } finally { ReleaseControl(); }
        }

        /// <summary>
        /// When a separate controller holds the run, this only forwards a close request, and only
        /// in a closable state.
        /// </summary>
        public bool Activate(Humanoid user) {
            if (!UserAllowed(user)) return false;
            if (HasController) {
                if (CanClose) return RequestRemoteClose(user as Player);
                Tell("This encounter is already open. Enter a portal or use End encounter.");
                return true;
            }
            StartCoroutine(ActivateRoutine(user as Player));
            return true;
        }

        /// <summary>
        /// In a closable state, a participant's use closes the room. Resetting CleanupStarted
        /// restarts Cleanup's 30-second removal timer, and Closing lets Update start cleanup.
        /// Otherwise activation is rechecked as owner, altar positions are saved for the
        /// controller, and EncounterTravel starts the run.
        /// </summary>
        private IEnumerator ActivateRoutine(Player player) {
            busy = true;
            try {
                yield return Own(player);
                if (!Controlled(player) || !NearAltar(player)) yield break;
                if (CanClose) {
                    if (!CanManage(player)) { Tell("Only encounter participants can close this room."); yield break; }
                    Data.Set("VE_Room_CleanupStarted", 0L);
                    SetState(RoomState.Closing);
                    yield break;
                }
                var problem = ActivationProblem(player);
                if (problem != null) { Tell(problem); yield break; }
                SaveStagingPositions();
                yield return EncounterTravel.Instance.StartEncounter(this, player);
            } finally {
                ReleaseControl();
            }
        }

        /// <summary>
        /// Portals need the player within 5 m. When a controller exists, entry is handed to
        /// EncounterTravel instead of running here.
        /// </summary>
        public bool Travel(Humanoid user, RoomPortal portal) {
            if (!UserAllowed(user) || Vector3.Distance(user.transform.position, portal.transform.position) > 5) return false;
            if (HasController) { EncounterTravel.Instance.Enter(this, user as Player, portal.Index); return true; }
            StartCoroutine(TravelRoutine(user as Player, portal));
            return true;
        }

        private IEnumerator TravelRoutine(Player player, RoomPortal portal) {
            busy = true;
            try {
                // Allows up to 150 polls, about 15 seconds, for control before giving up.
                yield return Own(player, 150);
                if (!Controlled(player)) { Tell("The encounter is busy. Try the portal again in a moment."); yield break; }
                if (portal == null || Vector3.Distance(player.transform.position, portal.transform.position) > 5) { Tell("Move closer to the portal and try again."); yield break; }
                // Extends the reservation to 40 s, which covers TravelTo's 3-second start limit
                // plus its 30-second arrival limit.
                Data.Set("VE_Room_ReserveUntil", ZNet.instance.GetTime().AddSeconds(40).Ticks);
                if (portal.Advances) { yield return AdvanceRoom(player, portal); yield break; }
                var leaving = portal.Returns;
                if (portal.EntranceClosed) { Tell("This entrance is closed. Use the room exit."); yield break; }
                // Entering a cleared room first builds the next one, which is only allowed while
                // Active.
                if (!leaving && CurrentRoomCleared) {
                    if (State != RoomState.Active) { Tell("Completed rooms cannot be entered again."); yield break; }
                    if (!PrepareNextRoom()) yield break;
                }
                if (!leaving && IsRoomUnavailable(RoomIndex)) { Tell("This completed room has closed. Wait for the next room to become available."); yield break; }
                // In Recovery only portal 0 works, so players can still get back in.
                var recovery = State == RoomState.Recovery && portal.Index == 0;
                // Portal i is usable only while more than i attempts remain. Losing attempts
                // therefore closes the highest portals first; 2 attempts left leaves portals 0 and
                // 1.
                if (!leaving && !recovery && (Attempts <= portal.Index || State is not (RoomState.Open or RoomState.Active or RoomState.Complete))) {
                    Tell("This portal is unavailable. Check the encounter at the altar.");
                    yield break;
                }
                if (leaving && !Contains(player.transform.position)) { Tell("Enter the room before using its return portal."); yield break; }
                EnsureRoom();
                var destination = leaving ? ReturnPoint.position : arrivalPoint;
                var rotation = leaving ? ReturnPoint.rotation : arrivalRotation;
                if (!leaving && !SafeArrival()) { Tell("The room floor is unavailable."); yield break; }
                // A controller teleports directly and publishes the new state; the altar path
                // instead waits for confirmed arrival through TravelTo.
                if (leaving && IsController) {
                    if (player.TeleportTo(destination, rotation, true)) {
                        LeaveParty(player);
                        EncounterTravel.Instance.Publish(Data);
                    }
                    yield break;
                }
                var arrived = false;
                yield return TravelTo(player, destination, rotation, success => arrived = success);
                if (!arrived) yield break;
                if (leaving) {
                    LeaveParty(player);
                    yield break;
                }
                // Arriving during Open or Active joins the party, records the player's local
                // entry, saves the party and recounts attempts.
                if (State is RoomState.Open or RoomState.Active) {
                    PublishDeaths(player);
                    Party.Join(player.GetPlayerID(), player.GetPlayerName());
                    SetLocalEntry(player, true);
                    Party.Save(Data);
                    CountDeaths();
                }
                // Only the first admission into an Open room starts the encounter. Starting is
                // written before validation and becomes Active after the new runner's initial
                // progress is saved; any failure goes to Recovery.
                if (State != RoomState.Open) yield break;
                var definition = Yaml.CompatibleReader.Deserialize<EncounterDefinition>(Data.GetString("VE_Room_Definition", ""));
                if (definition == null) { SetState(RoomState.Recovery); Tell("The encounter configuration is unavailable. Return through the exit."); yield break; }
                var positions = SpawnPoints();
                if (positions.Length == 0) { SetState(RoomState.Recovery); Tell("The room has no safe spawn points. Return through the entrance."); yield break; }
                SetState(RoomState.Starting);
                if (!EncounterRunner.Validate(definition, out var problem)) {
                    SetState(RoomState.Recovery);
                    Debug.LogError("[Valheim Endgame] Start requires recovery: " + problem);
                    Tell("The encounter could not start safely. Return through the exit and close the room."); yield break;
                }
                Encounter = new EncounterRunner(this, definition, Effects, positions);
                Encounter.Save();
                SetState(RoomState.Active);
                Tell(String.IsNullOrWhiteSpace(definition.StartMessage)
                    ? $"Tier {definition.Tier} has started." : definition.StartMessage);
            } finally {
                ReleaseControl();
            }
        }

        /// <summary>
        /// Teleports, then waits until the local client actually arrives.
        /// A transient failure retries within a bounded deadline instead of
        /// publishing a destination while the player remains at the origin.
        /// </summary>
        private IEnumerator TravelTo(Player player, Vector3 destination, Quaternion rotation,
            Action<bool> completed)
        {
            // Start phase: retries TeleportTo every 0.1 s for up to 3 seconds, stopping early if
            // control is lost or the player dies.
            var startDeadline = Time.unscaledTime + 3;
            var started = false;
            while (Controlled(player) && !player.IsDead() && Time.unscaledTime < startDeadline) {
                if (!player.IsTeleporting() && player.TeleportTo(destination, rotation, true)) {
                    started = true;
                    break;
                }
                yield return new WaitForSeconds(0.1f);
            }
            if (started) {
                // Arrival phase: waits frame by frame up to 30 seconds for teleporting to end. It
                // then requires the player within 4 m of the destination and still in control.
                var arrivalDeadline = Time.unscaledTime + 30;
                while (player != null && player.IsTeleporting() && Time.unscaledTime < arrivalDeadline) yield return null;
                if (player != null && !player.IsDead() && !player.IsTeleporting() &&
                    Vector3.Distance(player.transform.position, destination) <= 4 &&
                    Controlled(player)) {
                    completed(true);
                    yield break;
                }
            }
            // Every unsuccessful path reports false and shows the retry message.
            completed(false);
            Tell("Portal travel did not complete. Wait a moment and try again.");
        }

        /// <summary>
        /// Counts a death only for the local player who died inside a room during Starting or
        /// Active and whose entry matches this run. The count is capped at 1000 and saved as
        /// RunId|deaths in the player's custom data. It is then mirrored to the player's ZDO for
        /// the owner to read.
        /// </summary>
        internal void RecordDeath(Player player)
        {
            if (!Ready || player != Player.m_localPlayer || !Contains(player.transform.position) ||
                !Party.HasHistory(player.GetPlayerID()) || LocalEntry(player) != RunId ||
                State is not (RoomState.Starting or RoomState.Active)) return;
            var deaths = Math.Min(1000, LocalDeaths(player) + 1);
            player.m_customData[DeathCounterKey] = RunId + "|" + deaths;
            LeaveParty(player);
            PublishDeaths(player);
            if (IsOwner) CountDeaths();
        }

        private string DeathCounterKey => PlayerDataCleanup.DeathKey(ZNet.instance.GetWorldUID(), RunId);

        /// <summary>
        /// Takes the largest of the party's recorded deaths and any well-formed RunId|deaths entry
        /// for this run under the three keys. With 2 in the party and one key holding RunId|3, the
        /// result is 3. Matching entries under the other two keys are rewritten under
        /// DeathCounterKey and removed.
        /// </summary>
        private int LocalDeaths(Player player)
        {
            var total = Party.Deaths(player.GetPlayerID());
            var migrated = new List<string>();
            foreach (var key in new[] { DeathCounterKey,
                "melravex.ValheimEndgame.Deaths." + RunId,
                "melravex.ValheimEndgame.Deaths." + NetworkId })
            {
                if (!player.m_customData.TryGetValue(key, out var text)) continue;
                var parts = text.Split('|');
                if (parts.Length == 2 && parts[0] == RunId && int.TryParse(parts[1], out var deaths)) {
                    total = Math.Max(total, Math.Min(1000, deaths));
                    if (key != DeathCounterKey) migrated.Add(key);
                }
            }
            if (migrated.Count > 0) {
                player.m_customData[DeathCounterKey] = RunId + "|" + total;
                foreach (var key in migrated) player.m_customData.Remove(key);
            }
            return total;
        }

        /// <summary>
        /// Writes the run and death count onto the player's ZDO and forces it out, skipping both
        /// when the ZDO already holds these values.
        /// </summary>
        private void PublishDeaths(Player player)
        {
            var record = player.GetComponent<ZNetView>().GetZDO();
            var deaths = LocalDeaths(player);
            if (record.GetString("VE_EncounterDeathRun", "") == RunId &&
                record.GetInt("VE_EncounterDeaths", 0) == deaths) return;
            record.Set("VE_EncounterDeathRun", RunId);
            record.Set("VE_EncounterDeaths", deaths);
            ZDOMan.instance.ForceSendZDO(record.m_uid);
        }

        /// <summary>
        /// Throws when the definition, floor or spawn points are unavailable instead of starting
        /// without them; Update turns that into Recovery.
        /// </summary>
        private void RestoreEncounter()
        {
            var definition = Yaml.CompatibleReader.Deserialize<EncounterDefinition>(Data.GetString("VE_Room_Definition", ""));
            if (definition == null || !EncounterRunner.Validate(definition, out _))
                throw new InvalidOperationException("Saved encounter definition is unavailable.");
            var positions = SpawnPoints();
            if (positions.Length == 0 || !SafeArrival())
                throw new InvalidOperationException("Saved room floor is unavailable.");
            var runner = new EncounterRunner(this, definition, Effects, positions);
            runner.Restore(Data.GetString("VE_Room_Progress", ""));
            Encounter = runner;
            SetState(RoomState.Active);
            Debug.Log($"[Valheim Endgame] Restored encounter {RunId}; group={Encounter.Group}; alive={Encounter.Alive}; attempts={Attempts}");
        }

        /// <summary>
        /// Attempts are TotalAttempts minus party deaths, floored at 0: 6 total and 2 deaths leave
        /// 4, and reaching 0 fails the run. Outside Open, Starting and Active the party is still
        /// reconciled but attempts stay fixed.
        /// </summary>
        private void CountDeaths() {
            if (!IsOwner) return;
            ReconcileParty();
            if (State is not (RoomState.Open or RoomState.Starting or RoomState.Active)) return;
            var attempts = Math.Max(0, TotalAttempts - Party.TotalDeaths);
            if (attempts != Attempts) Data.Set("VE_Room_Attempts", attempts);
            if (attempts == 0) SetState(RoomState.Failed);
        }

        /// <summary>
        /// Sends the local player back to the return point when standing in a room that is closing
        /// or closed, or while the run is Failed or Closing. Only a controller also removes the
        /// player from the party here.
        /// </summary>
        private void EvacuateLocalPlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            var room = RoomAt(player.transform.position);
            if (room < 0 || (!IsRoomUnavailable(room) && State is not (RoomState.Failed or RoomState.Closing))) return;
            if (player.TeleportTo(ReturnPoint.position, ReturnPoint.rotation, true) && IsController) LeaveParty(player);
        }

        /// <summary>
        /// Claims ownership before writing. Completion data is captured once, guarded by
        /// CompletedAt, and only after reconciliation so AliveInside reads fresh presence.
        /// </summary>
        internal void Finished(bool completed)
        {
            if (!Ready || State is not (RoomState.Starting or RoomState.Active)) return;
            view.ClaimOwnership();
            if (completed && Data.GetLong("VE_Room_CompletedAt", 0) == 0) {
                ReconcileParty();
                Party.CaptureCompletion(Data, AliveInside);
                Data.Set("VE_Room_CompletedAt", ZNet.instance.GetTime().Ticks);
            }
            SetState(completed ? RoomState.Complete : RoomState.Failed);
            if (completed) RecordCompletion();
        }

        /// <summary>
        /// Runs on the owner or the server every update until the leaderboard confirms the
        /// completed run; Cleanup also waits on this confirmation.
        /// </summary>
        private void RecordCompletion() {
            if (Ready && Data.GetLong("VE_Room_CompletedAt", 0) != 0 &&
                (view.IsOwner() || ZNet.instance.IsServer()))
                LeaderboardService.Instance?.EnsureRecorded(NetworkId, RunId);
        }

        /// <summary>
        /// Stops the runner and puts the room in Recovery, leaving players to exit and close it
        /// themselves.
        /// </summary>
        internal void FailHazards(string reason) {
            if (!IsOwner || State is not (RoomState.Starting or RoomState.Active)) return;
            Encounter?.Stop();
            ReportCleanup("Hazard setup failed: " + reason + ". Leave through the gateway and close the room.");
            SetState(RoomState.Recovery);
        }

        internal bool Contains(Vector3 position) => RoomAt(position) >= 0;

        /// <summary>
        /// Once per second, takes living creatures tagged with this run and owned by this peer
        /// whose body bounds touch no loaded room, and returns them to the current room. A failed
        /// return delays the next check to 10 seconds.
        /// </summary>
        private void ReturnEscapedCreatures()
        {
            if (room == null || Time.unscaledTime < nextEscapeCheck ||
                State is not (RoomState.Starting or RoomState.Active)) return;
            nextEscapeCheck = Time.unscaledTime + 1f;
            var run = RunId;
            if (run.Length == 0) return;
            var allCreatures = Character.GetAllCharacters();
            foreach (var creature in allCreatures)
            {
                if (creature.IsPlayer() || creature.IsDead() || !creature.m_nview.IsValid() ||
                    !creature.m_nview.IsOwner() || creature.m_nview.GetZDO().GetString("VE_Encounter", "") != run) continue;
                var body = RoomCatcher.BodyBounds(creature);
                if (rooms.Values.Any(instance => instance.Bounds.Intersects(body))) continue;
                var from = creature.transform.position;
                if (RoomCatcher.Return(creature, room))
                    Debug.Log($"[Valheim Endgame] Returned escaped encounter creature {creature.name} from {from} to {room.name}.");
                else nextEscapeCheck = Time.unscaledTime + 10f;
            }
        }

        /// <summary>
        /// Searches rooms 0 through RoomIndex and returns the first whose bounds hold the position,
        /// or -1. An altar with a separate controller, or one that is Idle, always answers -1.
        /// </summary>
        internal int RoomAt(Vector3 position) {
            if (!Ready || HasController || State == RoomState.Idle) return -1;
            for (var i = 0; i <= RoomIndex; i++) if (BoundsForRoom(i).Contains(position)) return i;
            return -1;
        }

        /// <summary>
        /// Loaded bounds are used when available; otherwise RoomLayout computes them, so closed and
        /// unloaded rooms still have bounds.
        /// </summary>
        private Bounds BoundsForRoom(int index) => rooms.TryGetValue(index, out var loaded) ? loaded.Bounds : RoomLayout.Bounds(Data, index);
        /// <summary>
        /// Bit i (1 &lt;&lt; i) of ClosingRooms or ClosedRooms marks room i unavailable.
        /// </summary>
        internal bool IsRoomUnavailable(int index) => index >= 0 &&
            ((Data.GetInt("VE_Room_ClosingRooms", 0) | Data.GetInt("VE_Room_ClosedRooms", 0)) & (1 << index)) != 0;
        internal bool ContainsActiveRoom(Vector3 position) => Ready && room != null && roomBounds.Contains(position);
        internal ZDO[] ActiveRoomRecords() => RoomCleanup.Records(roomBounds);

        /// <summary>
        /// The cleared count only grows. On each increase the runner is saved, then every
        /// non-player character, projectile or hazard tagged with this run is removed. The records
        /// come from EncounterObjects when available, otherwise from a scan of all ZDOs.
        /// </summary>
        internal void MarkRoomCleared(int count) {
            if (!IsOwner || Data.GetInt("VE_Room_ClearedRooms", 0) >= count) return;
            Encounter?.Save();
            Data.Set("VE_Room_ClearedRooms", count);
            foreach (var record in EncounterObjects.Available
                ? EncounterObjects.Records(RunId)
                : ZDOMan.instance.m_objectsByID.Values
                    .Where(z => z.GetString("VE_Encounter", "") == RunId).ToArray()) {
                var instance = ZNetScene.instance.GetPrefab(record.GetPrefab());
                if (instance != null && ((instance.GetComponent<Character>() != null &&
                    instance.GetComponent<Player>() == null) ||
                    instance.GetComponent<Projectile>() != null ||
                    instance.GetComponent<RoomHazard>() != null))
                    RoomCleanup.Remove(record);
            }
            Tell("Room cleared. The exit gate is open.");
        }

        /// <summary>
        /// The exit belongs to portal.RoomIndex. It works only if that room is cleared, still open,
        /// not past the current room, and the player stands in it.
        /// </summary>
        private IEnumerator AdvanceRoom(Player player, RoomPortal portal) {
            if (IsRoomUnavailable(portal.RoomIndex) || !IsRoomCleared(portal.RoomIndex) || portal.RoomIndex > RoomIndex || RoomAt(player.transform.position) != portal.RoomIndex) {
                Tell("Clear this room before using its exit.");
                yield break;
            }
            // After the run has ended the exit leads back to the altar, and leaving in any state
            // but Complete moves the room to Closing.
            if (State is RoomState.Complete or RoomState.Recovery or RoomState.Failed or RoomState.Closing) {
                if (IsController) {
                    if (player.TeleportTo(ReturnPoint.position, ReturnPoint.rotation, true)) {
                        LeaveParty(player);
                        if (State != RoomState.Complete) SetState(RoomState.Closing);
                        EncounterTravel.Instance.Publish(Data);
                    }
                    yield break;
                }
                var returned = false;
                yield return TravelTo(player, ReturnPoint.position, ReturnPoint.rotation, success => returned = success);
                if (returned) LeaveParty(player);
                if (returned && State != RoomState.Complete) SetState(RoomState.Closing);
                yield break;
            }
            if (State != RoomState.Active) { Tell("This room exit is unavailable. Use the entrance to return."); yield break; }
            var previous = RoomIndex;
            // Only the current room's exit builds a new room; exits of earlier rooms lead to the
            // current one, which is already prepared.
            if (portal.RoomIndex == previous && !PrepareNextRoom()) yield break;
            var destination = arrivalPoint;
            var rotation = arrivalRotation;
            if (IsRoomUnavailable(RoomIndex) || !SafeArrival()) { Tell("The next room entrance is unavailable."); yield break; }
            var advanced = false;
            yield return TravelTo(player, destination, rotation, success => advanced = success);
            // If travel fails while the index is still exactly one past the old room, the advance
            // is undone and the previous room is reloaded.
            if (!advanced) { if (Controlled(player) && RoomIndex == previous + 1) { Data.Set("VE_Room_RoomIndex", previous); EnsureRoom(); } yield break; }
            Encounter?.SetSpawnPoints(SpawnPoints());
            if (IsController) EncounterTravel.Instance.Publish(Data);
        }

        /// <summary>
        /// Selects the next layout slot, advances RoomIndex and builds the room. Physics is synced
        /// so raycasts see the new colliders before the arrival and spawn checks. On any failure
        /// the index is restored, the reason is kept in NextRoomFailure, and the run goes to
        /// Recovery if the previous room is already unavailable.
        /// </summary>
        private bool PrepareNextRoom() {
            var previous = RoomIndex;
            NextRoomFailure = "";
            try {
                RoomLayout.Select(Data, previous + 1);
                Data.Set("VE_Room_RoomIndex", previous + 1);
                EnsureRoom();
                Physics.SyncTransforms();
                if (!SafeArrival() || SpawnPoints().Length == 0) throw new InvalidOperationException("No safe arrival or spawn points.");
                RoomHazards.Validate(room, Effects);
                Encounter?.SetSpawnPoints(SpawnPoints());
                PublishSummary();
                return true;
            } catch (Exception exception) {
                NextRoomFailure = exception.GetBaseException().Message;
                // Logged stage numbers are one-based, so preparing index previous + 1 logs stage
                // previous + 2.
                Debug.LogWarning($"[Valheim Endgame] Run {RunId} could not prepare stage {previous + 2} " +
                    $"({(previous + 1 < 15 ? RoomLayout.Room(Data, previous + 1) : "none")}): {NextRoomFailure}");
                Data.Set("VE_Room_RoomIndex", previous);
                EnsureRoom();
                Tell("The next room is unavailable: " + NextRoomFailure);
                if (IsRoomUnavailable(previous)) SetState(RoomState.Recovery);
                return false;
            }
        }

        /// <summary>
        /// Participants may end the run from inside a room or within 6 m of the altar; other checks
        /// use 5 m.
        /// </summary>
        internal bool CanEndEncounter(Player player) => Ready && !busy && State != RoomState.Idle && CanManage(player) &&
            (Contains(player.transform.position) || Vector3.Distance(player.transform.position, transform.position) <= 6);

        internal string EndEncounterHint => "\n[" +
            ((ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()) ? "$KEY_AltKeys" : "$KEY_AltPlace") +
            " + $KEY_Use] End encounter and recover belongings";

        internal bool EndFromAltar(Humanoid user) {
            if (!Ready || user != Player.m_localPlayer || !(user is Player player) || !NearAltar(player)) return false;
            if (HasController) return RequestRemoteClose(player);
            if (State == RoomState.Closing) { Tell("The room is already closing."); return true; }
            if (busy) { Tell("Encounter control is busy. Try again shortly."); return true; }
            if (State == RoomState.Idle) { Tell("There is no encounter to end."); return true; }
            if (!CanManage(player)) { Tell("Only encounter participants can close this room."); return true; }
            EndEncounter(player);
            Tell("Ending encounter. Recovering belongings beside the Dungeon Master.");
            return true;
        }

        internal void EndEncounter(Player player) {
            if (HasController) { RequestRemoteClose(player); return; }
            StartCoroutine(EndEncounterRoutine(player));
        }

        /// <summary>
        /// Captures the run id so a run replaced while waiting for control is left alone. It then
        /// stops the encounter and sets Closing; a player inside who cannot be teleported out puts
        /// the room into Recovery instead.
        /// </summary>
        private IEnumerator EndEncounterRoutine(Player player) {
            var run = RunId;
            busy = true;
            try {
                yield return Own(player, 30);
                if (!Controlled(player)) { Tell("Could not obtain encounter control. Try again."); yield break; }
                if (RunId != run || State == RoomState.Idle || !CanManage(player) ||
                    (!Contains(player.transform.position) &&
                     Vector3.Distance(player.transform.position, transform.position) > 6))
                {
                    yield break;
                }
                Encounter?.Stop();
                SetState(RoomState.Closing);
                PublishSummary();
                if (Contains(player.transform.position) &&
                    !player.TeleportTo(ReturnPoint.position, ReturnPoint.rotation, true))
                {
                    SetState(RoomState.Recovery);
                    PublishSummary();
                    Tell("Encounter stopped. Use the room gateway to leave, then close it at the altar.");
                }
            } finally {
                ReleaseControl();
            }
        }

        /// <summary>
        /// busy stays set until Cleanup's finally releases control, so Update runs at most one
        /// cleanup at a time.
        /// </summary>
        private void BeginCleanup()
        {
            if (busy) return;
            busy = true;
            StartCoroutine(CleanupSafely());
        }

        /// <summary>
        /// Runs only on a non-controller owner, at most once per second. A cleared room must stay
        /// empty for two seconds before it is marked closing. Its graves are then moved to the
        /// recovery point and other objects removed. Each removal counts as blocking, so the room
        /// is marked closed only on a later pass that finds nothing left.
        /// </summary>
        private void RetireCompletedRooms()
        {
            if (IsController || State == RoomState.Idle || Time.unscaledTime < nextRetirementUpdate) return;
            nextRetirementUpdate = Time.unscaledTime + 1f;
            var cleared = Math.Min(Data.GetInt("VE_Room_ClearedRooms", 0), RoomIndex + 1);
            // Clients request an occupancy confirmation, which RoomIsEmpty needs before it will
            // call a room empty.
            if (cleared > 0 && !ZNet.instance.IsServer() && !IsController) RoomOccupancy.Request(this);
            for (var index = 0; index < cleared; index++) {
                var bit = 1 << index;
                var finalized = (Data.GetInt("VE_Room_ClosedRooms", 0) & bit) != 0;
                var bounds = BoundsForRoom(index);
                if (!RoomIsEmpty(index, bounds)) { emptySince.Remove(index); continue; }
                if (!finalized) {
                    // The first empty pass records the time t; passes before t + 2 seconds skip
                    // the room, and the first pass at or after t + 2 sets its closing bit.
                    if (!emptySince.TryGetValue(index, out var since)) { emptySince[index] = Time.unscaledTime; continue; }
                    if (Time.unscaledTime - since < 2) continue;
                    Data.Set("VE_Room_ClosingRooms", Data.GetInt("VE_Room_ClosingRooms", 0) | bit);
                }
                // Excludes this altar's own ZDO, which can fall inside the room bounds.
                var records = RoomCleanup.Records(bounds).Where(record => record.m_uid != NetworkId).ToArray();
                var blocked = false;
                foreach (var record in records) {
                    var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                    if (prefab != null && prefab.GetComponent<Player>() != null) continue;
                    var owner = record.GetString("VE_Encounter", "");
                    // Objects belonging to another run are left in place and hold the room open.
                    if (owner.Length > 0 && owner != RunId) {
                        ReportCleanup($"Room {index + 1} overlaps another encounter object; closure is waiting.");
                        blocked = true; continue;
                    }
                    if (prefab != null && prefab.GetComponentInChildren<TombStone>(true) != null) RecoverBelongings(record);
                    else { RoomCleanup.Remove(record); blocked = true; }
                }
                if (!blocked && !finalized) {
                    Data.Set("VE_Room_ClosedRooms", Data.GetInt("VE_Room_ClosedRooms", 0) | bit);
                    emptySince.Remove(index);
                    Debug.Log($"[Valheim Endgame] Completed room {index + 1} closed; graves recovered and remaining loot removed.");
                }
            }
            // Once the current room is cleared and closed, an Active run builds the next room. A
            // Complete run whose rooms are all closed moves to Closing.
            if (CurrentRoomCleared && (Data.GetInt("VE_Room_ClosedRooms", 0) & (1 << RoomIndex)) != 0) {
                if (State is RoomState.Active) PrepareNextRoom();
                else if (State == RoomState.Complete && Enumerable.Range(0, RoomIndex + 1)
                    .All(index => (Data.GetInt("VE_Room_ClosedRooms", 0) & (1 << index)) != 0))
                    SetState(RoomState.Closing);
            }
        }

        /// <summary>
        /// The server checks players directly. A client reports not empty if any loaded player
        /// stands in the room, and a controller stops there. Otherwise the room counts as empty
        /// only if the last ConfirmRoomOccupancy bitmask, no more than 2 seconds old, says so.
        /// </summary>
        private bool RoomIsEmpty(int index, Bounds bounds)
        {
            if (ZNet.instance.IsServer()) return !RoomCleanup.HasPlayers(bounds);
            if (Player.GetAllPlayers().Any(player => bounds.Contains(player.transform.position))) return false;
            if (IsController) return false;
            return (confirmedEmptyRooms & (1 << index)) != 0 &&
                Time.unscaledTime - occupancyConfirmedAt <= 2;
        }

        /// <summary>
        /// Ignores confirmations for another run or when not owner, and resets the empty timer of
        /// every room the confirmation reports occupied.
        /// </summary>
        internal void ConfirmRoomOccupancy(string run, int empty)
        {
            if (!IsOwner || run != RunId) return;
            confirmedEmptyRooms = empty;
            occupancyConfirmedAt = Time.unscaledTime;
            foreach (var index in emptySince.Keys.Where(index => (empty & (1 << index)) == 0).ToArray())
                emptySince.Remove(index);
        }

        /// <summary>
        /// Places recovered objects around RecoveryPoint. Each object turns the angle by 2.399963
        /// rad, the radius is 0.4 * sqrt(count % 100), and every hundred objects lift the layer by
        /// 0.2. Count 4 gives radius 0.8 at height 0.2, and count 104 gives radius 0.8 at height
        /// 0.4. Throws if a point lands inside a room.
        /// </summary>
        private void RecoverBelongings(ZDO record)
        {
            var count = Data.GetInt("VE_Room_RecoveredCount", 0);
            var angle = count * 2.399963f; var ring = .4f * Mathf.Sqrt(count % 100);
            var point = RecoveryPoint.position + new Vector3(
                Mathf.Cos(angle) * ring, .2f + (count / 100) * .2f, Mathf.Sin(angle) * ring);
            if (Contains(point)) throw new InvalidOperationException("Recovery point is inside the encounter room.");
            RoomCleanup.Recover(record, point, false);
            Data.Set("VE_Room_RecoveredCount", count + 1);
        }

        /// <summary>
        /// C# cannot yield inside a try block that has a catch, so MoveNext runs inside the try and
        /// the yield happens outside it. An exception clears busy, keeps the room and moves it to
        /// Recovery.
        /// </summary>
        private IEnumerator CleanupSafely()
        {
            var cleanup = Cleanup();
            while (true) {
                try {
                    if (!cleanup.MoveNext()) yield break;
                } catch (Exception exception) {
                    busy = false;
                    Debug.LogError("[Valheim Endgame] Cleanup failed; saved room retained: " + exception);
                    if (Ready && view.IsOwner()) {
                        ReportCleanup("Cleanup failed. Room retained; retry recovery at the altar.");
                        SetState(RoomState.Recovery);
                    }
                    yield break;
                }
                yield return cleanup.Current;
            }
        }

        /// <summary>
        /// Each pass may stop early; Update starts it again on later passes. A completed run first
        /// waits for the leaderboard to confirm it, then until 15 seconds after completion. Every
        /// pass also waits while living players remain inside.
        /// </summary>
        private IEnumerator Cleanup() {
            try {
                Encounter?.Stop();
                var completedAt = Data.GetLong("VE_Room_CompletedAt", 0);
                if (completedAt != 0 && LeaderboardService.Instance?.EnsureRecorded(NetworkId, RunId) != true) {
                    ReportCleanup("Waiting for the server to save the completed encounter.");
                    yield break;
                }
                if (completedAt != 0 && ZNet.instance.GetTime().Ticks - completedAt < TimeSpan.FromSeconds(15).Ticks) yield break;
                yield return new WaitForSeconds(1f);
                if (!Ready || !view.IsOwner()) yield break;
                if (Player.GetAllPlayers().Any(p => !p.IsDead() && Contains(p.transform.position))) {
                    ReportCleanup("Waiting for living players to leave the room."); yield break;
                }
                var records = CleanupRecords();
                int recovered = Data.GetInt("VE_Room_RecoveredCount", 0); string blocker = "";
                foreach (var record in records) {
                    if (!Ready || !view.IsOwner()) yield break;
                    var prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
                    var owner = record.GetString("VE_Encounter", "");
                    if (owner.Length > 0 && owner != RunId) { blocker = $"Overlapping encounter object {record.m_uid}; retained for recovery."; continue; }
                    var action = RoomCleanup.Classify(prefab);
                    if (action == RoomCleanup.Action.Player) continue;
                    // Non-grave objects inside rooms that were already cleared are removed instead
                    // of recovered.
                    if (IsRoomCleared(RoomAt(record.GetPosition())) && prefab != null &&
                        prefab.GetComponentInChildren<TombStone>(true) == null)
                        action = RoomCleanup.Action.Remove;
                    if (action == RoomCleanup.Action.Recover) {
                        RecoverBelongings(record);
                        recovered = Data.GetInt("VE_Room_RecoveredCount", 0);
                    } else if (action == RoomCleanup.Action.Remove) RoomCleanup.Remove(record);
                    else blocker = $"Retained {(prefab?.name ?? record.GetPrefab().ToString())} ({record.m_uid}) for recovery.";
                }
                Physics.SyncTransforms();
                if (blocker.Length > 0) {
                    ReportCleanup(blocker); SetState(RoomState.Recovery);
                    Tell(blocker + " Recovered belongings are beside the Dungeon Master.");
                    yield break;
                }
                ReportCleanup($"Removing encounter objects; recovered {recovered} belongings/loot objects.");
                yield return new WaitForSeconds(1f);
                if (!Ready || !view.IsOwner() || Player.GetAllPlayers().Any(p => !p.IsDead() && Contains(p.transform.position))) yield break;
                var remaining = CleanupRecords().Where(z => RoomCleanup.Classify(ZNetScene.instance.GetPrefab(z.GetPrefab())) != RoomCleanup.Action.Player).ToArray();
                // Removals may not have taken effect yet. The first pass that sees leftovers
                // stamps CleanupStarted and stops; later passes give up after 30 seconds and go to
                // Recovery.
                if (remaining.Length > 0) {
                    ReportCleanup($"Waiting for removal of {remaining.Length} room objects.");
                    var startedAt = Data.GetLong("VE_Room_CleanupStarted", 0);
                    if (startedAt == 0) { Data.Set("VE_Room_CleanupStarted", ZNet.instance.GetTime().Ticks); yield break; }
                    if (ZNet.instance.GetTime().Ticks - startedAt > TimeSpan.FromSeconds(30).Ticks) {
                        ReportCleanup($"Removal has not completed for {remaining[0].m_uid}. Retry recovery at the altar.");
                        SetState(RoomState.Recovery);
                    }
                    yield break;
                }
                // Clears the run's keys in the ZDO, then returns the altar to Idle and tears down
                // the local visuals.
                Encounter = null;
                Data.Set("VE_Room_Definition", "");
                Data.Set("VE_Room_Progress", "");
                Data.Set("VE_Room_Effects", "");
                Data.Set("VE_Room_RunId", "");
                Data.Set("VE_Room_Player", 0L);
                Data.Set("VE_Room_Tablet", "");
                Data.Set("VE_Room_Participants", "");
                Data.Set("VE_Room_CompletionPlayers", "");
                Data.Set("VE_Room_Attempts", 0);
                Data.Set("VE_Room_TotalAttempts", 0);
                Data.Set("VE_Room_Reservation", 0L);
                Data.Set("VE_Room_CompletedAt", 0L);
                Data.Set("VE_Room_CleanupStarted", 0L);
                Data.Set("VE_Room_CleanupStatus", "");
                Data.Set("VE_Room_RecoveredCount", 0);
                SetState(RoomState.Idle);
                ClearVisuals();
                Debug.Log($"[Valheim Endgame] Room closed; recovered {recovered} grave/item objects.");
            } finally {
                ReleaseControl();
            }
        }

        /// <summary>
        /// Scans every ZDO for those inside any room up to RoomIndex or tagged with this run,
        /// excluding this object.
        /// </summary>
        private ZDO[] CleanupRecords() {
            var bounds = Enumerable.Range(0, RoomIndex + 1).Select(BoundsForRoom).ToArray();
            return ZDOMan.instance.m_objectsByID.Values.Where(z => z.m_uid != NetworkId &&
                (bounds.Any(b => b.Contains(z.GetPosition())) ||
                 (RunId.Length > 0 && z.GetString("VE_Encounter", "") == RunId))).ToArray();
        }

        /// <summary>
        /// Skips identical messages, so the ZDO and the log change only when the status does.
        /// </summary>
        private void ReportCleanup(string message)
        {
            if (CleanupStatus == message) return;
            Data.Set("VE_Room_CleanupStatus", message);
            Debug.Log("[Valheim Endgame] Cleanup " + RunId + ": " + message);
        }

        /// <summary>
        /// Shows the tablet on its stand only while Idle. Outside Idle, rooms are built unless a
        /// separate controller holds them. A controller stops after that, and an altar also keeps
        /// its portals in step.
        /// </summary>
        private void RefreshVisuals()
        {
            if (HasTablet && State == RoomState.Idle && display == null) {
                var stand = ItemStand.GetAttachPrefab(TabletItem.VisualPrefab(ReadTablet().GetAllItems()[0]));
                if (stand != null) display = Instantiate(
                    ItemStand.GetAttachGameObject(stand), DisplayPoint.position,
                    DisplayPoint.rotation, DisplayPoint);
            }
            if (!HasTablet || State != RoomState.Idle) if (display != null) { Destroy(display); display = null; }
            if (State == RoomState.Idle) {
                if (room != null || portals.Count > 0 || portalLoop != null) ClearVisuals();
                return;
            }
            if (!HasController) EnsureRoom();
            if (IsController) return;
            // Portal count is 0 if the current room is unavailable or the run is Failed or
            // Closing, 1 in Recovery, and otherwise one per remaining attempt. Active with 3
            // attempts shows portals 0 to 2; dropping to 2 destroys portal 2.
            var count = IsRoomUnavailable(RoomIndex) ? 0 : State == RoomState.Recovery
                ? 1 : (State is RoomState.Failed or RoomState.Closing ? 0 : Attempts);
            if (count > 0 && portalLoop == null) portalLoop = RoomPortalAssets.CreateLoop(transform);
            if (count == 0 && portalLoop != null) { Destroy(portalLoop); portalLoop = null; }
            while (portals.Count > count) { Destroy(portals[portals.Count - 1].gameObject); portals.RemoveAt(portals.Count - 1); }
            while (portals.Count < count) {
                var index = portals.Count; var mark = PortalPositions[index];
                portals.Add(RoomPortalAssets.Create(this, mark.position, mark.rotation, index));
            }
        }

        /// <summary>
        /// Only indexes 0 to 14 are valid. Closed loaded rooms, and any past RoomIndex, are
        /// destroyed first; if the current geometry is already in place nothing more happens.
        /// Otherwise open rooms up to RoomIndex that are not loaded are built, hazards move from
        /// the old current room to the new one, and the arrival point is derived from the entrance.
        /// </summary>
        private void EnsureRoom()
        {
            if (RoomIndex < 0 || RoomIndex >= 15) throw new InvalidOperationException("Invalid saved room index.");
            foreach (var index in rooms.Keys.Where(index =>
                (Data.GetInt("VE_Room_ClosedRooms", 0) & (1 << index)) != 0 || index > RoomIndex).ToArray()) {
                rooms[index].Destroy(); rooms.Remove(index);
            }
            if (room != null && rooms.TryGetValue(RoomIndex, out var current) && room == current.Geometry) return;
            var added = false;
            for (var index = 0; index <= RoomIndex; index++) {
                if ((Data.GetInt("VE_Room_ClosedRooms", 0) & (1 << index)) != 0 || rooms.ContainsKey(index)) continue;
                var prefab = RoomLayout.Room(Data, index);
                if (!RoomAssets.HasRoom(prefab)) throw new InvalidOperationException("Unknown saved room: " + prefab);
                var position = RoomLayout.Position(BaseOrigin, index);
                rooms.Add(index, new RoomInstance(this, prefab, index, position)); added = true;
            }
            if (added) Physics.SyncTransforms();
            if (room != null) {
                var previous = room.GetComponent<RoomHazards>();
                // Disabled before Destroy because Unity destroys objects at the end of the frame;
                // disabling stops the old component running until then.
                if (previous != null) { previous.enabled = false; UnityEngine.Object.Destroy(previous); }
            }
            // A closed current room leaves room null, which makes SafeArrival fail and SpawnPoints
            // return nothing.
            if (!rooms.TryGetValue(RoomIndex, out var instance)) { room = null; return; }
            room = instance.Geometry; roomBounds = instance.Bounds;
            var entrance = room.GetComponent<EndgameRoom>().Entrance;
            // Arrival sits one unit in front of and one below the entrance, then snaps to the
            // floor when one is found.
            arrivalPoint = entrance.position + entrance.forward - entrance.up;
            arrivalRotation = entrance.rotation;
            if (FindFloor(arrivalPoint, out var floor)) arrivalPoint = floor;
            room.AddComponent<RoomHazards>().Configure(this, room, Effects);
        }
        /// <summary>
        /// Casts 4 units down from 2 above the arrival point. The hit must have normal.y above 0.7,
        /// a slope under about 45 degrees, and belong to the current room.
        /// </summary>
        private bool SafeArrival() => room != null && Physics.Raycast(
            arrivalPoint + Vector3.up * 2, Vector3.down, out var hit, 4,
            FloorMask, QueryTriggerInteraction.Ignore) && hit.normal.y > .7f &&
            hit.collider.transform.IsChildOf(room.transform);

        private static int FloorMask => RoomFloor.Mask;

        private bool FindFloor(Vector3 marker, out Vector3 point) {
            point = default;
            return room != null && RoomFloor.Find(room, marker, out point);
        }

        internal bool TryBossPoint(out Vector3 point)
        {
            point = default;
            if (room == null) return false;
            var bossSpawn = room.GetComponent<EndgameRoom>().BossSpawn;
            return bossSpawn != null && FindFloor(bossSpawn.position, out point);
        }

        /// <summary>
        /// Skips null marks and marks with no floor beneath them.
        /// </summary>
        internal Vector3[] PilePoints()
        {
            if (room == null) return Array.Empty<Vector3>();
            var result = new List<Vector3>();
            foreach (var pileSpawn in room.GetComponent<EndgameRoom>().PileSpawns)
                if (pileSpawn != null && FindFloor(pileSpawn.position, out var point)) result.Add(point);
            return result.ToArray();
        }

        /// <summary>
        /// Keeps a floor-snapped spawn only if it is more than 2 units from every point already
        /// kept. Spawns at 0, 1.5 and 3 along a line keep 0 and 3.
        /// </summary>
        private Vector3[] SpawnPoints()
        {
            if (room == null) return Array.Empty<Vector3>();
            var result = new List<Vector3>();
            foreach (var spawn in room.GetComponent<EndgameRoom>().CreatureSpawns)
                if (FindFloor(spawn.position, out var point) && result.All(p => Vector3.Distance(p, point) > 2))
                    result.Add(point);
            return result.ToArray();
        }

        /// <summary>
        /// Also resets the occupancy caches, which refer to the room instances being destroyed.
        /// </summary>
        private void ClearVisuals()
        {
            if (portalLoop != null) Destroy(portalLoop);
            portalLoop = null;
            foreach (var portal in portals) if (portal != null) Destroy(portal.gameObject);
            portals.Clear();
            foreach (var instance in rooms.Values) instance.Destroy(); rooms.Clear(); emptySince.Clear();
            confirmedEmptyRooms = 0; occupancyConfirmedAt = float.NegativeInfinity;
            room = null;
            if (display != null) Destroy(display);
            display = null;
        }

        /// <summary>
        /// Writes the ZDO directly with no ownership check.
        /// </summary>
        private void SetState(RoomState state)
        {
            Data.Set("VE_Room_State", (int)state);
            Debug.Log($"[Valheim Endgame] Room {view.GetZDO().m_uid}: {state}; attempts={Attempts}; group={CurrentGroup}; alive={LivingCreatures}");
        }

        /// <summary>
        /// Within 5 m; control requests and ending the run accept 6 m instead.
        /// </summary>
        private bool NearAltar(Player player) => Vector3.Distance(player.transform.position, transform.position) <= 5f;
        /// <summary>
        /// Does nothing when there is no local player.
        /// </summary>
        private static void Tell(string message) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        internal bool IsController => Ready && EncounterController.IsController(Data);
        /// <summary>
        /// True on an altar whose run is held by a separate controller: a controller id is
        /// recorded, or an altar identity exists outside Idle. The controller itself always reads
        /// false.
        /// </summary>
        private bool HasController => Ready && !IsController && (!Data.GetZDOID("VE_EncounterController").IsNone() ||
            (State != RoomState.Idle && Data.GetString("VE_AltarIdentity", "").Length != 0));
        internal bool AcceptsTablets => Ready && State == RoomState.Idle && !HasController;
        internal ZDO SavedData => Data;

        /// <summary>
        /// PrepareController later copies the return, recovery and exterior positions from the
        /// altar's ZDO.
        /// </summary>
        private void SaveStagingPositions()
        {
            Data.Set("VE_ReturnPosition", ReturnPoint.position);
            Data.Set("VE_ReturnRotation", ReturnPoint.eulerAngles);
            Data.Set("VE_RecoveryPosition", RecoveryPoint.position);
            Data.Set("VE_ExteriorPosition", view.transform.position);
            Data.Set("VE_AltarPosition", base.transform.position);
        }

        /// <summary>
        /// Turns this object into the controller for an altar's run. RPCs are registered here
        /// because assigning view makes Ready true, which skips Update's registration. The altar
        /// identity is created once and shared by both objects. Throws before the state becomes
        /// Open when the first room lacks a floor at arrival or any spawn point.
        /// </summary>
        internal void PrepareController(ZDO altar, string operation, EncounterDefinition definition, TabletEffects effects, string theme, string fixedRoom, int attempts)
        {
            view = GetComponent<ZNetView>();
            view.Register<long>(ControlRpc, RequestControl);
            view.Register<string, string>("VE_EncounterReport", ReceiveReport);
            var identity = altar.GetString("VE_AltarIdentity", "");
            if (identity.Length == 0) {
                // The N format gives 32 hex digits without hyphens.
                identity = Guid.NewGuid().ToString("N");
                altar.Set("VE_AltarIdentity", identity);
            }
            Data.Set("VE_AltarIdentity", identity);
            Data.Set("VE_SourceAltar", altar.m_uid);
            foreach (var key in new[] { "VE_ReturnPosition", "VE_ReturnRotation", "VE_RecoveryPosition", "VE_ExteriorPosition" })
                Data.Set(key, altar.GetVec3(key, Vector3.zero));
            EncounterController.Bind(this, Data);
            Data.Set("VE_Room_Origin", transform.position);
            // Controller runs use 3 waves per room; altars fall back to the default of 1.
            Data.Set("VE_Room_WavesPerRoom", 3);
            Data.Set("VE_Room_Tier", definition.Tier);
            Data.Set("VE_Room_Attempts", attempts);
            Data.Set("VE_Room_TotalAttempts", attempts);
            Data.Set("VE_Room_Player", altar.GetLong("VE_Room_Player", 0));
            Data.Set("VE_Room_RunId", operation);
            Data.Set("VE_Room_Definition", Yaml.Writer.Serialize(definition));
            Data.Set("VE_Room_Effects", Yaml.Writer.Serialize(effects));
            RoomLayout.Initialize(Data, theme, fixedRoom, definition.ThemeBossStage(), definition.FinalBossRoom);
            EnsureRoom();
            if (!SafeArrival() || SpawnPoints().Length == 0)
                throw new InvalidOperationException("The room has no safe arrival or spawn points.");
            RoomHazards.Validate(room, Effects);
            Data.Set("VE_EntryPosition", arrivalPoint);
            Data.Set("VE_EntryRotation", arrivalRotation.eulerAngles);
            SetState(RoomState.Open);
        }

        /// <summary>
        /// Only the owning controller publishes, and only when state, attempts, room index, closed
        /// rooms or cleanup status change; the entry point is refreshed first.
        /// </summary>
        private void PublishSummary()
        {
            if (!IsController || !IsOwner) return;
            var summary = $"{State}:{Attempts}:{RoomIndex}:{Data.GetInt("VE_Room_ClosedRooms", 0)}:{CleanupStatus}";
            if (summary == publishedSummary) return;
            if (room != null) { Data.Set("VE_EntryPosition", arrivalPoint); Data.Set("VE_EntryRotation", arrivalRotation.eulerAngles); }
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
        /// Claims ownership and builds the current room. If that room is already cleared during an
        /// Active run, the next room is prepared, and a failure there returns false.
        /// </summary>
        internal bool PrepareEntry()
        {
            if (!Ready) {
                view = GetComponent<ZNetView>();
                view.Register<long>(ControlRpc, RequestControl);
                view.Register<string, string>("VE_EncounterReport", ReceiveReport);
            }
            view.ClaimOwnership();
            EncounterController.Bind(this, Data);
            EnsureRoom();
            return !CurrentRoomCleared || State != RoomState.Active || PrepareNextRoom();
        }

        /// <summary>
        /// Admits a player who is already inside the room. result is called only on success.
        /// Recovery admits without joining the party, and Open starts the encounter. A validation
        /// failure throws out of the coroutine while finally still releases control.
        /// </summary>
        internal IEnumerator Admit(Player player, Action<bool> result)
        {
            busy = true;
            try {
                yield return Own(player, 100);
                if (!Controlled(player) || !Contains(player.transform.position) || !DestinationReady) yield break;
                if (State == RoomState.Recovery) {
                    result(true);
                    yield break;
                }
                if (State is not RoomState.Open and not RoomState.Active) yield break;
                PublishDeaths(player);
                Party.Join(player.GetPlayerID(), player.GetPlayerName());
                SetLocalEntry(player, true);
                Party.Save(Data);
                CountDeaths();
                if (State == RoomState.Open) {
                    var definition = Yaml.CompatibleReader.Deserialize<EncounterDefinition>(
                        Data.GetString("VE_Room_Definition", ""));
                    if (!EncounterRunner.Validate(definition, out var problem))
                        throw new InvalidOperationException(problem);
                    SetState(RoomState.Starting);
                    Encounter = new EncounterRunner(this, definition, Effects, SpawnPoints());
                    Encounter.Save();
                    SetState(RoomState.Active);
                    if (!string.IsNullOrWhiteSpace(definition.StartMessage)) Tell(definition.StartMessage);
                }
                PublishSummary(); result(true);
            } finally { ReleaseControl(); }
        }

        internal void SendReport(string id, string run) => view.InvokeRPC("VE_EncounterReport", id, run);

        /// <summary>
        /// Reports count only for this run while Starting or Active. The sender must be this peer,
        /// the server, or a peer controlling a character in the party history.
        /// </summary>
        private void ReceiveReport(long sender, string id, string run) {
            if (!IsOwner || run != RunId || State is not (RoomState.Starting or RoomState.Active)) return;
            if (sender != ZNet.GetUID() && sender != ZRoutedRpc.instance.GetServerPeerID() &&
                !Player.GetAllPlayers().Any(player => Party.HasHistory(player.GetPlayerID()) &&
                player.GetComponent<ZNetView>().GetZDO().GetOwner() == sender)) return;
            EncounterReports.Complete(Data, id, run, Encounter);
        }

        /// <summary>
        /// The token has the form id:slot:room:key, and a token already marked done returns true at
        /// once. Slot and room must be plain digits, and room cannot exceed the current one. The
        /// event must accept the progress, and its hazard flag must hold this run: a:1:2:b needs
        /// VE_Hazard_Event/a/1/b/Room/2 equal to the run and bumps VE_EventCounter_a_1_kills. The
        /// increment is checked, so overflow throws.
        /// </summary>
        internal static bool CompleteObjective(ZDO owner, string run, string token)
        {
            if (owner.GetBool("VE_EventDone_" + token, false)) return true;
            var parts = token.Split(':');
            if (parts.Length != 4 || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var slot) ||
                !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var room) ||
                room > owner.GetInt("VE_Room_RoomIndex", 0)) return false;
            var entry = EncounterEvents.Read(owner).FirstOrDefault(entry => entry.Id == parts[0] && entry.Slot == slot);
            if (entry == null || EncounterEvents.Get(entry.Id)?.AcceptProgress(room, parts[3]) != true) return false;
            var key = $"VE_Hazard_Event/{entry.Id}/{slot}/{parts[3]}/Room/{room}";
            if (owner.GetString(key, "") != run) return false;
            var counter = $"VE_EventCounter_{entry.Id}_{slot}_kills";
            var count = checked(owner.GetInt(counter, 0) + 1);
            owner.Set(counter, count);
            owner.Set("VE_EventDone_" + token, true);
            return true;
        }

        /// <summary>
        /// Stores a token in the form CompleteObjective parses, keyed per object, and only on the
        /// owner.
        /// </summary>
        internal void RegisterObjective(ZDO record, EventSnapshot snapshot, int room, string key)
        {
            if (IsOwner && EncounterEvents.Get(snapshot.Id)?.AcceptProgress(room, key) == true)
                Data.Set("VE_ObjectObjective_" + EncounterIdentity.AssignObject(record),
                    $"{snapshot.Id}:{snapshot.Slot}:{room}:{key}");
        }

        /// <summary>
        /// The flag's value is the run id, which CompleteObjective compares against.
        /// </summary>
        internal void SaveEventFlag(string key) { if (IsOwner) HazardData.Set(key, RunId); }

        internal bool HasOfferings => Ready && Data.GetString(OfferingsKey, "") != "";
        /// <summary>
        /// Ordered by grid column, so index i in RetrieveOffering means the i-th filled column from
        /// the left.
        /// </summary>
        internal IReadOnlyList<ItemDrop.ItemData> StoredOfferings => HasOfferings
            ? ReadOfferings().GetAllItems().OrderBy(item => item.m_gridPos.x).ToList()
            : Array.Empty<ItemDrop.ItemData>();
        /// <summary>
        /// Slot count comes from the tablet's rarity through the offerings catalog; 0 without
        /// either.
        /// </summary>
        internal int OfferingSlots
        {
            get {
                var offerings = Plugin.Instance?.Catalog?.Offerings;
                var tablet = StoredTablet;
                return offerings == null || tablet == null ? 0 : offerings.Slots(EpicLootIntegration.Rarity(tablet));
            }
        }

        private string OfferingProblem(Tablet tablet, ItemDrop.ItemData item) =>
            EncounterEvents.Problem(Plugin.Instance?.Catalog?.Offerings,
                StoredOfferings, tablet.Tier, EpicLootIntegration.Rarity(item));

        /// <summary>
        /// Checks before asking for ownership to give feedback at once; PlaceOfferingRoutine
        /// repeats them as owner.
        /// </summary>
        public bool PlaceOffering(Humanoid user, ItemDrop.ItemData item)
        {
            if (!UserAllowed(user)) return false;
            var definition = EncounterEvents.ForOffering(item);
            var definitionConfig = definition == null ? null : Plugin.Instance?.Catalog?.Offerings?.Settings(definition.Id);
            if (definition == null || definitionConfig == null || !definitionConfig.Enabled) { Tell("This offering is not enabled on this server."); return true; }
            if (!HasTablet) { Tell("Place a tablet first. Its rarity sets how many offerings fit."); return true; }
            var slots = OfferingSlots;
            if (StoredOfferings.Count >= slots) { Tell($"This tablet allows {slots} offering{(slots == 1 ? "" : "s")}."); return true; }
            var problem = OfferingPlacementProblem(item);
            if (problem != null) { Tell(problem); return true; }
            StartCoroutine(PlaceOfferingRoutine(user as Player, item));
            return true;
        }

        private IEnumerator PlaceOfferingRoutine(Player player, ItemDrop.ItemData item)
        {
            busy = true;
            try {
                yield return Own(player);
                if (!Controlled(player) || !AcceptsTablets || !HasTablet || TabletOwner != player.GetPlayerID() ||
                    !NearAltar(player) || StoredOfferings.Count >= OfferingSlots ||
                    !player.GetInventory().ContainsItem(item)) yield break;
                var problem = OfferingPlacementProblem(item);
                if (problem != null) { Tell(problem); yield break; }
                var inventory = ReadOfferings();
                // Puts the copy into the leftmost empty column of the three.
                var column = Enumerable.Range(0, 3).First(x => inventory.GetItemAt(x, 0) == null);
                var copy = item.Clone(); copy.m_stack = 1;
                if (!inventory.AddItem(copy, new Vector2i(column, 0))) yield break;
                if (!player.GetInventory().RemoveItem(item, 1)) yield break;
                SaveOfferings(inventory); Tell("Offering placed.");
            } finally { ReleaseControl(); }
        }

        private string OfferingPlacementProblem(ItemDrop.ItemData offering)
        {
            var tabletItem = StoredTablet;
            var tablet = tabletItem == null ? null : Tablet.Read(tabletItem);
            if (tablet == null) return "Place a valid tablet first.";
            return EncounterEvents.Problem(Plugin.Instance?.Catalog?.Offerings,
                StoredOfferings.Concat(new[] { offering }).ToList(), tablet.Tier,
                EpicLootIntegration.Rarity(tabletItem));
        }

        internal bool RetrieveOffering(Humanoid user, int index, Action<ItemDrop.ItemData> retrieved)
        {
            if (!UserAllowed(user)) return false;
            StartCoroutine(RetrieveOfferingRoutine(user as Player, index, retrieved));
            return true;
        }

        /// <summary>
        /// Finds the inventory slot by the chosen offering's column and gives the offering to the
        /// player before removing it from the altar. The tablet owner is cleared once neither
        /// tablet nor offerings remain.
        /// </summary>
        private IEnumerator RetrieveOfferingRoutine(Player player, int index, Action<ItemDrop.ItemData> retrieved)
        {
            busy = true;
            try {
                yield return Own(player);
                if (!Controlled(player) || !AcceptsTablets || !NearAltar(player) ||
                    index < 0 || index >= StoredOfferings.Count) yield break;
                var inventory = ReadOfferings();
                var offering = StoredOfferings[index];
                var slot = inventory.GetItemAt(offering.m_gridPos.x, 0);
                if (!player.GetInventory().AddItem(offering)) { Tell("Make space in your inventory."); yield break; }
                inventory.RemoveItem(slot); SaveOfferings(inventory);
                if (!HasTablet && !HasOfferings) Data.Set("VE_Room_Player", 0L);
                retrieved(offering);
            } finally { ReleaseControl(); }
        }

        /// <summary>
        /// An empty string leaves the 3x1 inventory empty instead of loading it.
        /// </summary>
        private Inventory ReadOfferings()
        {
            var inventory = new Inventory("Offerings", null, 3, 1);
            var text = Data.GetString(OfferingsKey, "");
            if (text.Length > 0) inventory.Load(new ZPackage(text));
            return inventory;
        }

        /// <summary>
        /// An empty inventory is stored as an empty string, which makes HasOfferings false.
        /// </summary>
        private void SaveOfferings(Inventory inventory)
        {
            if (inventory.NrOfItems() == 0) { Data.Set(OfferingsKey, ""); return; }
            var package = new ZPackage(); inventory.Save(package); Data.Set(OfferingsKey, package.GetBase64());
        }

        /// <summary>
        /// Reads offerings from any altar ZDO, in column order, without needing a loaded RoomRun.
        /// </summary>
        internal static List<ItemDrop.ItemData> SavedOfferings(ZDO altar)
        {
            var text = altar.GetString(OfferingsKey, "");
            if (text.Length == 0) return new();
            var inventory = new Inventory("Offerings", null, 3, 1);
            inventory.Load(new ZPackage(text));
            return inventory.GetAllItems().OrderBy(item => item.m_gridPos.x).ToList();
        }

        internal static void ConsumeOfferings(ZDO altar) => altar.Set(OfferingsKey, "");

        /// <summary>
        /// Refreshes from the ZDO and run id on every access, so reads reflect the latest saved
        /// party; callers that make several changes keep it in a local first.
        /// </summary>
        private EncounterParty Party { get { party.Refresh(Data, RunId); return party; } }

        /// <summary>
        /// Run id the player entered, kept in the character's custom data; empty when there is
        /// none.
        /// </summary>
        private static string LocalEntry(Player player) =>
            player.m_customData.TryGetValue("melravex.ValheimEndgame.ActiveEncounter", out var run) ? run : "";

        /// <summary>
        /// Leaving does nothing unless this run is recorded in custom data or on the player's ZDO,
        /// so leaving one run cannot clear another. Entering writes both, and a controller also
        /// sets the map marker. The ZDO is sent only when its value changes.
        /// </summary>
        private void SetLocalEntry(Player player, bool entered)
        {
            var record = player.GetComponent<ZNetView>()?.GetZDO();
            if (!entered && LocalEntry(player) != RunId && record?.GetString("VE_EncounterActiveRun", "") != RunId) return;
            var active = entered ? RunId : "";
            if (entered) player.m_customData["melravex.ValheimEndgame.ActiveEncounter"] = active;
            else if (LocalEntry(player) == RunId) player.m_customData.Remove("melravex.ValheimEndgame.ActiveEncounter");
            if (record == null || record.GetString("VE_EncounterActiveRun", "") == active) return;
            record.Set("VE_EncounterActiveRun", active);
            if (IsController) record.Set("VE_MapEncounter", entered ? NetworkId : ZDOID.None);
            ZDOMan.instance.ForceSendZDO(record.m_uid);
        }

        /// <summary>
        /// Any peer clears its own player's entry; only the owner updates and saves the party.
        /// </summary>
        private void LeaveParty(Player player) {
            SetLocalEntry(player, false);
            if (!IsOwner) return;
            var run = Party;
            run.SetActive(player.GetPlayerID(), false);
            run.Save(Data);
        }

        /// <summary>
        /// Acts only for a settled local player who entered this run. It leaves the party when the
        /// player is dead, outside the rooms, or the run is Idle, Failed or Closing, and otherwise
        /// refreshes the entry.
        /// </summary>
        private void MaintainLocalEntry()
        {
            var player = Player.m_localPlayer;
            if (player == null || RunId.Length == 0 || LocalEntry(player) != RunId ||
                player.InIntro() || player.IsTeleporting()) return;
            if (player.IsDead() || !Contains(player.transform.position) ||
                State is RoomState.Idle or RoomState.Failed or RoomState.Closing) LeaveParty(player);
            else SetLocalEntry(player, true);
        }

        /// <summary>
        /// The owner rebuilds presence from the network player list plus the local player, then
        /// recomputes each member's active flag. Active needs the player alive and tagged with this
        /// run, inside a room or already active and mid-teleport, outside Failed and Closing.
        /// Deaths are copied from player ZDOs only in Open, Starting and Active.
        /// </summary>
        private void ReconcileParty()
        {
            if (!IsOwner || State == RoomState.Idle || RunId.Length == 0) return;
            var run = Party;
            presentPlayers.Clear();
            var loaded = Player.GetAllPlayers();
            foreach (var information in ZNet.instance.GetPlayerList()) {
                var record = ZDOMan.instance.GetZDO(information.m_characterID);
                if (record == null) continue;
                var id = record.GetLong(ZDOVars.s_playerID, 0);
                if (id == 0) continue;
                var player = loaded.FirstOrDefault(candidate => candidate.GetPlayerID() == id);
                presentPlayers[id] = new Presence(record, player);
            }
            var localPlayer = Player.m_localPlayer;
            if (localPlayer != null) {
                var record = localPlayer.GetComponent<ZNetView>()?.GetZDO();
                if (record != null) presentPlayers[localPlayer.GetPlayerID()] = new Presence(record, localPlayer);
            }
            var countDeaths = State is RoomState.Open or RoomState.Starting or RoomState.Active;
            foreach (var member in run.Members) {
                var present = presentPlayers.TryGetValue(member.Id, out var presence);
                var active = present && presence.Alive && presence.Record.GetString("VE_EncounterActiveRun", "") == RunId &&
                    (Contains(presence.Position) || (member.Active && presence.Traveling)) &&
                    State is not RoomState.Failed and not RoomState.Closing;
                run.SetActive(member.Id, active);
                if (countDeaths && present && presence.Record.GetString("VE_EncounterDeathRun", "") == RunId)
                    run.RecordDeaths(member.Id, presence.Record.GetInt("VE_EncounterDeaths", 0));
            }
            run.Save(Data);
        }

        /// <summary>
        /// Checks only the current room's bounds, unlike Contains, which accepts any open room.
        /// </summary>
        private bool AliveInside(long id) =>
            presentPlayers.TryGetValue(id, out var presence) && presence.Alive &&
            ContainsActiveRoom(presence.Position) &&
            presence.Record.GetString("VE_EncounterActiveRun", "") == RunId;

        /// <summary>
        /// Snapshot of one player: live Player data when loaded, otherwise the character ZDO's
        /// position, dead flag and health. Traveling can only be true for a loaded player.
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
                Alive = player != null
                    ? !player.IsDead() && player.GetHealth() > 0
                    : !record.GetBool(ZDOVars.s_dead, false) && record.GetFloat(ZDOVars.s_health, 0) > 0;
                Traveling = player != null && player.IsTeleporting();
            }
        }
    }
}
