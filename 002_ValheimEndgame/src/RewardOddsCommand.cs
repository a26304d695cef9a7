/*
 * Non-cheat command ve_rewardodds prints, for a tier and an optional modifier bonus, how many
 * shared reward rolls a completion grants. For each rarity it prints the per-roll chance and the
 * chance of at least one hit over all rolls.
 */
using System;
using System.Globalization;
using Jotunn.Entities;

namespace ValheimEndgame;

internal sealed class RewardOddsCommand : ConsoleCommand
{
    public override string Name => "ve_rewardodds";
    public override string Help => "ve_rewardodds <1-15> [modifier bonus percent]: show completion reward rolls and rarity probabilities.";

    public override void Run(string[] args)
    {
        var modifierBonus = 0f;
        // The optional bonus is parsed with the invariant culture, so "12.5" works anywhere, and
        // it must be finite and between 0 and 10000.
        if (args.Length is < 1 or > 2 || !int.TryParse(args[0], out var tier) || tier is < 1 or > 15 ||
            args.Length == 2 && (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out modifierBonus) || float.IsNaN(modifierBonus) || float.IsInfinity(modifierBonus) || modifierBonus < 0f || modifierBonus > 10000f))
        { Console.instance.AddString(Help); return; }
        var catalog = Plugin.Instance?.Catalog?.Rewards;
        if (catalog == null) { Console.instance.AddString("Enter a world with a valid reward configuration first."); return; }
        var rolls = catalog.RollCount(tier, modifierBonus);
        Console.instance.AddString($"Tier {tier}: {rolls} shared reward rolls on completion; modifier bonus {modifierBonus:0.##}%.");
        foreach (var chance in catalog.EffectiveProbabilities(tier))
            Console.instance.AddString($"{chance.Key}: {chance.Value:P2} per roll; {1 - Math.Pow(1 - chance.Value, rolls):P2} for at least one in the completed encounter.");
    }
}
