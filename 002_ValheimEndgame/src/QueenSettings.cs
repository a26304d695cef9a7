/*
 * Holds the tunable numbers for the Uber Queen fight, each with a default. Validate checks every
 * setting against fixed ranges and throws ArgumentException at the first one outside its range.
 * Float settings go through Check, which also rejects NaN and infinity.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class QueenSettings
{
    public float Health { get; set; } = 1000000f;
    public float ScatterHealthFraction { get; set; } = 0.5f;
    public float ScatterInterval { get; set; } = 12f;
    public int ScatterPools { get; set; } = 4;
    public float UndermineHealthFraction { get; set; } = 0.6f;
    public List<float> TickBrackets { get; set; } =
        new List<float> { 0.75f, 0.5f, 0.25f };
    public int TicksPerWave { get; set; } = 4;
    public int TickHitsToKill { get; set; } = 3;
    public float TickHealRatio { get; set; } = 1f;
    public List<float> SlapTempos { get; set; } = new List<float> { 1f, 1.5f, 2f };
    public int RoarTicks { get; set; } = 2;
    public int LegionThreshold { get; set; } = 6;
    public float LegionDamageReduction { get; set; } = 0.6f;
    public float NestSpawnInterval { get; set; } = 8f;
    public int NestMaxAlive { get; set; } = 3;
    public float LarvaSeconds { get; set; } = 20f;

    internal void Validate()
    {
        // Health is checked separately so it gets its own message; an infinite value fails the
        // upper bound.
        if (float.IsNaN(Health) || Health < 1f || Health > 10000000f)
            throw new ArgumentException("Uber Queen health must be from 1 to 10,000,000.");
        Check(ScatterHealthFraction, 0f, 1f);
        Check(ScatterInterval, 2f, 120f);
        Check(UndermineHealthFraction, 0f, 1f);
        Check(TickHealRatio, 0f, 5f);
        if (ScatterPools < 1 || ScatterPools > 12 || TicksPerWave < 1 ||
            TicksPerWave > 12 || TickHitsToKill < 1 || TickHitsToKill > 50)
            throw new ArgumentException("Invalid Uber Queen pool, tick wave or hit counts.");
        // The bracket list may be empty and holds at most eight values, each strictly between 0
        // and 1. The defaults 0.75, 0.5 and 0.25 pass, while 1 does not.
        if (TickBrackets == null || TickBrackets.Count > 8 ||
            TickBrackets.Any(b => b <= 0f || b >= 1f))
            throw new ArgumentException("Uber Queen tick brackets must be fractions between 0 and 1.");
        // At least one tempo is required, and each must be from 0.25 to 4 inclusive.
        if (SlapTempos == null || SlapTempos.Count == 0 ||
            SlapTempos.Any(t => t < .25f || t > 4f))
            throw new ArgumentException("Uber Queen slap tempos must be from 0.25 to 4.");
        if (RoarTicks < 0 || RoarTicks > 12 || LegionThreshold < 1 ||
            LegionThreshold > 40 || NestMaxAlive < 1 || NestMaxAlive > 10)
            throw new ArgumentException("Invalid Uber Queen roar, Legion or nest counts.");
        // The damage reduction is capped at 0.95, so it can never reach 1.
        Check(LegionDamageReduction, 0f, .95f);
        Check(NestSpawnInterval, 2f, 120f);
        Check(LarvaSeconds, 2f, 300f);
    }
    /// <summary>
    /// Both bounds are inclusive, and the message does not name which setting failed.
    /// </summary>
    private static void Check(float value, float minimum, float maximum)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum)
            throw new ArgumentException("Uber Queen setting is outside its supported range.");
    }
}
