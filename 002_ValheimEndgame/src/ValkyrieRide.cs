/*
 * Carries the local player on a Valkyrie from a start platform to a randomly chosen spawned map
 * room. A client sends the platform's ZDO id through a custom RPC. The server validates it in
 * Choose, using the peer's reference position, and replies with either a refusal message or an
 * empty message plus the landing point and direction. A host skips the RPC and calls Choose
 * directly. Begin teleports the player to an airborne takeoff point, and Update waits for the
 * teleport to finish before calling the Valkyrie. Harmony patches on the Valkyrie's Awake,
 * UpdateValkyrie and DropPlayer route only the ride recorded in the valkyrie field to this class.
 * After the drop, a slow-fall status stays on until touchdown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    // Valkyrie travel to one Endgame map room: the server picks a room, the
    // client teleports to a takeoff point in the air and rides a Valkyrie to
    // the room's landing marker, then drifts down under a slow-fall status.
    internal sealed class ValkyrieRide : MonoBehaviour
    {
        /// <summary>
        /// Choose refuses when the platform is more than 10 m away, in XZ, from the requester's
        /// position.
        /// </summary>
        private const float PlatformReach = 10f; // request anti-spoof
        /// <summary>
        /// Rooms closer than 300 m in XZ to the platform are never chosen.
        /// </summary>
        private const float MinRideDistance = 300f;
        /// <summary>
        /// The takeoff point lies this far behind the landing spot, against the landing direction.
        /// </summary>
        private const float ApproachDistance = 300f;
        private const float TakeOffHeight = 30f; // above ground or water at takeoff
        private const float DescentHeight = 60f;
        private const float DescentLength = 150f;
        private const float FlyAwayHeight = 100f;
        private const float FlightSpeed = 15f;
        /// <summary>
        /// A pending request older than this, measured in unscaled time, is dropped in Update.
        /// </summary>
        private const float ReplySeconds = 10f;
        private const float StuckSeconds = 10f; // no player movement => release the player
        /// <summary>
        /// The player must move at least 3 m within StuckSeconds, or the ride is released.
        /// </summary>
        private const float StuckDistance = 3f;
        /// <summary>
        /// A waypoint that has been flown past still counts as reached if it is less than this
        /// distance behind.
        /// </summary>
        private const float WaypointMissDistance = 50f;
        private const string LandingEffectName = "VE_ValkyrieLanding";
        /// <summary>
        /// Makes RegisterEffect do its work only once per process.
        /// </summary>
        private static bool effectRegistered;

        private const string LocationProxyPrefab = "LocationProxy";
        /// <summary>
        /// Used both as the status TTL and as the timeout check in Update.
        /// </summary>
        private const float LandingSeconds = 120f; // until touchdown; ends on landing or death

        // The map room's ValkyrieLanding marker, relative to the location's
        // transform, captured when the location is registered.
        private static Vector3 landingOffset;
        private static Vector3 landingFacing;
        /// <summary>
        /// Stays false until ShrineLocation calls SetLanding, and Choose refuses every request
        /// until then.
        /// </summary>
        private static bool landingKnown;

        /// <summary>
        /// Set by Awake to the most recently awakened component; the patches and the platform look
        /// the ride controller up here.
        /// </summary>
        internal static ValkyrieRide Instance
        {
            get;
            private set;
        }

        private CustomRPC rpc;
        /// <summary>
        /// True from a successful TeleportTo until Update sees the teleport finish and calls the
        /// Valkyrie.
        /// </summary>
        private bool teleporting;
        private bool spawning; // our own Valkyrie is being instantiated
        private Vector3 destination;
        private Vector3 facing;
        private Vector3 lastProgress;
        private float lastProgressTime;

        // Landing status applied on release, removed at touchdown or death.
        private bool landing;
        private float landingStarted;

        private void Awake()
        {
            Instance = this;
            // One RPC name serves both directions: ReceiveRequest runs on the server and
            // ReceiveReply on the client.
            rpc = NetworkManager.Instance.AddRPC("ValkyrieRide", ReceiveRequest, ReceiveReply);
        }

        // Stores the marker's position and flat facing relative to the location.
        internal static void SetLanding(Transform location, Transform marker)
        {
            // Stored in the location's local space so it can be reapplied with each spawned room's
            // own position and rotation.
            landingOffset = location.InverseTransformPoint(marker.position);
            var forward = location.InverseTransformDirection(marker.forward);
            // The vertical part is dropped so the stored facing is level.
            forward.y = 0f;
            landingFacing = forward.normalized;
            landingKnown = true;
        }

        // Slow-fall status without fall damage, applied after a ride.
        internal static void RegisterEffect()
        {
            if (effectRegistered)
            {
                return;
            }
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = LandingEffectName;
            se.m_name = "Valkyrie landing";
            se.m_tooltip = "You drift down safely after the Valkyrie lets go.";
            se.m_ttl = LandingSeconds;
            // Fall speed is capped at 5, and a fall damage modifier of -1 cancels fall damage.
            se.m_maxMaxFallSpeed = 5f;
            se.m_fallDamageModifier = -1f;
            // Uses the Feathers item's icon; the null-conditionals leave the icon null if that
            // prefab or component is missing.
            se.m_icon = PrefabManager.Instance.GetPrefab("Feathers")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
            {
                throw new System.InvalidOperationException("Could not register the Valkyrie landing status.");
            }
            effectRegistered = true;
        }

        /// <summary>
        /// Configures our own ride Valkyrie when it awakes; returning false
        /// skips the stock Awake for it.
        /// </summary>
        [HarmonyPatch(typeof(Valkyrie), "Awake")]
        [HarmonyPrefix]
        private static bool ConfigureRide(Valkyrie __instance)
        {
            // Valkyries not spawned by CallValkyrie run the stock Awake unchanged.
            if (Instance == null || !Instance.spawning)
            {
                return true;
            }
            // Configure returns false on both of its paths, so the stock Awake never runs for a
            // ride.
            return Instance.Configure(__instance);
        }

        /// <summary>
        /// Starts the descent once the descent start is reached, and drops the
        /// player once the target point is reached, also when a waypoint was
        /// passed close by.
        /// </summary>
        [HarmonyPatch(typeof(Valkyrie), "UpdateValkyrie")]
        [HarmonyPostfix]
        private static void ReachWaypoint(Valkyrie __instance, float dt)
        {
            if (Instance == null || __instance.m_droppedPlayer || !Instance.IsRide(__instance))
            {
                return;
            }
            // Aims at the descent start until descent begins and at the target point after that,
            // measured horizontally only.
            var toward = (__instance.m_descent ? __instance.m_targetPoint : __instance.m_descentStart) - __instance.transform.position;
            toward.y = 0f;
            var remaining = toward.magnitude;
            // A target behind the Valkyrie's forward direction counts as passed.
            var passed = Vector3.Dot(toward, __instance.transform.forward) <= 0f;
            // Reached means within one frame's travel doubled, or at least 1 m, or passed and less
            // than 50 m behind. At speed 15 and dt 0.02 the threshold is max(0.6, 1) = 1 m. A
            // point 20 m behind counts as reached; one 60 m behind does not.
            if (remaining > Mathf.Max(__instance.m_speed * dt * 2f, 1f) && (!passed || remaining >= WaypointMissDistance))
            {
                return;
            }
            if (!__instance.m_descent)
            {
                // Reaching the descent start only switches to descent; the drop can happen on a
                // later frame.
                __instance.m_descent = true;
                return;
            }
            __instance.DropPlayer(false);
        }

        /// <summary>
        /// Places the released player at the landing spot, facing the
        /// marker's direction, and starts the landing status.
        /// </summary>
        [HarmonyPatch(typeof(Valkyrie), "DropPlayer")]
        [HarmonyPostfix]
        private static void AfterDrop(Valkyrie __instance)
        {
            if (Instance != null && Instance.IsRide(__instance))
            {
                Instance.Dropped(__instance);
            }
        }

        private bool IsRide(Valkyrie candidate)
        {
            // Rides are matched by the ZDO id stored in Configure, and no ride matches while that
            // id is None.
            return !valkyrie.IsNone() && candidate.m_nview != null && candidate.m_nview.IsValid() && candidate.m_nview.GetZDO().m_uid == valkyrie;
        }

        internal void Request(Player player, ZDOID platform)
        {
            // Only one request, teleport or ride can be in progress at a time.
            if (requestedAt >= 0f || teleporting || !valkyrie.IsNone())
            {
                player.Message(MessageHud.MessageType.Center, "$menu_pleasewait");
                return;
            }
            if (!CanRide(player))
            {
                return;
            }

            requestedAt = Time.unscaledTime;
            if (ZNet.instance.IsServer())
            {
                // Host: answer locally without an RPC round trip.
                var message = Choose(player.transform.position, platform, out var landingPoint, out var landingDirection);
                // The host answers immediately, so no reply is left pending for Update to time
                // out.
                requestedAt = -1f;
                if (message.Length != 0)
                {
                    player.Message(MessageHud.MessageType.Center, message);
                }
                else
                {
                    Begin(landingPoint, landingDirection);
                }
                return;
            }

            var package = new ZPackage();
            package.Write(platform);
            // Only the platform id is sent; the server uses the peer's own reference position
            // rather than a position from the client.
            rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), package);
        }

        private static bool CanRide(Player player)
        {
            string problem = null;
            if (player.IsDead() || player.InIntro())
            {
                // An empty problem refuses the ride without showing a message.
                problem = "";
            }
            else if (player.IsAttached() || player.IsRiding() || player.IsSleeping() || player.IsTeleporting() || player.InPlaceMode() || player.InBed() || player.InCutscene() || player.InInterior())
            {
                problem = "The Valkyrie cannot reach you here.";
            }
            else if (player.IsEncumbered())
            {
                problem = "$se_encumbered_start";
            }
            else if (!player.IsTeleportable(false))
            {
                problem = "$msg_noteleport";
            }

            if (problem != null)
            {
                if (problem.Length != 0)
                {
                    player.Message(MessageHud.MessageType.Center, problem);
                }
                return false;
            }
            return true;
        }

        private System.Collections.IEnumerator ReceiveRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                yield break;
            }

            var peer = ZNet.instance.GetPeer(sender);
            var landingPoint = Vector3.zero;
            var landingDirection = Vector3.forward;
            // A sender with no known peer is refused.
            var message = peer == null ? "Valkyrie request rejected." : Choose(peer.GetRefPos(), package.ReadZDOID(), out landingPoint, out landingDirection);
            var who = peer?.m_playerName ?? sender.ToString();
            var reply = new ZPackage();
            reply.Write(message);
            // An empty message means success, and only then are the two vectors written;
            // ReceiveReply reads them back in the same order.
            if (message.Length == 0)
            {
                reply.Write(landingPoint);
                reply.Write(landingDirection);
                Debug.Log($"[Valheim Endgame] Valkyrie ride for {who}: landing at {landingPoint}.");
            }
            else
            {
                Debug.Log($"[Valheim Endgame] Valkyrie ride refused for {who}: {message}");
            }
            rpc.SendPackage(sender, reply);
        }

        private System.Collections.IEnumerator ReceiveReply(long sender, ZPackage package)
        {
            // Replies are ignored when no request is pending, which includes one already timed
            // out, or when they do not come from the server.
            if (requestedAt < 0f || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                yield break;
            }

            requestedAt = -1f;
            var message = package.ReadString();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                yield break;
            }

            if (message.Length != 0)
            {
                player.Message(MessageHud.MessageType.Center, message);
                yield break;
            }

            var landingPoint = package.ReadVector3();
            var landingDirection = package.ReadVector3();
            // Checked again because the player's state may have changed during the round trip.
            if (CanRide(player))
            {
                Begin(landingPoint, landingDirection);
            }
        }

        // A random map room at least MinRideDistance (in XZ) from the platform
        // holding a sacrifice; the landing spot is the room's ValkyrieLanding
        // marker in world space.
        private static string Choose(Vector3 requester, ZDOID platform, out Vector3 landingPoint, out Vector3 landingDirection)
        {
            landingPoint = Vector3.zero;
            landingDirection = Vector3.forward;
            if (!landingKnown)
            {
                return "The map room entrance is unavailable.";
            }
            var zdo = ZDOMan.instance.GetZDO(platform);
            if (zdo == null || !ValkyriePlatform.IsPlatform(zdo.GetPrefab()) || Utils.DistanceXZ(zdo.GetPosition(), requester) > PlatformReach)
            {
                return "Stand at the Chiselled Platform to call a Valkyrie.";
            }
            // A stored item value of 0 means the stand holds nothing.
            if (zdo.GetInt(ZDOVars.s_item, 0) == 0)
            {
                return "The Chiselled Platform must hold its sacrifice first.";
            }

            var origin = zdo.GetPosition();
            // For example, with rooms 250 m and 900 m from the platform, only the 900 m room
            // remains.
            var rooms = SpawnedMapRooms().Where(room => Utils.DistanceXZ(room.GetPosition(), origin) >= MinRideDistance).ToList();
            if (rooms.Count == 0)
            {
                return "No Endgame map room exists in this world.";
            }

            // The integer overload of Random.Range excludes its upper bound, so every index is
            // valid.
            var room = rooms[Random.Range(0, rooms.Count)];
            var rotation = room.GetRotation();
            // The stored offset and facing are rotated by the room proxy's rotation and added to
            // its position.
            landingPoint = room.GetPosition() + rotation * landingOffset;
            landingDirection = rotation * landingFacing;
            return "";
        }

        // All location proxies of this map room.
        private static List<ZDO> SpawnedMapRooms()
        {
            var rooms = new List<ZDO>();
            int cursor = 0;
            // Each call adds another batch of ZDOs and advances the cursor, and it returns true
            // when the scan is complete, so the loop body is empty.
            do
            {
            }
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(LocationProxyPrefab, rooms, ref cursor));
            // Keeps only the proxies whose location hash matches the map room's name.
            rooms.RemoveAll(proxy => proxy.GetInt(ZDOVars.s_location, 0) != MapRoomHash);
            return rooms;
        }

        // Teleports the player to a takeoff point in the air before the
        // landing spot; the Valkyrie is called once the teleport has finished.
        private void Begin(Vector3 landingPoint, Vector3 landingDirection)
        {
            var player = Player.m_localPlayer;
            destination = landingPoint;
            facing = landingDirection;
            // For example, landing at (1000, 50, 0) facing +X puts the takeoff at x 700, z 0, at
            // 30 m above the higher of terrain height and water level there.
            var takeoff = landingPoint - landingDirection * ApproachDistance;
            takeoff.y = Mathf.Max(WorldGenerator.instance.GetHeight(takeoff.x, takeoff.z), ZoneSystem.instance.m_waterLevel) + TakeOffHeight;

            // Intro mode is set for the flight and cleared again if the teleport is refused.
            player.SetIntro(true);
            if (!player.TeleportTo(takeoff, Quaternion.LookRotation(landingDirection), true))
            {
                player.SetIntro(false);
                player.Message(MessageHud.MessageType.Center, "The Valkyrie did not come. Try again.");
                return;
            }
            // Update calls CallValkyrie once the player is no longer teleporting.
            teleporting = true;
        }

        private void CallValkyrie(Player player)
        {
            var loaded = false;
            try
            {
                // Load and Release are paired, and Release runs only if Load succeeded.
                player.m_valkyrie.Load();
                loaded = true;
                // Awake runs inside Instantiate, so the ConfigureRide prefix sees this flag; the
                // finally block resets it.
                spawning = true;
                Object.Instantiate(player.m_valkyrie.Asset, player.transform.position, Quaternion.identity).GetComponent<ZNetView>().HoldReferenceTo(player.m_valkyrie);
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[Valheim Endgame] Valkyrie ride could not start: {exception.Message}");
            }
            finally
            {
                spawning = false;
                if (loaded)
                {
                    player.m_valkyrie.Release();
                }
            }

            // The ride id is set only by Configure on an owned copy. Without it the player is
            // released at the takeoff height with the landing status applied.
            if (valkyrie.IsNone())
            {
                player.SetIntro(false);
                StartLanding(player);
                player.Message(MessageHud.MessageType.Center, "The Valkyrie did not come.");
                return;
            }

            player.Message(MessageHud.MessageType.Center, "A Valkyrie carries you to Drelthor's Machine.");
        }

        // Only the owner sets up the ride; other copies are disabled. The
        // waypoints lie on the line from the player to the landing spot.
        private bool Configure(Valkyrie ride)
        {
            ride.m_nview = ride.GetComponent<ZNetView>();
            ride.m_animator = ride.GetComponentInChildren<Animator>();
            // Copies this client does not own are disabled.
            if (ride.m_nview == null || !ride.m_nview.IsValid() || !ride.m_nview.IsOwner())
            {
                ride.enabled = false;
                return false;
            }
            Valkyrie.m_instance = ride;
            var player = Player.m_localPlayer;
            var start = player.transform.position;

            // The drop point sits m_dropHeight above the landing spot.
            ride.m_targetPoint = destination + Vector3.up * ride.m_dropHeight;
            var toward = ride.m_targetPoint - start;
            toward.y = 0f;
            var distance = toward.magnitude;
            // Within 1 m horizontally, the marker's facing replaces the direction so there is no
            // division by a near-zero distance.
            toward = distance < 1f ? facing : toward / distance;

            ride.m_speed = FlightSpeed;
            // The glide is 80% of the distance, capped at 150 m. At 300 m it is 150: the descent
            // starts 150 m before the target at landing height plus 60, and the fly-away point is
            // 150 m past it at landing height plus 100. At 100 m the glide is 80 m.
            var glide = Mathf.Min(distance * 0.8f, DescentLength);
            ride.m_descentStart = ride.m_targetPoint - toward * glide;
            ride.m_descentStart.y = destination.y + DescentHeight;
            ride.m_flyAwayPoint = ride.m_targetPoint + toward * glide;
            ride.m_flyAwayPoint.y = destination.y + FlyAwayHeight;

            // Nose on the line from the first frame.
            ride.transform.position = start;
            ride.transform.rotation = Quaternion.LookRotation(toward);

            ride.SyncPlayer(true);
            // From this point IsRide matches this Valkyrie.
            valkyrie = ride.m_nview.GetZDO().m_uid;
            // Starts the stuck timer checked in Update.
            lastProgress = player.transform.position;
            lastProgressTime = Time.time;
            Debug.Log($"[Valheim Endgame] Valkyrie ride from {start} to {destination}; distance {distance:0} m, speed {ride.m_speed:0.0} m/s.");
            return false;
        }

        private void Dropped(Valkyrie ride)
        {
            ride.StopAllCoroutines();
            // Cleared so Update and the patches stop treating this Valkyrie as the ride.
            valkyrie = ZDOID.None;
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // The player lands on the landing spot horizontally and keeps their height unless it
            // is below landing height plus 1. For example, with landing y 50, a player at y 90
            // stays at 90, and a player at y 40 goes to 51.
            var landing = new Vector3(destination.x, Mathf.Max(player.transform.position.y, destination.y + 1f), destination.z);
            player.transform.position = landing;
            // Both the transform and the rigidbody are moved.
            player.m_body.position = landing;
            player.transform.rotation = Quaternion.LookRotation(facing);
            player.SetLookDir(facing, 0f);
            StartLanding(player);
            Debug.Log($"[Valheim Endgame] Valkyrie released the player at {player.transform.position}.");
        }

        // Applies the landing status (timer reset) until touchdown, water,
        // death or LandingSeconds.
        private void StartLanding(Player player)
        {
            // The status is re-added with its timer reset, and landingStarted tracks the same
            // start for the Update timeout.
            player.GetSEMan().AddStatusEffect(LandingEffectHash, true);
            landing = true;
            landingStarted = Time.time;
        }

        private void Update()
        {
            // A request with no reply after ReplySeconds is dropped with a message.
            if (requestedAt >= 0f && Time.unscaledTime - requestedAt > ReplySeconds)
            {
                requestedAt = -1f;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No Valkyrie answered. Try again.");
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Without a local player, all ride state is reset.
                teleporting = false;
                valkyrie = ZDOID.None;
                landing = false;
                return;
            }

            if (teleporting && !player.IsTeleporting())
            {
                teleporting = false;
                CallValkyrie(player);
            }

            if (!valkyrie.IsNone())
            {
                var instance = ZNetScene.instance?.FindInstance(valkyrie);
                Valkyrie ride = instance != null ? instance.GetComponent<Valkyrie>() : null;
                // If the ride object can no longer be found, the player is released with the
                // landing status.
                if (ride == null)
                {
                    valkyrie = ZDOID.None;
                    player.SetIntro(false);
                    StartLanding(player);
                }
                else if (Vector3.Distance(player.transform.position, lastProgress) >= StuckDistance)
                {
                    // A ride that stops making distance for StuckSeconds is
                    // released where it is.
                    lastProgress = player.transform.position;
                    lastProgressTime = Time.time;
                }
                else if (Time.time - lastProgressTime > StuckSeconds)
                {
                    Debug.LogWarning("[Valheim Endgame] Valkyrie ride stopped moving. Releasing the player.");
                    // AfterDrop then places the player at the landing spot as for a normal drop.
                    ride.DropPlayer(true);
                }
            }

            // Touchdown, water, death or timeout ends the landing status.
            if (landing && (player.IsOnGround() || player.IsSwimming() || player.IsDead() || Time.time - landingStarted > LandingSeconds))
            {
                landing = false;
                player.GetSEMan().RemoveStatusEffect(LandingEffectHash, true);
            }
        }

        /// <summary>
        /// A value of -1 means no request is pending; otherwise it holds the unscaled time the
        /// request was sent.
        /// </summary>
        private float requestedAt = -1f;
        private ZDOID valkyrie = ZDOID.None;

        private static readonly int LandingEffectHash = LandingEffectName.GetStableHashCode();
        /// <summary>
        /// Compared with each location proxy's stored location hash in SpawnedMapRooms.
        /// </summary>
        private static readonly int MapRoomHash = ShrineLocation.Name.GetStableHashCode();
    }
}
