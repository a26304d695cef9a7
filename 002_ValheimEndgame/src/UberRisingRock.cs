/*
 * Raises a rock toward a stored end point on every client from shared ZDO values, and only the
 * owner removes it once it expires.
 */
using UnityEngine;

namespace ValheimEndgame;

/// Drives the embedded lifetime and position from the rock's authoritative ZDO.
internal sealed class UberRisingRock : MonoBehaviour
{
    private void Update()
    {
        var view = GetComponent<ZNetView>();
        if (!view.IsValid()) return;
        var zdo = view.GetZDO();
        var started = zdo.GetLong("VE_RockStarted", 0);
        if (started == 0) return;
        var elapsed = (float)((UberAbility.Now - started) / 10_000_000.0);
        var end = zdo.GetVec3("VE_RockEnd", transform.position);
        var rise = zdo.GetFloat("VE_RockRise", 3f);
        // For example, with a rise of 3 and 0.75 s elapsed, the clamp gives 0.5, so the rock sits
        // 1.5 below its end; from 1.5 s on it rests at the end point.
        transform.position = end - Vector3.up * rise * (1f - Mathf.Clamp01(elapsed / 1.5f));
        if (view.IsOwner() && UberAbility.Now >= zdo.GetLong("VE_AbilityExpires", 0))
            ZNetScene.instance.Destroy(gameObject);
    }
}
