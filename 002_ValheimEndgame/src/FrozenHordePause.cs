/*
 * Each Update re-checks why the character is held and applies the hold again. It keeps anchors
 * only while the anchor's record is unexpired, its owner run is loaded and Active, and the
 * character stands in that run's active room. While the member flag or any surviving anchor
 * remains, the original AI flag, rigidbody constraints and animator states are saved once, and the
 * frozen values are then forced again every frame. Once neither remains, or the component is
 * disabled, Restore puts the saved values back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEndgame
{
    // Holds a Frozen Horde member in place: its AI, animators and rigidbody stay frozen while it is a frozen
    // member or while an active horde anchor in its room holds it, and are restored afterwards.
    internal sealed class FrozenHordePause : MonoBehaviour
    {
        private Character character;
        private BaseAI ai;
        private Rigidbody body;
        /// <summary>
        /// Each animator's enabled flag as first seen while frozen, so Restore can give each one
        /// back its own state.
        /// </summary>
        private readonly Dictionary<Animator, bool> animators = new Dictionary<Animator, bool>();
        /// <summary>
        /// Reused as the target of GetComponentsInChildren, so a scan does not allocate a new list.
        /// </summary>
        private readonly List<Animator> animatorScan = new List<Animator>();
        /// <summary>
        /// Anchor record ids, not ZDOs, so each refresh looks the record up again and drops any
        /// that are gone.
        /// </summary>
        private readonly List<ZDOID> anchors = new List<ZDOID>();
        /// <summary>
        /// Captured only on entering the frozen state, together with aiEnabled.
        /// </summary>
        private RigidbodyConstraints constraints;
        /// <summary>
        /// roomLook records that Hold ran, so Restore wakes the look.
        /// </summary>
        private bool aiEnabled, memberFrozen, roomLook;
        private float nextScan;
        internal bool IsFrozen { get; private set; }

        private void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<BaseAI>();
            body = GetComponent<Rigidbody>();
        }

        // The arena member flag.
        internal void SetMemberFrozen(bool value)
        {
            memberFrozen = value;
            Refresh();
        }

        internal void Hold(ZDO anchor)
        {
            // Holding the same anchor twice leaves it counted once.
            if (!anchors.Contains(anchor.m_uid))
            {
                anchors.Add(anchor.m_uid);
            }
            // Refresh runs first, so a new anchor that already fails the checks is dropped at
            // once.
            Refresh();
            roomLook = true;
            // True when the anchor started under 2 network seconds ago, e.g. started at 100.0 and
            // now 101.5 gives 1.5.
            bool first = ZNet.instance.GetTimeSeconds() - FrozenHorde.StartSeconds(anchor) < 2;
            FrozenHordeLook.Sync(character, character.GetZDOID().GetHashCode(), first, false);
        }

        private void Update() { Refresh(); }

        private void Refresh()
        {
            // Walks backwards so RemoveAt does not shift an unvisited entry into the current
            // index.
            for (int index = anchors.Count - 1; index >= 0; index--)
            {
                ZDO source = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(anchors[index]);
                RoomRun owner = source == null ? null : EncounterIdentity.LoadedOwner(source);
                if (source == null || FrozenHorde.Expired(source) || owner == null
                    || owner.State != RoomState.Active || !owner.ContainsActiveRoom(transform.position))
                {
                    anchors.RemoveAt(index);
                }
            }
            // Restore does nothing if the character was never frozen.
            if (!memberFrozen && anchors.Count == 0)
            {
                Restore();
                return;
            }
            // Saving only on this transition keeps the frozen values from being recorded as the
            // originals; nextScan 0 forces an immediate animator scan.
            if (!IsFrozen)
            {
                if (ai != null)
                {
                    aiEnabled = ai.enabled;
                }
                if (body != null)
                {
                    constraints = body.constraints;
                }
                IsFrozen = true;
                nextScan = 0;
            }
            if (ai != null)
            {
                ai.enabled = false;
            }
            // Rescans, inactive children included, every 0.2 unscaled seconds to catch animators
            // added later; ContainsKey keeps the first-seen flag rather than the already-disabled
            // one.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.2f;
                GetComponentsInChildren(true, animatorScan);
                foreach (Animator animator in animatorScan)
                {
                    if (!animators.ContainsKey(animator))
                    {
                        animators.Add(animator, animator.enabled);
                    }
                }
            }
            foreach (KeyValuePair<Animator, bool> entry in animators)
            {
                // Skips animators that have been destroyed since they were recorded.
                if (entry.Key != null)
                {
                    entry.Key.enabled = false;
                }
            }
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.constraints = RigidbodyConstraints.FreezeAll;
            }
        }

        private void Restore()
        {
            if (!IsFrozen)
            {
                return;
            }
            IsFrozen = false;
            if (ai != null)
            {
                ai.enabled = aiEnabled;
            }
            if (body != null)
            {
                body.constraints = constraints;
            }
            foreach (KeyValuePair<Animator, bool> entry in animators)
            {
                if (entry.Key != null)
                {
                    entry.Key.enabled = entry.Value;
                }
            }
            // Cleared so the next freeze records fresh animator states.
            animators.Clear();
            if (roomLook)
            {
                FrozenHordeLook.Wake(character);
            }
            roomLook = false;
        }

        private void OnDisable() { Restore(); }
    }
}
