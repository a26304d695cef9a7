/*
 * Finds a clear, fairly flat spot on the room's own floor near a marker by casting rays downward
 * in widening rings.
 */
using UnityEngine;

namespace ValheimEndgame
{
    internal static class RoomFloor
    {
        internal static int Mask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        internal static bool Find(GameObject room, Vector3 marker, out Vector3 point)
        {
            // Radius 0 casts one ray at the marker. Radii 1 to 4 each cast 12 rays 30 degrees
            // apart, 2 units per ring, so the farthest ring is 8 units out and 49 rays are cast in
            // all.
            for (var radius = 0; radius <= 4; radius++)
            {
                var steps = radius == 0 ? 1 : 12;
                for (var step = 0; step < steps; step++)
                {
                    var angle = step * Mathf.PI / 6f;
                    // Rays start 3 units above and reach 6 units down, covering 3 above to 3 below
                    // the marker.
                    var origin = marker + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius * 2f + Vector3.up * 3f;
                    if (!Physics.Raycast(origin, Vector3.down, out var hit, 6f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    // The surface must face upward (normal y of at least 0.7, about 45 degrees or
                    // less of slope) and belong to this room.
                    if (hit.normal.y < 0.7f || !hit.collider.transform.IsChildOf(room.transform)) continue;
                    // The capsule has radius 1 and runs from 1.1 to 3 above the hit, so the space
                    // from 0.1 to 4 units above must be clear.
                    if (Physics.CheckCapsule(hit.point + Vector3.up * 1.1f, hit.point + Vector3.up * 3f, 1f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    point = hit.point + Vector3.up * .2f;
                    return true;
                }
            }
            point = default(Vector3);
            return false;
        }
    }
}
