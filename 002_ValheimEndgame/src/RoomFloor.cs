/*
 * Finds a point on a room's own floor near a marker. Find tries the marker first, then rings of 12
 * points 30 degrees apart at 2, 4, 6 and 8 units out, and returns the first candidate FindExact
 * accepts.
 */
namespace ValheimEndgame;
using UnityEngine;

internal static class RoomFloor
{
  internal static int Mask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

  internal static bool Find(GameObject room, Vector3 marker, out Vector3 point)
  {
    for (int ring = 0; ring <= 4; ring++)
    {
      int samples = ring == 0 ? 1 : 12;
      for (int index = 0; index < samples; index++)
      {
        float angle = index * Mathf.PI / 6f;
        Vector3 candidate = marker + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * 2f;
        if (FindExact(room, candidate, out point))
          return true;
      }
    }
    point = default;
    return false;
  }

  internal static bool FindExact(GameObject room, Vector3 candidate, out Vector3 point)
  {
    point = default;
    // Casts down 6 units from 3 above the candidate. It rejects surfaces whose normal y is below
    // 0.7, hits outside the room's hierarchy, and spots where a radius-1 capsule from 1.1 to 3
    // above the hit overlaps geometry. The result sits 0.2 above the hit.
    if (!Physics.Raycast(candidate + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, Mask, QueryTriggerInteraction.Ignore))
      return false;
    if (hit.normal.y < 0.7f || !hit.collider.transform.IsChildOf(room.transform))
      return false;
    if (Physics.CheckCapsule(hit.point + Vector3.up * 1.1f, hit.point + Vector3.up * 3f, 1f, Mask, QueryTriggerInteraction.Ignore))
      return false;
    point = hit.point + Vector3.up * .2f;
    return true;
  }
}
