/*
 * Cheat command ve_setplayertier stores a highest completed tier from 0 to 15 on the local
 * character through TabletProgression, then reports the tier the vendor now sells.
 */
using System;
using System.Globalization;
using Jotunn.Entities;

namespace ValheimEndgame;

internal sealed class SetPlayerTierCommand : ConsoleCommand
{
    public override string Name => "ve_setplayertier";
    public override string Help => "ve_setplayertier <0-15>: set your character's highest completed tier. 0 resets progression.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        var terminal = Console.instance;
        if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || tier is < 0 or > 15)
        { terminal.AddString(Help); return; }
        var player = Player.m_localPlayer;
        if (player == null) { terminal.AddString("Enter a world before setting your completed tier."); return; }
        TabletProgression.SetHighestCompleted(player, tier);
        // PurchaseTier is read after the new value is stored, so the message shows the updated
        // purchasable tier.
        var purchasable = TabletProgression.PurchaseTier(player);
        // The price in this message is the tier times 500, so Tier 4 is shown as 2000 gold.
        terminal.AddString($"Highest completed tier: {tier}. Vendor sells Tier {purchasable} for {purchasable * 500} gold. Saved with your character.");
    }
}
