/*
 * Turns one Uber boss into an offering event whose base item is that boss's vanilla trophy. Only
 * tier 15 is accepted, and there UberBossCatalog reports any further problem. The single
 * rewardRolls parameter is checked by Validate, quoted by RewardText and paid out by AddRewards,
 * all through the shared Rolls parser. PrepareEncounter edits the encounter definition. It accepts
 * only a ten-wave encounter whose last wave contains a boss. It swaps that wave for the single
 * wave of the resolved Uber encounter, then sets the final boss room and start message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimEndgame;

// A tier-15 event that replaces an encounter's final boss wave with the chosen Uber boss,
// its escorts, and its arena
internal sealed class BossOfferingEvent(UberBossDefinition boss) : EncounterEvent
{
    private const string REWARD_ROLLS = "rewardRolls";

    private readonly UberBossDefinition boss = boss;

    /// <summary>
    /// The id comes from the boss, so each Uber boss registers as its own event; two bosses whose
    /// short names lowercase to the same text would make the registry's ToDictionary throw.
    /// </summary>
    internal override string Id => "boss_" + boss.ShortName.ToLowerInvariant();
    internal override string OfferingBase => boss.VanillaTrophy;
    internal override string OfferingName => boss.DisplayName + " Offering";

    internal override string OfferingDescription =>
        "Replaces a Tier 15 tablet's final boss wave with " + boss.DisplayName
        + " and its escorts in their arena.";

    internal override void Validate(IReadOnlyDictionary<string, string> parameters)
    {
        foreach (string key in parameters.Keys)
        {
            // Any key other than rewardRolls is rejected, so a misspelt key fails here instead of
            // being ignored.
            if (key != REWARD_ROLLS)
            {
                throw new ArgumentException("unknown parameter " + key + ".");
            }
        }
        // Called only for its exception: a missing or out-of-range rewardRolls fails validation.
        Rolls(parameters);
    }

    internal override string? TierProblem(
        IReadOnlyDictionary<string, string> parameters,
        int tier)
    {
        // On tier 15 the result of UberBossCatalog.Problem is passed through, where null means
        // usable; every other tier gets the fixed message.
        return tier == 15
            ? UberBossCatalog.Problem(boss.Prefab)
            : "Uber boss offerings require a Tier 15 tablet.";
    }

    internal override string RewardText(
        IReadOnlyDictionary<string, string> parameters,
        int tier) =>
        string.Format(
            "Replaces the final boss with {0} and its escorts; +{1} reward rolls per member.",
            boss.DisplayName,
            Rolls(parameters));

    internal override void PrepareEncounter(
        EncounterDefinition definition,
        EventSnapshot snapshot)
    {
        // Repeats the tier check with the snapshot's sealed parameters, so preparation fails with
        // the same text that offering placement would have shown.
        string? problem = TierProblem(snapshot.Parameters, definition.Tier);
        if (problem != null)
        {
            throw new InvalidOperationException(problem);
        }
        // Needs exactly ten waves whose last wave has a "boss" entry; a nine-wave definition, or
        // one whose tenth wave holds only other roles, throws.
        if (definition.Waves.Count != 10
            || !definition.Waves.Last().Any(entry => entry.Role == "boss"))
        {
            throw new InvalidOperationException(
                "An Uber boss offering requires a normal ten-wave encounter.");
        }
        EncounterDefinition bossEncounter = Plugin.Instance.Catalog.ResolveUber(boss.Prefab)
            ?? throw new InvalidOperationException("The Uber boss encounter is unavailable.");
        // Single throws unless the resolved Uber encounter has exactly one wave; that wave
        // replaces wave index 9.
        definition.Waves[definition.Waves.Count - 1] = bossEncounter.Waves.Single();
        definition.FinalBossRoom = UberBossCatalog.RoomFor(boss.Prefab);
        definition.StartMessage =
            $"Tier {definition.Tier}. Ten waves, ending with {boss.DisplayName}.";
    }

    internal override void AddRewards(EventRewards rewards)
    {
        rewards.AddRolls(Rolls(rewards.Parameters));
    }

    private static int Rolls(IReadOnlyDictionary<string, string> parameters)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" fail;
        // "0" and "100" pass, "101" fails the range.
        if (!parameters.TryGetValue(REWARD_ROLLS, out string raw)
            || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int rolls)
            || rolls is < 0 or > 100)
        {
            throw new ArgumentException("rewardRolls must be a whole number from 0 to 100.");
        }
        return rolls;
    }
}
