/*
 * A cloud that, on the owning client, drifts toward a point 10 units above its owner's chosen
 * target and strikes the floor below itself every 2 seconds until it expires.
 */
using UnityEngine;

namespace ValheimEndgame;

/// Keeps an overhead lightning cloud above its owner's primary player target.
internal sealed class UberStormCloud : MonoBehaviour
{
    private const float Height = 10f;
    private static float FollowSpeed => 4f;
    private static float interval => 2f;
    private static float damage => 500f;
    private static float radius => 5f;
    private Player? target;
    private Vector3 destination;
    private float nextTargetUpdate;

    private void Update()
    {
        var view = GetComponent<ZNetView>();
        if (!view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        // With no stored expiry, the default of long.MaxValue means the cloud never times out.
        if (UberAbility.Now >= zdo.GetLong("VE_AbilityExpires", long.MaxValue))
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        var instigator = UberAbility.Owner(gameObject);
        if (instigator == null || instigator.IsDead()) return;
        // Retargeting runs every half second from a plain field, so it restarts with each new
        // owner; a target with no floor found is dropped.
        if (Time.time >= nextTargetUpdate)
        {
            nextTargetUpdate = Time.time + .5f;
            target = UberAbility.Target(instigator, transform.position);
            if (target != null && UberAbility.Floor(instigator, target.transform.position, out var floor))
                destination = floor + Vector3.up * Height;
            else target = null;
        }
        if (target != null && UberBossRegistry.Eligible(instigator, target))
            transform.position = Vector3.MoveTowards(transform.position, destination, FollowSpeed * Time.deltaTime);
        if (UberAbility.Now < zdo.GetLong("VE_NextStrike", 0)) return;
        zdo.Set("VE_NextStrike", UberAbility.After(interval));
        // The strike clock advances before the floor check, so a missed floor skips a whole
        // 2-second cycle.
        if (!UberAbility.Floor(instigator, transform.position - Vector3.up * Height, out var strike)) return;
        UberAbility.Visual("VE_fx_LightningStrike", strike);
        UberAbility.Hit(instigator, strike, radius, damage, 0, 0);
    }
}
