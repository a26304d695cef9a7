using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

// Returns a character who leaves the room's boundary to a floor point inside the room.
internal sealed class RoomCatcher : MonoBehaviour
{
    /// <summary>
    /// A character whose collider ends up farther than this outside the boundary
    /// is not pulled back.
    /// </summary>
    private const float MaxEscapeDistance = 10f;

    private GameObject room;
    private BoxCollider box;

    /// <summary>
    /// Ignores dead characters and characters whose position is still inside the boundary. It also
    /// ignores characters more than 10 m out, and characters this client does not own, so only one
    /// client moves each character.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character == null || character.IsDead() || box.bounds.Contains(character.transform.position)) return;
        if (Gap(box.bounds, other.bounds) > MaxEscapeDistance) return;
        if (!character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
        Return(character, room);
    }

    internal static bool Return(Character character, GameObject room)
    {
        // The rigidbody is moved too and its velocity zeroed, so physics does not carry the
        // character back out.
        if (!FindReturnPoint(room, out Vector3 point)) return false;
        character.transform.position = point;
        character.m_body.position = point;
        character.m_body.linearVelocity = Vector3.zero;
        // The return is not a fall.
        character.m_maxAirAltitude = point.y;
        return true;
    }

    /// <summary>
    /// The character's collider bounds, or an empty box at its position when it
    /// has no enabled collider.
    /// </summary>
    internal static Bounds BodyBounds(Character character)
    {
        CapsuleCollider collider = character.GetCollider();
        if (collider == null || !collider.enabled)
            return new Bounds(character.transform.position, Vector3.zero);
        return collider.bounds;
    }

    private static float Gap(Bounds first, Bounds second)
    {
        // The separation on each axis, or 0 where the boxes overlap. Example: gaps of 3 and 4 give
        // 5.
        Vector3 gap = Vector3.Max(Vector3.zero,
            Vector3.Max(first.min - second.max, second.min - first.max));
        return gap.magnitude;
    }

    private static bool FindReturnPoint(GameObject room, out Vector3 point)
    {
        Transform[] spawns = room.GetComponent<EndgameRoom>().CreatureSpawns;
        // Spawns are tried in random order, and the first one with floor beneath it wins.
        foreach (Transform spawn in spawns.OrderBy(_ => Random.value))
            if (RoomFloor.Find(room, spawn.position, out point)) return true;

        Debug.LogWarning($"[Valheim Endgame] Room catcher found no floor at any creature spawn in {room.name}.");
        point = default;
        return false;
    }

    internal static void Configure(GameObject room)
    {
        BoxCollider boundary = room.GetComponent<EndgameRoom>().Boundary;
        boundary.gameObject.layer = LayerMask.NameToLayer("character_trigger");
        RoomCatcher catcher = boundary.gameObject.AddComponent<RoomCatcher>();
        catcher.room = room;
        catcher.box = boundary;
    }
}
