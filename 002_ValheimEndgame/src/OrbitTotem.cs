/*
 * Drives four orbiting projectile visuals around a hazard totem and turns contact with the local
 * player into owner-validated damage. Each client rebuilds every orb's pose from a start time
 * stored in the shared ZDO, so orb positions are never synced per frame; only the owner writes
 * that start time, once. Each frame the local client sweeps its player's path and the orbs' arcs
 * since its last check, hides a touching orb with an impact effect, marks it pending locally and
 * sends an RPC. The owner re-checks the victim, writes a per-slot return time to the ZDO that
 * keeps the orb hidden on every client, and routes damage to the victim's owner. RegisterVisuals
 * must run before any totem creates an orb, because CreateOrb looks up the template for Kind.
 */
using System.Linq;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>
/// Orbiting copies of fireball, ice shard, and mistile. Every client computes
/// the same orbit from the shared start time, rotation, height, and speed.
/// A hit player asks the owner of the totem to validate the victim and deal
/// ordinary damage. The totem's owner (and not the requesting player) owns
/// the 10-second cooldown.
/// </summary>
internal sealed class OrbitTotem : MonoBehaviour
{
    /// <summary>
    /// Orbs are spaced 360 / Count = 90 degrees apart; Count also sizes ReturnKeys, orbs and
    /// pendingUntil, and bounds the slot that RPC_OrbHit accepts.
    /// </summary>
    internal const int Count = 4;
    /// <summary>
    /// Orbit radius around the totem; the owner accepts victims up to 2 * Radius - HitRadius = 9.5
    /// horizontally from the totem.
    /// </summary>
    internal const float Radius = 5.0f;
    /// <summary>
    /// Once the owner accepts a hit, the slot stays unavailable on every client for this long.
    /// </summary>
    internal const float ReturnSeconds = 10.0f;

    private const float Height = 1.0f;
    /// <summary>
    /// One full revolution takes 360 / 60 = 6 seconds.
    /// </summary>
    private const float DegreesPerSecond = 60.0f;
    /// <summary>
    /// Added to the player's capsule radius to get the contact distance; a 0.5 capsule radius gives
    /// 1.0.
    /// </summary>
    private const float HitRadius = 0.5f;
    private const float MistilePushForce = 20.0f;
    private const float MistileStaggerMultiplier = 10.0f;
    private const string HitRpc = "VE_OrbHit";
    private const double PendingSeconds = 1.5;     // one round trip plus local prediction slack
    // Longer gaps (a pause, window drag, GC) are not swept; the next check starts from the current position
    private const double MaxSweepSeconds = 1.0;
    /// <summary>
    /// Rejects implausible jumps between checks: over 0.1 s, moving more than 3.0 counts as
    /// discontinuous.
    /// </summary>
    private const float MaxPlayerSpeed = 30.0f;
    private const float OwnerTolerance = 4.0f;

    /// <summary>
    /// Holds the owner's network time in ticks when the orbit began; 0 means not started yet.
    /// </summary>
    private static readonly int StartKey = "VE_OrbStart".GetStableHashCode();
    /// <summary>
    /// One key per slot, holding the tick time until which that slot is away; a missing value reads
    /// as 0, which is available.
    /// </summary>
    private static readonly int[] ReturnKeys = [.. Enumerable.Range(0, Count)
        .Select(slot => $"VE_OrbReturn_{slot}".GetStableHashCode())];

    /// <summary>
    /// Shared by all totems and keyed by kind; RegisterVisuals fills it.
    /// </summary>
    private static readonly Dictionary<string, (GameObject Visual, EffectList Impact)> templates = [];
    /// <summary>
    /// Reused raycast buffer; Blocked examines at most 16 hits per ray.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[16];

    private static int blockers;

    /// <summary>
    /// These three names are the template keys and the cases that the damage switch distinguishes.
    /// </summary>
    internal static bool IsOrbitKind(string kind) => kind is "fireball" or "iceshard" or "mistile";

    internal static void RegisterVisuals()
    {
        blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        CreateTemplate("fireball", "staff_fireball_projectile", "fx_fireball_staff_explosion");
        CreateTemplate("iceshard", "staff_iceshard_projectile", "fx_iceshard_hit");
        // Visual only: colliders, bodies and behaviours other than lights and
        // sound are stripped from the copy
        CreateTemplate("mistile", "Mistile", "fx_DvergerMage_Mistile_attack");
    }

    /// <summary>
    /// Returns early for a kind it has already built, so repeated registration does not clone
    /// prefabs again.
    /// </summary>
    private static void CreateTemplate(string kind, string visualSource, string impactSource)
    {
        if (templates.ContainsKey(kind))
            return;

        GameObject visual = LocalCopy($"VE_OrbVisual_{kind}", visualSource);
        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is not (LightFlicker or LightLod or ZSFX))
                Object.DestroyImmediate(behaviour);
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true))
            Object.DestroyImmediate(body);

        GameObject impact = LocalCopy($"VE_OrbImpact_{kind}", impactSource);
        // Removing network views keeps every spawned impact a local object.
        foreach (var view in impact.GetComponentsInChildren<ZNetView>(true))
            Object.DestroyImmediate(view);

        // Impacts must be visual only: Projectile/Aoe components would deal damage
        if (impact.GetComponentInChildren<Aoe>(true) != null || impact.GetComponentInChildren<Projectile>(true) != null)
            throw new System.InvalidOperationException($"Orb impact source deals damage: {impactSource}");

        // A single-entry effect list, so Hide can spawn the impact at the orb's pose.
        templates[kind] = (visual, new EffectList { m_effectPrefabs = [new EffectList.EffectData { m_prefab = impact }] });
    }

    /// <summary>
    /// Throws when the source prefab is missing, so registration fails at once instead of storing
    /// an unusable template.
    /// </summary>
    private static GameObject LocalCopy(string name, string source)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(source)
            ?? throw new System.InvalidOperationException($"Orb source prefab unavailable: {source}");
        return PrefabManager.Instance.CreateClonedPrefab(name, prefab);
    }

    /// <summary>
    /// Must be a templates key before the first active Update; the default empty string would make
    /// CreateOrb throw.
    /// </summary>
    public string Kind = "";

    private ZNetView view = null!;
    private RoomHazard hazard = null!;
    private readonly Transform[] orbs = new Transform[Count];
    /// <summary>
    /// Local-only suppression after sending a hit, so the orb stays hidden until the owner's return
    /// time replicates.
    /// </summary>
    private readonly double[] pendingUntil = new double[Count];
    /// <summary>
    /// sweeping, lastTime and lastPlayerPosition carry the previous check's endpoint for the next
    /// sweep.
    /// </summary>
    private bool sweeping;
    private double lastTime;
    private Vector3 lastPlayerPosition;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        hazard = GetComponent<RoomHazard>();
        // Only a networked instance registers the hit RPC.
        if (view.GetZDO() == null)
            return;

        view.Register<int, ZDOID>(HitRpc, RPC_OrbHit);
    }

    private void Update()
    {
        RoomRun? run = hazard.Owner;
        // Inactive or dead hazards hide orbs without impacts and drop sweep state, so reactivation
        // starts with a fresh check.
        if (run == null || !view.IsValid() || !hazard.HazardActive || hazard.Health <= 0.0f)
        {
            HideAll(impact: false);
            sweeping = false;
            return;
        }

        ZDO record = view.GetZDO();
        // Only the owner sets the start; other clients keep orbs hidden until the value
        // replicates.
        if (view.IsOwner() && record.GetLong(StartKey, 0L) == 0L)
            record.Set(StartKey, ZNet.instance.GetTime().Ticks);

        long binaryStart = record.GetLong(StartKey, 0L);
        if (binaryStart == 0L)
        {
            HideAll(impact: false);
            sweeping = false;
            return;
        }

        double start = Seconds(binaryStart);
        double now = ZNet.instance.GetTimeSeconds();
        for (int slot = 0; slot < Count; slot++)
        {
            // Hide spawns the impact only if the orb was still active, so it plays once when the
            // orb leaves.
            if (!Available(record, slot, now))
            {
                Hide(slot, impact: true);
                continue;
            }

            // Orbs are created the first time a slot becomes visible.
            Transform orb = orbs[slot] ??= CreateOrb(slot);
            (Vector3 position, Quaternion rotation) = Pose(start, now, slot);
            orb.SetPositionAndRotation(position, rotation);
            if (!orb.gameObject.activeSelf)
                orb.gameObject.SetActive(true);
        }

        CheckLocalPlayer(run, record, start, now);
    }

    private void OnDisable()
    {
        // A disabled emitter has run no updates, so resuming its old path
        // would sweep from a stale position.
        sweeping = false;
    }

    /// <summary>False once the orb hit a player and is travelling back.</summary>
    private bool Available(ZDO record, int slot, double time)
        => time >= Seconds(record.GetLong(ReturnKeys[slot], 0L)) && time >= pendingUntil[slot];

    private Transform CreateOrb(int slot)
    {
        GameObject orb = Object.Instantiate(templates[Kind].Visual, transform, false);
        orb.name = $"Orb {slot}";
        orb.SetActive(false);
        return orb.transform;
    }

    private void Hide(int slot, bool impact)
    {
        Transform orb = orbs[slot];
        if (orb == null || !orb.gameObject.activeSelf)
            return;

        if (impact)
            templates[Kind].Impact.Create(orb.position, orb.rotation);
        orb.gameObject.SetActive(false);
    }

    private void HideAll(bool impact)
    {
        for (int slot = 0; slot < Count; slot++)
            Hide(slot, impact);
    }

    private void CheckLocalPlayer(RoomRun run, ZDO record, double start, double now)
    {
        Player? player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !run.IsParticipant(player.GetPlayerID()) ||
            !run.ContainsActiveRoom(player.transform.position))
        {
            sweeping = false;
            return;
        }

        Vector3 playerPosition = player.transform.position;
        // After a long gap, a teleport or an impossible jump in position, the
        // check uses only the current position for one frame instead of
        // sweeping the path since the last check.
        bool continuous = sweeping && now > lastTime && now - lastTime <= MaxSweepSeconds &&
            !player.IsTeleporting() &&
            Vector3.Distance(lastPlayerPosition, playerPosition) <= MaxPlayerSpeed * (float)(now - lastTime);
        // A discontinuous check samples only the current instant and position.
        double sweepStart = continuous ? lastTime : now;
        Vector3 sweepFrom = continuous ? lastPlayerPosition : playerPosition;
        sweeping = true;
        lastTime = now;
        lastPlayerPosition = playerPosition;

        CapsuleCollider collider = player.GetCollider();
        float playerRadius = collider.radius;
        float hitDistance = HitRadius + playerRadius;
        // Arc length an orb travels in the interval: about 5.24 per second, so 0.52 over 0.1 s.
        float angularStep = (float)(Mathf.Deg2Rad * DegreesPerSecond * Radius * (now - sweepStart));
        float translationStep = Vector3.Distance(sweepFrom, playerPosition);
        // Each sample advances at most half the contact distance; with contact distance 1.0 and a
        // 0.52 arc, ceil(0.52 / 0.5) = 2 steps, capped at 128.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(angularStep, translationStep) / (hitDistance * 0.5f)), 1, 128);

        Vector3 center = transform.position + Vector3.up * Height;
        // Sampling starts at step 1, so the previous check's endpoint is not tested twice and the
        // last sample is exactly now.
        for (int step = 1; step <= steps; step++)
        {
            float fraction = (float)step / steps;
            double sampleTime = sweepStart + (now - sweepStart) * fraction;
            Vector3 playerCenter = Vector3.Lerp(sweepFrom, playerPosition, fraction);
            Vector3 playerLow = playerCenter + Vector3.up * playerRadius;
            // Segment between the capsule's end-sphere centres; Max keeps it from inverting when
            // height is under twice the radius.
            Vector3 playerHigh = playerCenter + Vector3.up * Mathf.Max(playerRadius, collider.height - playerRadius);

            for (int slot = 0; slot < Count; slot++)
            {
                // After a hit in this loop, pendingUntil makes the slot unavailable at now, so
                // each slot sends at most one RPC per check.
                if (!Available(record, slot, sampleTime) || !Available(record, slot, now))
                    continue;

                Vector3 orb = Pose(start, sampleTime, slot).Item1;
                if (DistanceToSegment(orb, playerLow, playerHigh) > hitDistance || Blocked(center, orb))
                    continue;

                pendingUntil[slot] = now + PendingSeconds;
                Hide(slot, impact: true);
                view.InvokeRPC(HitRpc, slot, player.GetZDOID());   // the owner re-checks it
            }
        }
    }

    /// <summary>
    /// Runs only on the owner, which repeats the checks instead of relying on the sender's report.
    /// </summary>
    private void RPC_OrbHit(long sender, int slot, ZDOID target)
    {
        if (!view.IsValid() || !view.IsOwner())
            return;

        RoomRun? run = hazard.Owner;
        if (run == null || !hazard.HazardActive || hazard.Health <= 0.0f)
            return;

        ZDO record = view.GetZDO();
        double now = ZNet.instance.GetTimeSeconds();
        // Rejects out-of-range slots, an orbit not yet started, and a slot already returning, so a
        // second report of the same slot is ignored once the first is accepted.
        if (slot < 0 || slot >= Count || record.GetLong(StartKey, 0L) == 0L || now < Seconds(record.GetLong(ReturnKeys[slot], 0L)))
            return;

        ZDO? victim = ZDOMan.instance.GetZDO(target);
        if (victim == null)
            return;

        Vector3 point = victim.GetPosition();
        Vector3 offset = point - transform.position;   // distance from the totem, not the in-flight orb
        offset.y = 0.0f;
        if (!run.IsParticipant(victim.GetLong(ZDOVars.s_playerID, 0L)) || !run.ContainsActiveRoom(point) || offset.magnitude > Radius * 2.0f - HitRadius)
            return;

        // Writing the return time before dealing damage hides the orb on every client once the ZDO
        // replicates.
        record.Set(ReturnKeys[slot], ZNet.instance.GetTime().AddSeconds(ReturnSeconds).Ticks);
        // Direction points horizontally away from the totem; a victim within 0.1 of its centre
        // falls back to forward.
        HitData hit = new()
        {
            m_point = point + Vector3.up,
            m_dir = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.forward,
            m_hitType = HitData.HitType.EnemyHit,
            m_dodgeable = true,
            m_blockable = true,
            m_ranged = true
        };
        // Higher tiers hit harder
        float tierScale = HazardDamage.TierMultiplier(run);
        // Any kind other than fireball or iceshard takes the mistile branch.
        switch (Kind)
        {
            case "fireball": hit.m_damage.m_fire = run.Effects.FireballOrbDamage * tierScale; break;
            case "iceshard": hit.m_damage.m_frost = run.Effects.IceShardOrbDamage * tierScale; break;
            default:
                hit.m_damage.m_blunt = run.Effects.MistileOrbDamage * tierScale;
                hit.m_pushForce = MistilePushForce;
                hit.m_staggerMultiplier = MistileStaggerMultiplier;
                break;
        }
        // Damage is delivered by the peer that owns the victim.
        ZRoutedRpc.instance.InvokeRoutedRPC(victim.GetOwner(), target, "RPC_Damage", hit);
    }

    private (Vector3 Position, Quaternion Rotation) Pose(double start, double time, int slot)
    {
        // Angle = totem yaw + 60 per second elapsed + slot * 90; yaw 0, 1.5 s, slot 1 gives 180
        // degrees, placing the orb at -z from the totem.
        float angle = (float)((transform.eulerAngles.y + DegreesPerSecond * (time - start) + slot * (360.0f / Count)) % 360.0 * System.Math.PI / 180.0);
        Vector3 radial = new(Mathf.Sin(angle), 0.0f, Mathf.Cos(angle));
        // Derivative of (sin, cos), so each orb faces its direction of travel.
        Vector3 tangent = new(radial.z, 0.0f, -radial.x);
        return (transform.position + Vector3.up * Height + radial * Radius, Quaternion.LookRotation(tangent));
    }

    /// <summary>
    /// Casts from the orbit centre to the orb; scenery in between stops the hit.
    /// </summary>
    private bool Blocked(Vector3 center, Vector3 orb)
    {
        Vector3 direction = orb - center;
        int count = Physics.RaycastNonAlloc(center, direction.normalized, hits, direction.magnitude, blockers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // Otherwise the totem's own prop would block it from reaching
            // any orb slot.
            if (!hits[i].collider.transform.IsChildOf(transform))
                return true;
        }
        return false;
    }

    /// <summary>
    /// DateTime ticks are 100 ns, so 10,000,000 make one second.
    /// </summary>
    private static double Seconds(long ticks) => ticks / 10000000.0;

    private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float length = ab.sqrMagnitude;
        // Projects onto the segment and clamps to its ends; a near-zero-length segment uses its
        // start point.
        float t = length < 0.0001f ? 0.0f : Mathf.Clamp01(Vector3.Dot(point - a, ab) / length);
        return Vector3.Distance(point, a + ab * t);
    }
}
