/*
 * Keeps per-player completion counts and a set of completed run IDs as YAML. Load rejects any file
 * that fails its shape checks instead of repairing it. Save writes a temporary file first, so the
 * existing file is replaced only after the write has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimEndgame;

public sealed class LeaderboardPlayer
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Fifteen counters per player; Load rejects any other length and any negative count.
    /// </summary>
    public long[] Completions { get; set; } = new long[15];
    /// <summary>
    /// Computed on read and left out of the YAML, so it always matches Completions.
    /// </summary>
    [YamlDotNet.Serialization.YamlIgnore] public long Total => Completions.Sum();
}

public sealed class LeaderboardData
{
    public int Version { get; set; } = 1;
    public List<LeaderboardPlayer> Players { get; set; } = new();
    public HashSet<string> CompletedRuns { get; set; } = new();

    /// <summary>Atomic save: serialize, write a temporary file, then replace the official file.</summary>
    internal void Save(string path)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        System.IO.File.WriteAllText(temp, new YamlDotNet.Serialization.SerializerBuilder().Build().Serialize(this));
        if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
        else System.IO.File.Move(temp, path);
    }

    internal static LeaderboardData Load(string path)
    {
        // A missing file starts an empty leaderboard rather than failing.
        if (!System.IO.File.Exists(path)) return new LeaderboardData();
        LeaderboardData? data = new YamlDotNet.Serialization.DeserializerBuilder().Build()
            .Deserialize<LeaderboardData>(System.IO.File.ReadAllText(path));
        if (data == null || data.Version != 1 || data.Players == null || data.CompletedRuns == null ||
            data.Players.Any(p => p == null || p.Id == 0 || p.Name == null || p.Completions == null ||
                p.Completions.Length != 15 || p.Completions.Any(c => c < 0)) ||
            data.Players.Select(p => p.Id).Distinct().Count() != data.Players.Count)
            throw new System.IO.InvalidDataException("Invalid Endgame leaderboard data: " + path);
        return data;
    }
}
