using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plugins once per test run, as the example does, and a fresh world for each test.
    /// </summary>
    public abstract class Started : IDisposable
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "valheim-tests-" + Environment.ProcessId);

        static Started()
        {
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            Utils.SetSaveDataPath(Path.Combine(Root, "save"));
            Chainloader.Load(typeof(Jotunn.Main), typeof(EpicLoot.EpicLoot), typeof(StarLevelSystem.StarLevelSystem),
            typeof(ValheimEndgame.Plugin), typeof(DraviFen.DraviFenPlugin));
        }

        protected Started()
        {
            StandInWorld.Start();
            StandInWorld.Frames();
        }

        public void Dispose() => StandInWorld.Stop();

        /// <summary>Runs a console line as the player types it and returns what the console printed.</summary>
        protected static string Run(string line)
        {
            int before = Console.instance.m_chatBuffer.Count;
            Console.instance.TryRunCommand(line);
            StandInWorld.Frames();
            return string.Join("\n", Console.instance.m_chatBuffer.Skip(before));
        }
    }
}
