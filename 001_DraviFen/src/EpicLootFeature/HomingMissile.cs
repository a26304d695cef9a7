using System.Collections.Generic;
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;

namespace DraviFen.EpicLootFeature;

/// <summary>
/// Shared config, targeting and patches for the homing effect. Only the local player's throws are
/// tracked, and steering runs just before each physics tick.
/// </summary>
internal static class HomingMissile
{
    private const float DefaultAcquireAngle = 25f;
    private const float DefaultAcquireRange = 20f;
    /// <summary>
    /// The lock is dropped past range times this, e.g. 20 m × 1.6 = 32 m.
    /// </summary>
    private const float DefaultLoseRangeMultiplier = 1.6f;

    // The turn rate is never a single number: it ramps up with flight time. Early in the flight the
    // arrow barely curves, so its launch direction stays in control and it only commits to a lock late
    // in its range.
    private const float DefaultStartTurnRate = 45f;
    /// <summary>
    /// Example: 1.5 s into a 3 s ramp, t² = 0.25, so the rate is 45 + 0.25 × 1395 ≈ 394°/s. From 3
    /// s on it stays at 1440°/s.
    /// </summary>
    private const float DefaultFullTurnRate = 1440f;
    private const float DefaultRampSeconds = 3f;

    /// <summary>
    /// Zero means not built yet. If none of the named layers exist, it stays zero and is rebuilt on
    /// each call.
    /// </summary>
    private static int _losMask;

    internal static float AcquireAngle => Config("AcquireAngle", DefaultAcquireAngle, 1f, 180f);

    internal static float LoseRangeMultiplier => Config("LoseRangeMultiplier", DefaultLoseRangeMultiplier, 1f, 10f);

    private static float StartTurnRate => Config("StartTurnRate", DefaultStartTurnRate, 0f, 3600f);

    private static float FullTurnRate => Config("FullTurnRate", DefaultFullTurnRate, 0f, 36000f);

    /// <summary>
    /// The lower bound keeps the division in TurnRateAt away from zero.
    /// </summary>
    private static float RampSeconds => Config("RampSeconds", DefaultRampSeconds, 0.01f, 60f);

    private static float Config(string key, float fallback, float min, float max)
    {
        return EffectConfig.GetClamped("BraterelHomingMissile", key, fallback, min, max);
    }

    /// <summary>The detection range of a throw: the item's Homing Missile value, or the vanilla 20 when it has none.</summary>
    internal static float RangeOf(ItemDrop.ItemData? item)
    {
        var range = item is { } && item.IsMagic() ? item.GetMagicItem().GetTotalEffectValue("BraterelHomingMissile", 1f, true) : 0f;
        // Non-magic items, and values of zero or below, fall back to 20 m.
        return range > 0f ? range : DefaultAcquireRange;
    }

    /// <summary>The turn rate once a flight has been at it for <paramref name="flightTime"/> seconds. Starts at
    /// <see cref="StartTurnRate"/> and eases up to <see cref="FullTurnRate"/> over <see cref="RampSeconds"/>.</summary>
    internal static float TurnRateAt(float flightTime)
    {
        var t = Mathf.Clamp01(flightTime / RampSeconds);
        // Squaring t keeps the early part of the ramp flat, and the curve steepens near
        // RampSeconds.
        return Mathf.Lerp(StartTurnRate, FullTurnRate, t * t);
    }

    /// <summary>A spear or a throwable weapon carrying the Homing Missile effect.</summary>
    internal static bool IsHomingWeapon(ItemDrop.ItemData? item)
    {
        // The item needs the effect and must also be either a spear or carry the Throwable effect.
        return item is { } && item.IsMagic() && item.HasMagicEffect("BraterelHomingMissile", true)
            && (item.m_shared.m_skillType == Skills.SkillType.Spears || item.HasMagicEffect(MagicEffectType.Throwable, true));
    }

    internal static bool IsValidTarget(Player owner, Character character)
    {
        if (owner == null || character == null || character == owner || character.IsDead())
        {
            return false;
        }

        // Creatures whose AI can be aggravated count as targets as well as hostile ones.
        return BaseAI.IsEnemy(owner, character) ||
               (character.GetBaseAI() != null && character.GetBaseAI().IsAggravatable());
    }

    /// <summary>Best candidate inside a cone, scored by its angle off the aim and by its distance, that can
    /// be seen from the origin.</summary>
    internal static Character? FindTarget(Player owner, Vector3 origin, Vector3 dir, float maxAngle, float range)
    {
        Character? best = null;
        var bestScore = float.MaxValue;

        foreach (var character in Character.GetAllCharacters())
        {
            if (!IsValidTarget(owner, character))
            {
                continue;
            }

            var offset = character.GetCenterPoint() - origin;
            var distance = offset.magnitude;
            // Very close candidates are skipped, because the offset there is too short to give a
            // meaningful angle.
            if (distance > range || distance < 0.5f)
            {
                continue;
            }

            var angle = Vector3.Angle(dir, offset);
            if (angle > maxAngle)
            {
                continue;
            }

            // Score combines angle offset (0 at dead-center, 1 at max cone edge) with normalized range.
            var score = (angle / maxAngle) + (0.25f * distance / range);
            // The raycast runs only for candidates that would beat the current best.
            if (score < bestScore && HasLineOfSight(origin, character))
            {
                best = character;
                bestScore = score;
            }
        }

        return best;
    }

    internal static Vector3 TopPoint(Character character)
    {
        if (character.m_head != null)
        {
            return character.m_head.position;
        }

        // With no collider, a 1 m box at the transform is used, so the top sits 0.5 m above it.
        var bounds = character.m_collider != null
            ? character.m_collider.bounds
            : new Bounds(character.transform.position, Vector3.one);
        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }

    /// <summary>A target some live arrow of this player is currently steering at, which the wisp prefers
    /// over the player's aim so it stays on one enemy.</summary>
    internal static Character? LockedTarget()
    {
        // Every entry belongs to the local player. With several live flights, the first one
        // enumerated wins.
        foreach (var flight in Flights.Values)
        {
            if (flight != null && flight.InFlight && flight.Target != null)
            {
                return flight.Target;
            }
        }

        return null;
    }

    private static bool HasLineOfSight(Vector3 origin, Character character)
    {
        if (_losMask == 0)
        {
            _losMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        }

        return !Physics.Linecast(origin, character.GetCenterPoint(), _losMask);
    }

    /// <summary>
    /// Entries are added in HomingProjectile.Begin and removed in its OnDestroy.
    /// </summary>
    internal static readonly Dictionary<Projectile, HomingProjectile> Flights = new();

    /// <summary>Attaches the tracker to a freshly fired arrow or throw owned by the local player.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ProjectileSetupPatch
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (owner is not Player player || player != Player.m_localPlayer || !IsHomingWeapon(item))
            {
                return;
            }

            // Without a valid network view, the FixedUpdate prefix would never steer, so no
            // tracker is attached.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            __instance.gameObject.AddComponent<HomingProjectile>().Begin(__instance, player);
        }
    }

    /// <summary>Steers before Projectile.FixedUpdate integrates this tick's motion, bending the arrow's
    /// own velocity each tick instead of snapping its orientation.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
    private static class ProjectileFixedUpdatePatch
    {
        private static void Prefix(Projectile __instance)
        {
            if (!Flights.TryGetValue(__instance, out var homing))
            {
                return;
            }

            // Only the instance that owns the network object moves it, so only it steers.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
            {
                return;
            }

            homing.Steer(Time.fixedDeltaTime);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class PlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                HomingWisp.Update(__instance);
            }
        }
    }
}

/// <summary>
/// Per-projectile tracker. It holds the lock and swaps the projectile's gravity off while locked
/// and back on when the lock is lost.
/// </summary>
internal sealed class HomingProjectile : MonoBehaviour
{
    private const float ReacquireInterval = 0.20f;

    private Projectile? _projectile;
    private Player? _owner;
    /// <summary>
    /// The launch gravity, restored whenever the lock is lost.
    /// </summary>
    private float _gravity;

    /// <summary>Counts down between searches for a new target once the lock is lost.</summary>
    private float _reacquireTimer;

    /// <summary>Seconds since launch, which drives <see cref="HomingMissile.TurnRateAt"/> so the arrow's launch
    /// direction stays in control early in the flight.</summary>
    private float _flightTime;

    private float _range;

    internal Character? Target { get; private set; }

    internal bool InFlight => _projectile != null && !_projectile.m_didHit;

    internal void Begin(Projectile projectile, Player owner)
    {
        _projectile = projectile;
        _owner = owner;
        _gravity = projectile.m_gravity;
        _range = HomingMissile.RangeOf(projectile.m_weapon);
        // Registered first, so LockedTarget can see this flight.
        HomingMissile.Flights[projectile] = this;

        // When the wisp has picked a target the arrow locks the same one.
        Target = HomingWisp.MarkedTarget;

        if (Target == null)
        {
            // With a near-zero launch velocity, the owner's facing serves as the aim.
            var dir = projectile.m_vel.sqrMagnitude > 0.01f ? projectile.m_vel.normalized : owner.transform.forward;
            Target = HomingMissile.FindTarget(owner, transform.position, dir, HomingMissile.AcquireAngle, _range);
        }

        ApplyGravity();
    }

    private void OnDestroy()
    {
        if (_projectile != null)
        {
            HomingMissile.Flights.Remove(_projectile);
        }
    }

    internal void Steer(float dt)
    {
        // Steer is only reached through Flights, which Begin fills, so _projectile is set here.
        if (_projectile!.m_didHit)
        {
            return;
        }

        // Flight time advances even on ticks that skip steering.
        _flightTime += dt;

        var vel = _projectile.m_vel;
        var speed = vel.magnitude;
        if (speed < 0.01f)
        {
            return;
        }

        var dir = vel / speed;

        // The lock is let go once the target is no longer valid or has drifted beyond the lose range; the
        // arrow then falls back to a gravity arc and looks for a new target at each reacquire interval.
        if (!HomingMissile.IsValidTarget(_owner!, Target!)
            || Vector3.Distance(transform.position, Target!.GetCenterPoint()) > _range * HomingMissile.LoseRangeMultiplier)
        {
            Target = null;
            _reacquireTimer -= dt;
            // The timer starts at zero, so the first loss searches at once, then every 0.2 s.
            if (_reacquireTimer <= 0f)
            {
                _reacquireTimer = ReacquireInterval;
                Target = HomingMissile.FindTarget(_owner!, transform.position, dir, HomingMissile.AcquireAngle, _range);
            }

            // Called after the search, so a fresh lock flies level and no lock restores the arc.
            ApplyGravity();
            if (Target == null)
            {
                return;
            }
        }

        var desired = (Target!.GetCenterPoint() - transform.position).normalized;

        // Rotating the velocity vector, rather than the orientation, is what lets this arc through gravity.
        // The turn rate ramps with flight time inside TurnRateAt, so the arrow keeps its launch direction
        // for the first part of its range and only locks on late.
        var rate = HomingMissile.TurnRateAt(_flightTime) * Mathf.Deg2Rad * dt;
        // A magnitude delta of 0 keeps a unit vector. At a 0.02 s tick and 1440°/s, it turns at
        // most 28.8° per tick.
        var steered = Vector3.RotateTowards(dir, desired, rate, 0f);

        // Speed is unchanged; only the heading bends.
        _projectile.m_vel = steered * speed;
    }

    /// <summary>A tracked arrow flies level instead of arcing; a target that drops out hands the gravity back.</summary>
    private void ApplyGravity()
    {
        _projectile!.m_gravity = Target != null ? 0f : _gravity;
    }
}
