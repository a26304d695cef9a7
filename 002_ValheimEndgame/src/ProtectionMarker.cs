/*
 * Shows a spinning trophy above a creature for a limited time. Show adds or reuses the single
 * component on the creature and resets its expiry; Update builds the marker on first need, hides
 * it once expired or when the creature dies, and otherwise moves it above the collider each frame.
 * The marker is not parented to the creature, so it is repositioned every frame and destroyed with
 * the component.
 */
using UnityEngine;

namespace ValheimEndgame;

/// <summary>
/// Marks warded enemies with a small spinning trophy that floats above the
/// top of the creature's collider.
/// </summary>
internal sealed class ProtectionMarker : MonoBehaviour
{
    private const float Size = 0.6f;
    private const float Height = 0.5f;
    private const float DegreesPerSecond = 60.0f;

    private Character character = null!;
    private GameObject? marker;
    private float visibleUntil;
    private float spin;

    internal static void Show(Character character, float duration)
    {
        var marker = character.GetComponent<ProtectionMarker>() ?? character.gameObject.AddComponent<ProtectionMarker>();
        // Replaces any earlier expiry, so a shorter later duration ends the marker sooner.
        marker.visibleUntil = Time.time + duration;
    }

    private void Awake() => character = GetComponent<Character>();

    private void OnDestroy()
    {
        if (marker != null)
            Destroy(marker);
    }

    private void Update()
    {
        // Hidden rather than destroyed, so a later Show reuses it.
        if (Time.time >= visibleUntil || character.IsDead())
        {
            if (marker != null && marker.activeSelf)
                marker.SetActive(false);
            return;
        }

        if (marker == null)
        {
            // Created without a parent, which is why OnDestroy destroys it explicitly.
            marker = new GameObject("Protection totem marker");
            TotemVisuals.AddTrophy(marker.transform, "protection", Size);
        }
        if (!marker.activeSelf)
            marker.SetActive(true);

        // Spins at 60 degrees per second from frame time.
        spin += Time.deltaTime * DegreesPerSecond;
        marker.transform.SetPositionAndRotation(AboveCreature() + Vector3.up * Height, Quaternion.Euler(0.0f, spin, 0.0f));
    }

    private Vector3 AboveCreature()
    {
        // Top of the creature's capsule collider; without one, a fixed
        // height above its position.
        CapsuleCollider? collider = character.m_collider;
        if (collider == null)
            return transform.position + Vector3.up * 2.0f;
        Bounds bounds = collider.bounds;
        // Horizontal centre of the collider bounds at their top.
        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }
}
