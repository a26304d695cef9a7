/*
 * Builds the encounter catalog from five YAML files, read either from embedded resources or from a
 * configuration directory. Rooms and rewards are parsed first because encounter parsing receives
 * both; creatures and offerings are attached to the catalog afterwards. In directory mode, a
 * missing file is first written from its embedded copy and then parsed, so a first run loads the
 * defaults. Any failure is rethrown naming the file and the innermost error message.
 */
using System; using System.IO; using System.Linq; using System.Reflection;
namespace ValheimEndgame
{
    internal static class ConfigurationLoader
    {
        internal static RewardCatalog LoadRewardDefaults() => RewardCatalog.Load(ReadEmbedded("rewards.yaml"));
        internal static EncounterCatalog Load(string directory, bool useCustomConfiguration)
        {
            var rooms = Read("rooms.yaml", RoomCatalog.Load); var rewards = Read("rewards.yaml", RewardCatalog.Load);
            var catalog = Read("encounters.yaml", delegate (string yaml) { return EncounterCatalog.Load(yaml, rooms, rewards); });
            catalog.Monsters = Read("creatures.yaml", MonsterCatalog.Load); catalog.Offerings = Read("offerings.yaml", OfferingCatalog.Load);
            return catalog;
            // The path doubles as the label in error messages, such as "embedded rewards.yaml"
            // when custom configuration is off.
            T Read<T>(string file, Func<string, T> parse)
            {
                var path = useCustomConfiguration ? Path.Combine(directory, file) : "embedded " + file;
                // Every error, including the events.yaml one and a missing embedded resource, is
                // wrapped with this file's path.
                try
                {
                    if (!useCustomConfiguration) return parse(ReadEmbedded(file));
                    if (!File.Exists(path))
                    {
                        // A lone events.yaml stops loading rather than getting a default
                        // encounters.yaml written beside it.
                        if (file == "encounters.yaml" && File.Exists(Path.Combine(directory, "events.yaml")))
                            throw new InvalidOperationException("Found events.yaml but no encounters.yaml. Rename events.yaml to encounters.yaml and restart.");
                        Directory.CreateDirectory(directory);
                        // CreateNew makes another writer's publication fail rather than corrupting it.
                        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                        using (var writer = new StreamWriter(stream)) writer.Write(ReadEmbedded(file));
                    }
                    // Existing files are parsed as they stand; an embedded copy is written only
                    // when the file is absent.
                    return parse(File.ReadAllText(path));
                }
                catch (Exception error) { throw new InvalidOperationException("Invalid configuration in " + path + ": " + error.GetBaseException().Message, error); }
            }
        }
        /// <summary>
        /// Resources are looked up as "ValheimEndgame." plus the file name, and a missing resource
        /// throws instead of returning empty text.
        /// </summary>
        private static string ReadEmbedded(string file)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimEndgame." + file)
                ?? throw new InvalidOperationException("Missing embedded configuration: " + file))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
}
