/*
 * Groups fixed tuning values for five bosses into one static class per boss, so encounter code
 * reads named constants instead of literals. Every member is a `const`, so the values are fixed at
 * compile time and cannot be changed at run time. Within each class, related values sit together
 * by name prefix.
 */
namespace ValheimEndgame
{
    // Each boss's wave behaviour, referenced as a constant so no magic numbers
    // are repeated.

    internal static class ElderCombatValues
    {
        /// <summary>
        /// The Elder teleport values; the trigger distance (8) is smaller than the teleport
        /// distance (12).
        /// </summary>
        internal const float TeleportTriggerDistance = 8f;
        internal const float TeleportCooldown = 45f;
        internal const float TeleportDistance = 12f;
        /// <summary>
        /// The topple values pair a cooldown and radius with an integer count of 3.
        /// </summary>
        internal const float ToppleCooldown = 25f;
        internal const float ToppleRadius = 10f;
        internal const int ToppleCount = 3;
        /// <summary>
        /// A fraction between 0 and 1, unlike the plain magnitudes around it.
        /// </summary>
        internal const float EatTreePhase = 0.95f;
        internal const float EatTreeCooldown = 40f;
        internal const float HealFraction = 0.01f;

        /// <summary>
        /// Log throwing values: search radius, pull timeout, pull speed, arrival distance and lift
        /// height share the `Log` prefix and one cooldown.
        /// </summary>
        internal const float ThrowLogCooldown = 25f;
        internal const float LogSearchRadius = 30f;
        internal const float LogPullTimeout = 5f;
        internal const float LogPullSpeed = 12f;
        internal const float LogArrivalDistance = 2f;
        internal const float LogLiftHeight = 4f;

        /// <summary>
        /// These two flight values are kept apart from the pull values above them.
        /// </summary>
        internal const float LogFlightTime = 1.2f;
        internal const float LogUpwardSpeed = 5.9f;
    }

    internal static class ModerCombatValues
    {
        /// <summary>
        /// The two phase values (0.5 and 0.3) are fractions, and each opens a group of the matching
        /// attack's other values.
        /// </summary>
        internal const float WyvernPhase = 0.5f;
        internal const float WyvernCooldown = 70f;
        internal const float WyvernLifetime = 60f;
        /// <summary>
        /// Count and limit are separate constants even though both are 2 here, so either can be
        /// retuned alone.
        /// </summary>
        internal const int WyvernCount = 2;
        internal const int WyvernLimit = 2;

        internal const float FirePhase = 0.3f;
        internal const float FireTrailCooldown = 10f;
        internal const float FireLifetime = 12f;
        internal const float FireInterval = 1.4f;
        internal const float FireRadius = 2.5f;
        /// <summary>
        /// Fire values in this group are floats; only the wyvern count and limit are integers.
        /// </summary>
        internal const float FireDamage = 100f;
    }

    internal static class YagluthCombatValues
    {
        /// <summary>
        /// Eruption and platform values, each group with its own cooldown.
        /// </summary>
        internal const float EruptionCooldown = 18f;
        internal const float EruptionDelay = 1.2f;
        internal const float EruptionRadius = 5f;
        internal const float EruptionLightningDamage = 800f;
        internal const float PlatformCooldown = 75f;
        internal const float PlatformLifetime = 25f;
    }

    internal static class BonemassCombatValues
    {
        /// <summary>
        /// Rock values share one cooldown, with a short interval (0.25) against a longer lifetime
        /// (8).
        /// </summary>
        internal const float RockCooldown = 22f;
        internal const float RockInterval = 0.25f;
        internal const float RockLifetime = 8f;
        internal const float RockRadius = 3f;
        internal const float RockBluntDamage = 150f;
    }

    internal static class EikthyrCombatValues
    {
        /// <summary>
        /// The three Eikthyr phases are 0.8 for runners, 0.6 for Heldyr and 0.5 for the storm.
        /// </summary>
        internal const float HeldyrPhase = 0.6f;
        internal const float HeldyrCooldown = 65f;
        internal const float HeldyrLifetime = 60f;

        internal const float RunnerPhase = 0.8f;
        internal const float RunnerCooldown = 30f;
        internal const float RunnerLifetime = 35f;

        internal const float StormPhase = 0.5f;
        internal const float StormCooldown = 30f;
        internal const float StormLifetime = 30f;
        internal const float StormFirstStrike = 2f;
        internal const float StormInterval = 2f;
        internal const float StormDamage = 500f;
        internal const float StormRadius = 5f;
        internal const float StormSpeed = 4f;

        /// <summary>
        /// The runner trigger distance (1.8) is smaller than its damage radius (4).
        /// </summary>
        internal const float RunnerDamage = 1000f;
        internal const float RunnerRadius = 4f;
        internal const float RunnerTriggerDistance = 1.8f;
        internal const float MaximumSpeedMultiplier = 2.5f;

        /// <summary>
        /// Each spawn count is below its limit (2 against 3, and 2 against 4); the storm has a
        /// count but no limit.
        /// </summary>
        internal const int HeldyrCount = 2;
        internal const int HeldyrLimit = 3;
        internal const int RunnerCount = 2;
        internal const int RunnerLimit = 4;
        internal const int StormCount = 1;
    }
}
