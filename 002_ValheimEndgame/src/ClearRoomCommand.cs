/*
 * Two cheat console commands, ve_clearroom and ve_nextwave, both end in ClearWave. ClearWave finds
 * the one active encounter room that the local player stands in and takes part in, then tells that
 * run to clear itself; ve_nextwave first checks that it was given no arguments, while ve_clearroom
 * ignores its arguments.
 */
using System;
using System.Linq;
using Jotunn.Entities;

namespace ValheimEndgame;
internal sealed class ClearRoomCommand : ConsoleCommand
{
    public override string Name => "ve_clearroom";
    public override string Help => "Clear the current encounter room for development: kill its spawned creatures and cancel its remaining spawns.";
    public override bool IsCheat => true;

    public override void Run(string[] args) => ClearWave();

    internal static void ClearWave()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()) { Console.instance.AddString("Finish entering the room or respawning first."); return; }
        // A run matches only if it is active, its active room contains the player's position and
        // the player is a participant. Zero matches or overlapping matches print guidance instead
        // of clearing anything.
        var matches = RoomRun.Loaded.Where(run => run.State == RoomState.Active && run.ContainsActiveRoom(player.transform.position) && run.IsParticipant(player.GetPlayerID())).ToArray();
        if (matches.Length != 1) { Console.instance.AddString("Stand inside the active room of your encounter."); return; }
        matches[0].ClearRoomForDevelopment(player);
    }
}

internal sealed class NextWaveCommand : ConsoleCommand
{
    public override string Name => "ve_nextwave";
    public override string Help => "Clear the current wave for development. The next wave starts normally; use the exit after a room's final wave.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        if (args.Length != 0) { Console.instance.AddString(Help); return; }
        ClearRoomCommand.ClearWave();
    }
}
