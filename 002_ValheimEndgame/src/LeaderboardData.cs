/*
 * Stores each player's run completion counts and boss kills as YAML. Load throws on any file that
 * fails its shape checks instead of returning part of the data. Save writes through a temporary
 * file, so the target is replaced only after serialization has finished.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace ValheimEndgame
{
    public sealed class LeaderboardPlayer
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Holds fifteen counters; Load rejects any other length or any negative entry.
        /// </summary>
        public long[] Completions { get; set; } = new long[15];
        public Dictionary<string, long> UberKills { get; set; } = new Dictionary<string, long>();
        /// <summary>
        /// Computed from Completions and skipped by YAML, so it is never written and never read
        /// back.
        /// </summary>
        [YamlIgnore] public long Total { get { return Completions.Sum(); } }
    }

    // Only completed Valheim-character runs live here. Separate from config.cfg.
    public sealed class LeaderboardData
    {
        internal const int CurrentVersion = 2;
        public int Version { get; set; } = CurrentVersion;
        public List<LeaderboardPlayer> Players { get; set; } = new List<LeaderboardPlayer>();
        public HashSet<string> CompletedRuns { get; set; } = new HashSet<string>();

        // Corrupt identity data must not become an empty leaderboard on the next save.
        internal static LeaderboardData Load(string path)
        {
            // A missing file yields a fresh empty leaderboard, not an error.
            if (!File.Exists(path)) return new LeaderboardData();
            LeaderboardData data = Yaml.Reader.Deserialize<LeaderboardData>(File.ReadAllText(path));
            // Checks include a version from 1 to 2, non-zero player ids and unique ids: two
            // players with Id 7 give a distinct count below the list count, so the file throws.
            if (data == null || data.Version < 1 || data.Version > CurrentVersion || data.Players == null || data.CompletedRuns == null
                || data.Players.Any(player => player == null || player.Id == 0 || player.Name == null || player.Completions == null || player.Completions.Length != 15 || player.Completions.Any(count => count < 0) || player.UberKills == null || player.UberKills.Any(kill => string.IsNullOrEmpty(kill.Key) || kill.Value < 0))
                || data.Players.Select(player => player.Id).Distinct().Count() != data.Players.Count)
                throw new InvalidDataException("Invalid Endgame leaderboard data: " + path);
            // An accepted older file is stamped with the current version, so the next Save writes
            // version 2.
            data.Version = CurrentVersion;
            return data;
        }

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The data is first written to a sibling .tmp file. File.Replace then swaps it over
            // the existing file without keeping a backup, and Move handles the first save.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, Yaml.Writer.Serialize(this));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
