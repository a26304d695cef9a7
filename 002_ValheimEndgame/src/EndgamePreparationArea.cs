/*
 * Holds references to the parts of a preparation-area prefab: altar, tablet stand and display,
 * per-attempt portal positions, return and recovery points, and the Dungeon Master anchor.
 * `ValidateReferences`, also offered from the Inspector context menu, passes each reference to
 * `EndgameReferences`. The first bad reference throws an `InvalidOperationException` that names
 * the prefab and the field. `EndgameReferences` holds the shared rules. Each reference must be a
 * strict descendant of the owner, with no mock-prefixed transform between it and the owner. A
 * position array must be non-empty, with valid and distinct entries.
 */
using System;
using System.Collections.Generic;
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

        [Tooltip("One portal position per attempt, in attempt order.")]
        public Transform[] PortalPositions = System.Array.Empty<Transform>();
        public Transform ReturnPosition;
        public Transform RecoveryPosition;

        [Tooltip("Stable parent for the Dungeon Master, not the Jotunn mock child.")]
        public Transform DungeonMasterPosition;

        [ContextMenu("Validate references")]
        public void ValidateReferences()
        {
            // Single references are checked first, then the portal array, so the first failure
            // reported follows this order.
            EndgameReferences.Require(this, Altar, nameof(Altar));
            EndgameReferences.Require(this, TabletStand, nameof(TabletStand));
            EndgameReferences.Require(this, TabletDisplay, nameof(TabletDisplay));
            EndgameReferences.Require(this, ReturnPosition, nameof(ReturnPosition));
            EndgameReferences.Require(this, RecoveryPosition, nameof(RecoveryPosition));
            EndgameReferences.Require(this, DungeonMasterPosition, nameof(DungeonMasterPosition));
            EndgameReferences.RequirePositions(
                this,
                PortalPositions,
                nameof(PortalPositions)
            );
        }
    }

    internal static class EndgameReferences
    {
        internal static void Require(Component owner, Transform target, string role)
        {
            // Rejects a null target, the owner itself, and any transform outside the owner's
            // hierarchy.
            if (
                target == null
                || target == owner.transform
                || !target.IsChildOf(owner.transform)
            )
            {
                throw new InvalidOperationException(
                    $"{owner.name}: {role} must reference a child of this prefab."
                );
            }

            // Walks upward from the target, including the target but not the owner, and ends
            // because `IsChildOf` has already passed. For owner/Gate/JVLmock_door/Anchor, Anchor
            // fails because its parent carries the prefix. Ordinal matching is case-sensitive, so
            // "Mock_" is not caught.
            for (var current = target; current != owner.transform; current = current.parent)
            {
                if (
                    current.name.StartsWith("JVLmock_", StringComparison.Ordinal)
                    || current.name.StartsWith("mock_", StringComparison.Ordinal)
                )
                {
                    throw new InvalidOperationException(
                        $"{owner.name}: {role} must not reference a replaceable mock or its children. Assign a stable parent."
                    );
                }
            }
        }

        internal static void RequirePositions(Component owner, Transform[] positions, string role)
        {
            // A null or empty array is rejected before any entry is examined.
            if (positions == null || positions.Length == 0)
            {
                throw new InvalidOperationException(
                    $"{owner.name}: assign at least one {role} position."
                );
            }

            // Duplicates are found by reference. `Require` runs before `Add`, so a null entry
            // throws the child-reference error first.
            var seen = new HashSet<Transform>();
            foreach (var position in positions)
            {
                Require(owner, position, role);
                if (!seen.Add(position))
                {
                    throw new InvalidOperationException(
                        $"{owner.name}: duplicate {role} position."
                    );
                }
            }
        }
    }
}
