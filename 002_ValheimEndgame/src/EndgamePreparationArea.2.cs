/*
 * Holds the scene anchors that an endgame preparation prefab exposes, and checks on demand from
 * the inspector context menu that each anchor is a proper child of the prefab.
 * EndgameReferences.Require rejects null, the root itself, transforms outside the prefab, and
 * anything under a node whose name marks a replaceable mock. RequirePositions applies the same
 * rule to each portal entry and also rejects an empty array and repeated entries.
 */
using System;
using UnityEngine;

namespace ValheimEndgame
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Valheim Endgame/Endgame Preparation Area")]
    public sealed class EndgamePreparationArea : MonoBehaviour
    {
        public Transform Altar;
        public Transform TabletStand;
        public Transform TabletDisplay;
        public Transform ReturnPosition;
        public Transform RecoveryPosition;

        [Tooltip("Stable parent for the Dungeon Master, not the Jotunn mock child.")]
        public Transform DungeonMasterPosition;

        /// <summary>
        /// Checks run in field order and stop at the first failure, throwing an
        /// InvalidOperationException that names the object and the failing role.
        /// </summary>
        [ContextMenu("Validate references")]
        public void ValidateReferences()
        {
            EndgameReferences.Require(this, Altar, nameof(Altar));
            EndgameReferences.Require(this, TabletStand, nameof(TabletStand));
            EndgameReferences.Require(this, TabletDisplay, nameof(TabletDisplay));
            EndgameReferences.Require(this, ReturnPosition, nameof(ReturnPosition));
            EndgameReferences.Require(this, RecoveryPosition, nameof(RecoveryPosition));
            EndgameReferences.Require(this, DungeonMasterPosition, nameof(DungeonMasterPosition));
            EndgameReferences.RequirePositions(this, PortalPositions, nameof(PortalPositions));
        }

        [Tooltip("One portal position per attempt, in attempt order.")]
        public Transform[] PortalPositions = Array.Empty<Transform>();

        [Tooltip("Reward chest position relative to Dungeon Master Position.")]
        public Vector3 RewardChestOffset = new Vector3(2f, 0f, 0f);
    }

    internal static class EndgameReferences
    {
        internal static void Require(Component owner, Transform target, string role)
        {
            // Unity's IsChildOf also returns true for the transform itself, so the explicit
            // equality test is what rejects the prefab root.
            if (target == null || target == owner.transform || !target.IsChildOf(owner.transform))
            {
                throw new InvalidOperationException(
                    owner.name + ": " + role + " must reference a child of this prefab.");
            }
            // Walks from the target up to, but not including, the prefab root, so a mock anywhere
            // on that path fails, not just a mock target.
            for (Transform current = target; current != owner.transform; current = current.parent)
            {
                if (current.name.StartsWith("JVLmock_", StringComparison.Ordinal) ||
                    current.name.StartsWith("mock_", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        owner.name + ": " + role + " must not reference a replaceable "
                        + "mock or its children. Assign a stable parent.");
                }
            }
        }

        internal static void RequirePositions(Component owner, Transform[] positions, string role)
        {
            if (positions == null || positions.Length == 0)
            {
                throw new InvalidOperationException(
                    owner.name + ": assign at least one " + role + " position.");
            }
            System.Collections.Generic.HashSet<Transform> seen =
                new System.Collections.Generic.HashSet<Transform>();
            foreach (Transform position in positions)
            {
                Require(owner, position, role);
                // HashSet.Add returns false for a transform already seen, so two entries naming
                // the same portal spot are rejected.
                if (!seen.Add(position))
                {
                    throw new InvalidOperationException(
                        owner.name + ": duplicate " + role + " position.");
                }
            }
        }
    }
}
