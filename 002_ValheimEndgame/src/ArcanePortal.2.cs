/*
 * Turns named markers under a room's "ArcanePortals" child into trigger boxes that teleport the
 * local player to a partner marker. Configure indexes the markers by name and pairs each one
 * ending in _From with its _To, and each _A with its _B. Attach then adds the portal, its trigger
 * and a hidden visual. Before teleporting, a portal adds the player to the destination portal's
 * arrived set, so landing inside the partner's trigger does not send them straight back. Update
 * and OnTriggerExit take the player out of that set again. Update also shows the visual only while
 * the local player is close.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimEndgame
{
    public sealed class ArcanePortal : MonoBehaviour, Hoverable
    {
        private const float ShowDistance = 12f;
        private const float ReleaseDistance = 4f;
        /// <summary>
        /// Players who arrived here through the partner portal; OnTriggerEnter ignores them until
        /// Update or OnTriggerExit drops them.
        /// </summary>
        private readonly HashSet<Player> arrived = new HashSet<Player>();
        public RoomRun Run;
        public int RoomIndex = -1;
        public Transform Destination;
        private GameObject effect;
        private AudioSource loop;

        public string GetHoverName()
        {
            return "Arcane gate";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize(GetHoverName() + "\nStep through");
        }

        private void Update()
        {
            // The effect is only set by Attach, so a portal added any other way skips all
            // per-frame work, including releasing arrived players.
            if (effect == null) return;
            var player = Player.m_localPlayer;
            var show = player != null && Vector3.Distance(player.transform.position, transform.position) <= ShowDistance;
            if (effect.activeSelf != show)
            {
                effect.SetActive(show);
                if (show)
                {
                    // The looping sound is looked up once, including inactive children, the first
                    // time the effect is shown.
                    if (loop is null) loop = effect.GetComponentInChildren<AudioSource>(true);
                    if (loop != null && !loop.isPlaying) loop.Play();
                }
            }

            // A visitor is released once they have been destroyed, or are no longer teleporting
            // and stand more than 4 units from this marker.
            if (arrived.Count > 0)
                arrived.RemoveWhere(visitor => visitor == null || (!visitor.IsTeleporting() && Vector3.Distance(visitor.transform.position, transform.position) > ReleaseDistance));
        }

        private void OnTriggerEnter(Collider other)
        {
            if (Destination == null) return;
            var player = other.GetComponentInParent<Player>();
            // Only the local player is moved, so each client handles its own character.
            if (player == null || player != Player.m_localPlayer) return;
            if (player.IsTeleporting() || arrived.Contains(player)) return;
            var target = Destination.GetComponent<ArcanePortal>();
            // A _To marker gets no portal, so target is null there and nothing is recorded; it
            // also has no trigger to re-enter.
            if (target != null) target.arrived.Add(player);
            player.TeleportTo(Destination.position, Destination.rotation, false);
        }

        private void OnTriggerExit(Collider other)
        {
            var player = other.GetComponentInParent<Player>();
            if (player != null) arrived.Remove(player);
        }

        /// <summary>
        /// A room without an "ArcanePortals" child gets no portals; duplicate marker names or a
        /// missing partner throw.
        /// </summary>
        internal static void Configure(GameObject room, RoomRun run, int roomIndex)
        {
            var root = room.transform.Find("ArcanePortals");
            if (root == null) return;
            var names = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
            foreach (Transform marker in root)
            {
                if (names.ContainsKey(marker.name))
                    throw new System.InvalidOperationException("Duplicate arcane portal marker: " + marker.name);
                names.Add(marker.name, marker);
            }

            // Markers whose names end in no known suffix are skipped. For example, "Lava_A" looks
            // up "Lava_B" and throws if it is absent.
            foreach (var pair in names.ToArray())
            {
                var partner = Partner(pair.Key);
                if (partner == null) continue;
                if (!names.TryGetValue(partner, out var destination))
                    throw new System.InvalidOperationException("Arcane portal " + pair.Key + " has no " + partner + " marker.");
                Attach(pair.Value, destination, run, roomIndex);
            }
        }

        /// <summary>
        /// Examples: "Hall_From" gives "Hall_To", "Pit_A" gives "Pit_B" and "Pit_B" gives "Pit_A".
        /// "Hall_To" gives null, so a _To marker is only ever a destination.
        /// </summary>
        private static string Partner(string name)
        {
            if (name.EndsWith("_From", System.StringComparison.Ordinal))
                return name.Substring(0, name.Length - "_From".Length) + "_To";
            if (name.EndsWith("_A", System.StringComparison.Ordinal))
                return name.Substring(0, name.Length - "_A".Length) + "_B";
            if (name.EndsWith("_B", System.StringComparison.Ordinal))
                return name.Substring(0, name.Length - "_B".Length) + "_A";
            return null;
        }

        private static void Attach(Transform marker, Transform destination, RoomRun run, int roomIndex)
        {
            var portal = marker.gameObject.AddComponent<ArcanePortal>();
            portal.Run = run;
            portal.Destination = destination;
            portal.RoomIndex = roomIndex;
            marker.gameObject.layer = LayerMask.NameToLayer("character_trigger");
            var trigger = marker.gameObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            // The box is 3 by 3 in the marker's local X and Y and 1 deep along its Z.
            trigger.size = new Vector3(3f, 3f, 1f);
            portal.effect = RoomPortalAssets.CreateVisual(marker);
            // The visual starts hidden until Update finds the local player within ShowDistance.
            portal.effect.SetActive(false);
        }
    }
}
