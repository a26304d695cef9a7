/*
 * A ground hazard that, on the owning client, hits the area around itself on a repeating timer
 * while its owner lives, and removes itself once its ZDO expiry passes.
 */
using UnityEngine;

namespace ValheimEndgame;

/// Persistent ground fire which burns its surroundings once per ticking interval until it expires.
internal sealed class UberGroundFire : MonoBehaviour, IProjectile
{
    private void Update()
    {
        var view = GetComponent<ZNetView>();
        if (!view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        var expires = zdo.GetLong("VE_AbilityExpires", 0);
        // A missing expiry counts as expired, so the fire survives only after Setup has stamped
        // its 12-second expiry.
        if (expires == 0 || UberAbility.Now >= expires) { ZNetScene.instance.Destroy(gameObject); return; }
        var instigator = UberAbility.Owner(gameObject);
        if (instigator == null || instigator.IsDead() || UberAbility.Now < zdo.GetLong("VE_NextBurn", 0)) return;
        // Storing the next burn time in the ZDO lets a new owner keep the 1.4-second rhythm. That
        // gives about 9 burns over 12 seconds, the first one immediately.
        zdo.Set("VE_NextBurn", UberAbility.After(1.4f));
        UberAbility.Hit(instigator, transform.position, 2.5f, 0, 0, 100f);
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        var view = GetComponent<ZNetView>();
        if (!view.IsValid() || !view.IsOwner() || owner == null) return;
        UberBossOwnedObject.Configure(gameObject, owner);
        view.GetZDO().Set("VE_AbilityExpires", UberAbility.After(12f));
    }

    public string GetTooltipString(int itemQuality) => "";
}
