/*
 * Two argument-free cheat commands for testing encounters, both handing the work to
 * ClearRoomCommand.ClearWave. Per their Help texts, passing true completes the whole room and
 * passing false clears only the current wave. Any argument prints Help and changes nothing.
 */
using Jotunn.Entities; using UnityEngine;
namespace ValheimEndgame
{
    internal sealed class NextRoomCommand : ConsoleCommand
    {
        public override string Name => "ve_nextroom";
        public override string Help => "Complete the current room for development: clear its creatures and skip its remaining waves. Use the exit to continue.";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            if (args.Length != 0) { Console.instance.AddString(Help); return; }
            ClearRoomCommand.ClearWave(true);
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
            ClearRoomCommand.ClearWave(false);
        }
    }
}
