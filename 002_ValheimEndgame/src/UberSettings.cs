/*
 * Holds tunable numbers for three Uber bosses, each class with its own defaults and a Validate
 * method that throws ArgumentException at the first value out of range. Health is checked on its
 * own with a message naming the range, while the other floats go through a Check helper whose
 * message names only the boss. Integer counts are checked with plain bounds.
 */
using System;
namespace ValheimEndgame
{
    public sealed class EikthyrSettings
    {
        public float Health { get; set; } = 500000f;
        public float PullRange { get; set; } = 18f;
        public float PullDistance { get; set; } = 4.5f;
        public float PullMinimum { get; set; } = 6f;
        public float SlamShoveRadius { get; set; } = 12f;
        public float SlamShoveForce { get; set; } = 240f;
        internal void Validate()
        {
            // NaN needs an explicit test because every comparison with NaN is false and would pass
            // the range. Positive infinity fails the upper bound and negative infinity fails the
            // lower one.
            if (float.IsNaN(Health) || Health < 1 || Health > 10000000) throw new ArgumentException("Uber Eikthyr health must be from 1 to 10,000,000.");
            // A pull range of 0.5 throws, as do a pull distance of 31 and a minimum of 21.
            Check(PullRange, 1, 60); Check(PullDistance, 0, 30); Check(PullMinimum, 0, 20);
            Check(SlamShoveRadius, 1, 60); Check(SlamShoveForce, 0, 2000);
        }
        private static void Check(float value, float minimum, float maximum)
        {
            // The same NaN and infinity guard is repeated in each class, and the bounds are
            // inclusive, so 60 passes a 1 to 60 range.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum)
                throw new ArgumentException("Uber Eikthyr setting is outside its supported range.");
        }
    }
    public sealed class ElderSettings
    {
        public float Health { get; set; } = 750000f;
        public int NestCount { get; set; } = 4;
        public float NestRadius { get; set; } = 12f;
        public float NestHealth { get; set; } = 300f;
        public float NestRespawnHealthFraction { get; set; } = .5f;
        public int RootStars { get; set; } = 2;
        public float CurseDuration { get; set; } = 10f;
        public float CurseMovementThreshold { get; set; } = 6f;
        public float ImmobilizeDuration { get; set; } = 3f;
        public float StompShoveRadius { get; set; } = 12f;
        public float StompShoveForce { get; set; } = 220f;
        internal void Validate()
        {
            if (float.IsNaN(Health) || Health < 1 || Health > 10000000) throw new ArgumentException("Uber Elder health must be from 1 to 10,000,000.");
            // Nest count must be 1 to 8 and root stars 0 to 10; either failure gives the same
            // combined message.
            if (NestCount < 1 || NestCount > 8 || RootStars < 0 || RootStars > 10) throw new ArgumentException("Invalid Uber Elder nest count or root stars.");
            Check(NestRadius, 4, 25); Check(NestHealth, 1, 10000); Check(NestRespawnHealthFraction, 0, 1);
            // Curse movement threshold and immobilize duration allow fractions down to 0.25 and
            // 0.5.
            Check(CurseDuration, 1, 30); Check(CurseMovementThreshold, .25f, 30); Check(ImmobilizeDuration, .5f, 10);
            Check(StompShoveRadius, 1, 60); Check(StompShoveForce, 0, 2000);
        }
        private static void Check(float value, float minimum, float maximum)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum)
                throw new ArgumentException("Uber Elder setting is outside its supported range.");
        }
    }
    public sealed class BonemassSettings
    {
        public float Health { get; set; } = 750000f;
        public int PileCount { get; set; } = 4;
        public float PileRadius { get; set; } = 14f;
        public float PileHealth { get; set; } = 1500f;
        public float PileRespawnHealthFraction { get; set; } = .5f;
        /// <summary>
        /// Both heal fractions and the pile respawn fraction are limited to 0 through 1, so a value
        /// of 1.5 throws.
        /// </summary>
        public float BlobHealFraction { get; set; } = .005f;
        public float OozerHealFraction { get; set; } = .01f;
        internal void Validate()
        {
            if (float.IsNaN(Health) || Health < 1 || Health > 10000000) throw new ArgumentException("Uber Bonemass health must be from 1 to 10,000,000.");
            // Pile count must be 1 to 8, so 0 or 9 throws here before any float setting is
            // checked.
            if (PileCount < 1 || PileCount > 8) throw new ArgumentException("Uber Bonemass pile count must be from 1 to 8.");
            Check(PileRadius, 4, 25); Check(PileHealth, 1, 10000); Check(PileRespawnHealthFraction, 0, 1);
            Check(BlobHealFraction, 0, 1); Check(OozerHealFraction, 0, 1);
        }
        private static void Check(float value, float minimum, float maximum)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum)
                throw new ArgumentException("Uber Bonemass setting is outside its supported range.");
        }
    }
}
