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
Chainloader.Load(typeof(Jotunn.Main), typeof(EpicLoot.EpicLoot), typeof(StarLevelSystem.StarLevelSystem),
    typeof(ValheimEndgame.Plugin), typeof(DraviFen.DraviFenPlugin));
foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
{
    var patchInfos = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToList();
    var applied = patchInfos.SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
        .Where(patch => patch.owner == plugin.Metadata.GUID).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
    int declared = plugin.Instance.GetType().Assembly.GetTypes().Count(type => type.IsDefined(typeof(HarmonyPatch), false)
        || type.GetMethods(AccessTools.allDeclared).Any(method => method.IsDefined(typeof(HarmonyPatch), false)));
    System.Console.WriteLine("Loaded " + plugin + ": " + applied.Count + " patch classes applied (" + declared + " declared), "
        + patchInfos.Count(info => info.Owners.Contains(plugin.Metadata.GUID)) + " game methods patched");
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
