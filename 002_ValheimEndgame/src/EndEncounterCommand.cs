/*
 * Cheat command ve_endencounter aborts the local player's encounter. It collects every loaded run
 * whose CanEndEncounter accepts the player, ends the run only when exactly one matches, and then
 * prints a confirmation.
 */
using System;
using System.Linq;
using Jotunn.Entities;

namespace ValheimEndgame;
internal sealed class EndEncounterCommand : ConsoleCommand
{
    public override string Name => "ve_endencounter";
    public override string Help => "Abort your encounter without completion credit and recover belongings. Use inside the room or beside its altar.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        var terminal = Console.instance;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()) { terminal.AddString("Enter the world and finish respawning or teleporting first."); return; }
        // Null entries in the loaded run list are skipped before CanEndEncounter is called.
        var matches = RoomRun.Loaded.Where(run => run != null && run.CanEndEncounter(player)).ToArray();
        // The message tells apart no match at all and several overlapping matches, because each
        // needs a different move from the player.
        if (matches.Length != 1) { terminal.AddString(matches.Length == 0 ? "No available encounter here. Stand inside your room or within 6 metres of its altar." : "Multiple encounters match. Move inside the room you want to end."
        ); return; }
        matches[0].EndEncounter(player);
        terminal.AddString("Ending encounter without completion credit. Returning you and recovering belongings beside the Dungeon Master.");
    }
}
