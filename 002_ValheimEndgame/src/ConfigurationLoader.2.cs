/*
 * Builds the EventCatalog from four YAML files. Rooms and rewards are read first so that
 * events.yaml can be checked against them, and creatures.yaml is then attached as the monster
 * catalog. Without custom configuration, each file is read from an assembly resource; with it, a
 * missing file is first written out from that resource and then the disk copy is parsed.
 */
using System;
using System.IO;
using System.Reflection;

namespace ValheimEndgame;
internal static class ConfigurationLoader
{
    internal static EventCatalog Load(string directory, bool useCustomConfiguration)
    {
        var rooms = Read("rooms.yaml", RoomCatalog.Load);
        var rewards = Read("rewards.yaml", RewardCatalog.Load);
        var events = Read("events.yaml", yaml => EventCatalog.Load(yaml, rooms, rewards));
        events.Monsters = Read("creatures.yaml", MonsterCatalog.Load);
        return events;
        T Read<T>(string file, Func<string, T> parse)
        {
            // The source string names either the disk path or the embedded resource, so the error
            // message can say where a bad file came from.
            var source = useCustomConfiguration ? Path.Combine(directory, file) : $"embedded {file}";
            try
            {
                if (!useCustomConfiguration)
                    return parse(ReadEmbedded(file));
                if (!File.Exists(source))
                {
                    Directory.CreateDirectory(directory);
                    // CreateNew throws if the file appears between the existence check and this
                    // line, and the catch below reports that as a configuration error.
                    using var output = new FileStream(source, FileMode.CreateNew, FileAccess.Write);
                    using var writer = new StreamWriter(output);
                    writer.Write(ReadEmbedded(file));
                }
                return parse(File.ReadAllText(source));
            }
            catch (Exception ex)
            {
                // Every failure, whether file I/O or parsing, becomes one
                // InvalidOperationException that carries the innermost message.
                throw new InvalidOperationException($"Invalid configuration in {source}: {ex.GetBaseException().Message}", ex);
            }
        }
    }

    private static string ReadEmbedded(string file)
    {
        // The resource name is the file name prefixed with "ValheimEndgame.", so a missing
        // resource stops loading at once.
        using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimEndgame." + file) ?? throw new InvalidOperationException("Missing embedded configuration: " + file);
        using var reader = new StreamReader(input);
        return reader.ReadToEnd();
    }
}
