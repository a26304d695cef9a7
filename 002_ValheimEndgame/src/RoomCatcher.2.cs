/*
 * Moves characters back into a room when they leave through a box marked with EndgameRoomCatcher.
 * Configure makes each marker's BoxCollider a trigger and attaches a catcher that knows its room.
 * When a living character exits, the catcher checks how far it stands outside the box. If that
 * distance is greater than 0 and at most 10 units, and this client owns the character's network
 * view, the character is placed on the floor near one of the room's creature spawns.
 */
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimEndgame
{
    internal sealed class RoomCatcher : MonoBehaviour
    {
        private const float MaxEscapeDistance = 10f;

        private GameObject room;
        private BoxCollider box;

        private void OnTriggerExit(Collider other)
        {
            var character = other.GetComponentInParent<Character>();
            if (character == null || character.IsDead()) return;
            var nearestPoint = box.ClosestPoint(character.transform.position);
            var distance = Vector3.Distance(nearestPoint, character.transform.position);
            // A distance of 0 means the character's position is still inside the box. A character
            // more than 10 units out, such as one that has just teleported, is left where it is.
            if (distance <= 0f || distance > MaxEscapeDistance) return;
            // Only the owner writes the new position, so a single client moves each character.
            if (!character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
            if (!FindReturnPoint(out var point)) return;
            character.transform.position = point;
            character.m_body.position = point;
            character.m_body.linearVelocity = Vector3.zero;
            // Resetting the maximum air altitude to the new height keeps the height before the
            // move from counting toward a fall.
            character.m_maxAirAltitude = point.y;
        }

        private bool FindReturnPoint(out Vector3 point)
        {
            // Spawns are tried in random order, and the first one where RoomFloor finds a clear
            // floor is used.
            foreach (var spawn in room.GetComponent<EndgameRoom>().CreatureSpawns.OrderBy(_ => Random.value))
                if (RoomFloor.Find(room, spawn.position, out point)) return true;
            Debug.LogWarning("[Valheim Endgame] Room catcher found no floor at any creature spawn in " + room.name + ".");
            point = default(Vector3);
            return false;
        }

        internal static void Configure(GameObject room)
        {
            foreach (var marker in room.GetComponentsInChildren<EndgameRoomCatcher>(true))
            {
                var shape = marker.GetComponent<BoxCollider>();
                marker.gameObject.layer = LayerMask.NameToLayer("character_trigger");
                shape.isTrigger = true;
                var catcher = marker.gameObject.AddComponent<RoomCatcher>();
                catcher.room = room;
                catcher.box = shape;
            }
        }
    }
}
