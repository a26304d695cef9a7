/*
 * Shoves the local player away from a boss through values shared on the boss's network object. The
 * owner writes origin, radius, force and a server-time tick, and each non-dedicated peer applies
 * the push to its own player when it sees a new tick. Repeated ticks are ignored.
 */
using System;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class BossShove : MonoBehaviour
{
    private const string TimeKey = "VE_ShoveTime";
    private const string RadiusKey = "VE_ShoveRadius";
    private const string ForceKey = "VE_ShoveForce";
    private const string OriginKey = "VE_ShoveOrigin";
    private ZNetView view;
    private Character character;
    /// <summary>
    /// Last shove tick this peer has handled; 0 means nothing has been read yet.
    /// </summary>
    private long seen;

    private void Awake() { view = GetComponent<ZNetView>(); character = GetComponent<Character>(); }

    internal void Trigger(Vector3 origin, float radius, float force)
    {
        if (!view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO(); zdo.Set(OriginKey, origin); zdo.Set(RadiusKey, radius); zdo.Set(ForceKey, force); zdo.Set(TimeKey, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (view == null || !view.IsValid() || ZNet.instance.IsDedicated()) return;
        long value = view.GetZDO().GetLong(TimeKey, 0L); if (value == seen) return;
        // On the first read, a tick more than 2 seconds behind server time is treated as an old
        // shove and is only recorded, not applied.
        bool firstRead = seen == 0L && ZNet.instance.GetTime().Ticks - value > TimeSpan.TicksPerSecond * 2L;
        seen = value; if (value == 0L || firstRead) return;   // load recovery
        var player = Player.m_localPlayer; if (player == null || player.IsDead() || !UberBossRegistry.Eligible(character, player)) return;
        var zdo = view.GetZDO(); Vector3 origin = zdo.GetVec3(OriginKey, transform.position);
        Vector3 direction = player.transform.position - origin; direction.y = 0f;
        // Distance is measured on the horizontal plane only, against a radius that defaults to 12.
        if (direction.magnitude > zdo.GetFloat(RadiusKey, 12f)) return;
        // If the player stands almost on the origin, they are pushed along their own facing so the
        // direction is never zero.
        if (direction.sqrMagnitude < .01f) direction = player.transform.forward;
        player.ApplyPushback(direction.normalized, zdo.GetFloat(ForceKey, 200f));
    }
}
