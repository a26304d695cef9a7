/*
 * Holds the persisted leaderboard: one row per player with fifteen per-tier completion counts,
 * plus the set of run ids already counted. Load returns an empty board when the file is absent and
 * replaces null collections with empty ones. Save writes to a temporary file first, then swaps it
 * into place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
namespace ValheimEndgame
{
    public sealed class LeaderboardPlayer
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Index i holds the completions of tier i + 1; Total is computed on read and is left out
        /// of the YAML.
        /// </summary>
        public long[] Completions { get; set; } = new long[15];
        [YamlIgnore] public long Total => Completions.Sum();
    }
    public sealed class LeaderboardData
    {
        public List<LeaderboardPlayer> Players { get; set; } = new List<LeaderboardPlayer>();
        public HashSet<string> CompletedRuns { get; set; } = new HashSet<string>();
        public static LeaderboardData Load(string path)
        {
            if (!System.IO.File.Exists(path)) return new LeaderboardData();
            var data = new DeserializerBuilder().Build().Deserialize<LeaderboardData>(System.IO.File.ReadAllText(path))
                   ?? new LeaderboardData();
            if (data.Players == null) data.Players = new List<LeaderboardPlayer>();
            if (data.CompletedRuns == null) data.CompletedRuns = new HashSet<string>();
            return data;
        }
        public void Save(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Preserve keeps zero counts and empty names in the file, and disabling aliases stops
            // repeated objects from being written as anchors.
            string tempPath = path + ".tmp", text = new SerializerBuilder().ConfigureDefaultValuesHandling(DefaultValuesHandling.Preserve).DisableAliases().Build()
                .Serialize(this);
            System.IO.File.WriteAllText(tempPath, text);
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tempPath, path, null); else System.IO.File.Move(tempPath, path);
        }
    }
}
