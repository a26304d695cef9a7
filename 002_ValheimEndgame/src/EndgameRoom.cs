/*
 * Describes one arena room prefab: a box boundary, entrance and exit gateways with their gate
 * parents, and arrays of spawn and marker positions. `LocalBounds` builds the boundary box in
 * room-local space from the collider's local position plus its center. `BoundsAt` moves that box
 * to a world origin, and `PlacementRadius` measures its horizontal reach from the room origin.
 * `ValidateReferences`, also on the Inspector context menu, enforces the layout these depend on,
 * throwing at the first failure. The boundary must be an unrotated, unscaled direct child, the
 * doors must agree with `SharedEntranceExit`, and every assigned position must lie inside the box.
 */
using System;
using UnityEngine;

namespace ValheimEndgame
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Valheim Endgame/Endgame Room")]
    public sealed class EndgameRoom : MonoBehaviour
    {
        [Tooltip("Stable saved room ID. Changing this breaks existing tablets and encounters.")]
        public string RoomId = "";

        [Tooltip("One box for room membership, recovery, cleanup, environment, music and the catcher. Assign an active, unrotated, unscaled direct child.")]
        public BoxCollider Boundary;
        public Transform Entrance;
        public Transform Exit;

        [Tooltip("Use one door for return before completion and advancement after completion. Assign the same gateway to Entrance and Exit, and the same gate parent to EntranceGate and Gate.")]
        public bool SharedEntranceExit;

        [Tooltip("Stable parent containing the entrance sliding door. Do not assign a Jotunn mock itself.")]
        public Transform EntranceGate;

        [Tooltip("Stable parent containing the animated gate. Do not assign a Jotunn mock itself.")]
        public Transform Gate;

        public Transform[] CreatureSpawns = System.Array.Empty<Transform>();

        [Tooltip("Shared candidate positions allocated to the active tablet effects. Array order controls allocation priority.")]
        public Transform[] HazardSpawns = System.Array.Empty<Transform>();

        [Tooltip("Optional. Where the boss wave's boss creature stands. Leave empty to use the creature spawns in order.")]
        public Transform BossSpawn;

        [Tooltip("Optional. Authored positions for a boss's protective objects, such as the Uber Bonemass piles. Leave empty to let the boss place them in a ring around itself.")]
        public Transform[] PileSpawns = System.Array.Empty<Transform>();

        [Tooltip("Fixed spawn positions for Heldyr in the Eikthyr arena.")]
        public Transform[] HeldyrSpawns = System.Array.Empty<Transform>();

        [Tooltip("Fixed lightning animal positions: necks first, then boars.")]
        public Transform[] LightningAnimalSpawns = System.Array.Empty<Transform>();

        [Tooltip("Optional positions for offering event objects. Kept separate from hazard positions. Rooms without them use generated floor positions.")]
        public Transform[] EventMarkers = System.Array.Empty<Transform>();

        /// <summary>
        /// This is correct only because validation requires an unrotated, unscaled direct child.
        /// Example: local position (0,5,0), center (0,1,0) and size (40,10,60) give min (-20,1,-30)
        /// and max (20,11,30).
        /// </summary>
        public Bounds LocalBounds => new(
            Boundary.transform.localPosition + Boundary.center,
            Boundary.size
        );

        /// <summary>
        /// Only translates the box; any rotation at the origin is not applied. With origin
        /// (200,0,0), the example center (0,6,0) becomes (200,6,0).
        /// </summary>
        public Bounds BoundsAt(Vector3 origin)
        {
            var bounds = LocalBounds;
            bounds.center += origin;
            return bounds;
        }

        // The largest horizontal distance from the origin to any corner of the
        // bounds.
        public float PlacementRadius
        {
            get
            {
                // Height is ignored. With min (-20,1,-30) and max (20,11,30), x is 20 and z is 30,
                // so the radius is sqrt(400 + 900), about 36.06. With min x -5 and max x 15, x
                // would be 15.
                var bounds = LocalBounds;
                var x = Mathf.Max(Mathf.Abs(bounds.min.x), Mathf.Abs(bounds.max.x));
                var z = Mathf.Max(Mathf.Abs(bounds.min.z), Mathf.Abs(bounds.max.z));
                return Mathf.Sqrt(x * x + z * z);
            }
        }

        [ContextMenu("Validate references")]
        public void ValidateReferences()
        {
            // "arena" passes, while "Arena", " arena" or a blank ID throws.
            if (string.IsNullOrWhiteSpace(RoomId) || RoomId != RoomId.Trim().ToLowerInvariant())
            {
                throw new InvalidOperationException(
                    $"{name}: assign a lowercase Room Id without surrounding spaces."
                );
            }

            // Checked separately because `Boundary.transform` on the next line would fail on a
            // null collider.
            if (Boundary == null)
            {
                throw new InvalidOperationException($"{name}: assign the Room Boundary box.");
            }
            EndgameReferences.Require(this, Boundary.transform, nameof(Boundary));
            // These conditions keep `LocalBounds` in the same space that `RequireInside` gets from
            // `InverseTransformPoint`; the room itself must also be unscaled.
            if (
                Boundary.transform.parent != transform
                || Boundary.transform.localRotation != Quaternion.identity
                || Boundary.transform.localScale != Vector3.one
                || transform.localScale != Vector3.one
            )
            {
                throw new InvalidOperationException(
                    $"{name}: Room Boundary must be an unrotated, unscaled direct child of an unscaled room."
                );
            }
            // `activeSelf` reads only the boundary's own active flag, not its parents'.
            if (
                !Boundary.enabled
                || !Boundary.isTrigger
                || !Boundary.gameObject.activeSelf
            )
            {
                throw new InvalidOperationException(
                    $"{name}: Room Boundary must be an active, enabled trigger."
                );
            }

            var bounds = LocalBounds;
            // One room per 200-metre stage: the boundary shares that spacing,
            // so it cannot also overlap the rooms on either side of it.
            if (
                !Finite(bounds.min)
                || !Finite(bounds.max)
                || bounds.size.x <= 0f
                || bounds.size.y <= 0f
                || bounds.size.z <= 0f
                || bounds.size.y >= 200f
            )
            {
                throw new InvalidOperationException(
                    $"{name}: Room Boundary must have finite positive dimensions and fit within the 200-metre stage spacing."
                );
            }

            // All four door references are required even when the doors are shared.
            EndgameReferences.Require(this, Entrance, nameof(Entrance));
            EndgameReferences.Require(this, Exit, nameof(Exit));
            EndgameReferences.Require(this, EntranceGate, nameof(EntranceGate));
            EndgameReferences.Require(this, Gate, nameof(Gate));
            // A gate parent may not be the gateway object itself, in either door.
            if (
                Gate == Entrance
                || Gate == Exit
                || EntranceGate == Entrance
                || EntranceGate == Exit
            )
            {
                throw new InvalidOperationException(
                    $"{name}: gate parents must be separate from gateway objects."
                );
            }
            // Shared doors need equal gateways and equal gate parents, while separate doors need
            // both to differ. Shared with Entrance == Exit but EntranceGate != Gate still throws.
            if (
                SharedEntranceExit ? Entrance != Exit || EntranceGate != Gate
                : Entrance == Exit || EntranceGate == Gate
            )
            {
                throw new InvalidOperationException(
                    $"{name}{(SharedEntranceExit ? ": shared doors require the same entrance and exit gateway and the same gate parent." : ": separate doors require different entrance and exit gateways and gate parents.")}"
                );
            }
            // Creature and hazard positions are mandatory and must be non-empty.
            EndgameReferences.RequirePositions(
                this,
                CreatureSpawns,
                nameof(CreatureSpawns)
            );
            EndgameReferences.RequirePositions(
                this,
                HazardSpawns,
                nameof(HazardSpawns)
            );
            // The boss spawn is optional and checked only when assigned.
            if (BossSpawn != null)
            {
                EndgameReferences.Require(this, BossSpawn, nameof(BossSpawn));
                RequireInside(BossSpawn);
            }
            // Optional arrays get the hierarchy and duplicate check only when non-empty. The
            // containment loop after each one does nothing for an empty array.
            if (PileSpawns.Length != 0)
            {
                EndgameReferences.RequirePositions(this, PileSpawns, nameof(PileSpawns));
            }
            foreach (var point in PileSpawns)
            {
                RequireInside(point);
            }
            if (HeldyrSpawns.Length != 0)
            {
                EndgameReferences.RequirePositions(
                    this,
                    HeldyrSpawns,
                    nameof(HeldyrSpawns)
                );
            }
            foreach (var point in HeldyrSpawns)
            {
                RequireInside(point);
            }
            if (LightningAnimalSpawns.Length != 0)
            {
                EndgameReferences.RequirePositions(
                    this,
                    LightningAnimalSpawns,
                    nameof(LightningAnimalSpawns)
                );
            }
            foreach (var point in LightningAnimalSpawns)
            {
                RequireInside(point);
            }

            // By this point every position has passed the hierarchy checks, so only containment
            // remains.
            RequireInside(Entrance);
            RequireInside(Exit);
            foreach (var point in CreatureSpawns)
            {
                RequireInside(point);
            }
            foreach (var point in HazardSpawns)
            {
                RequireInside(point);
            }

            // Event markers are the only array checked for null as well as for emptiness.
            if (EventMarkers != null && EventMarkers.Length != 0)
            {
                EndgameReferences.RequirePositions(
                    this,
                    EventMarkers,
                    nameof(EventMarkers)
                );
                foreach (var point in EventMarkers)
                {
                    RequireInside(point);
                }
            }
        }

        private void RequireInside(Transform point)
        {
            // Converts the world position into room-local space so it can be compared with
            // `LocalBounds`. With x bounds of -20 to 20, a point at local x 25 throws.
            var localPosition = transform.InverseTransformPoint(point.position);
            if (!LocalBounds.Contains(localPosition))
            {
                throw new InvalidOperationException(
                    $"{name}: Room Boundary does not contain {point.name}"
                );
            }
        }

        private static bool Finite(Vector3 value)
        {
            // False if any component is NaN or infinite.
            return !(
                float.IsNaN(value.x)
                || float.IsInfinity(value.x)
                || float.IsNaN(value.y)
                || float.IsInfinity(value.y)
                || float.IsNaN(value.z)
                || float.IsInfinity(value.z)
            );
        }

    }
}
