// The start: does the mod loader's and the game's part and no more. It loads the plugins through
// the loader stand-in in dependency order, starts a server world with a local player (the game's
// objects waking raise the vanilla-available events), then runs each line of standard input through
// the game console and prints what the console prints, with frames ticking between lines.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "valheim-example");
Paths.SetRoot(Path.Combine(root, "BepInEx"));
Utils.SetSaveDataPath(Path.Combine(root, "save"));
Chainloader.Load(typeof(Jotunn.Main), typeof(EpicLoot.EpicLoot), typeof(DraviFen.DraviFenPlugin));
foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
{
    int patched = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(plugin.Metadata.GUID));
    System.Console.WriteLine("Loaded " + plugin + ": " + patched + " game methods patched");
}
StandInWorld.Start();
StandInWorld.Frames(3);
int shown = Console.instance.m_chatBuffer.Count;
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    Console.instance.TryRunCommand(line);
    StandInWorld.Frames(5);
    foreach (string output in Console.instance.m_chatBuffer.Skip(shown))
    {
        System.Console.WriteLine(output);
    }
    shown = Console.instance.m_chatBuffer.Count;
}
StandInWorld.Stop();
