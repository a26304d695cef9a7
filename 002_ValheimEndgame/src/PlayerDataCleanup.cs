/*
 * Trims the local player's saved custom data in rounds that the server confirms. Before player
 * data is written, obsolete keys are dropped. After it is written, up to BatchSize collected
 * encounter rewards and per-run death entries are picked from a rotating window and held as a
 * snapshot. Only when PlayerProfile.Save succeeds for that same profile, player and world does the
 * snapshot become pending and get sent through QuestService.ReconcilePlayerData. Apply later
 * removes only what the reply confirms and the request asked for. Separately, run ids gathered
 * from the server's ZDOs decide through CanRetireDeath which death entries may be retired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame
{
    /// <summary>
    /// Sent to the server after a successful save: Token pairs the reply with the pending snapshot,
    /// Rewards holds run ids, and Deaths holds the "world:" or "legacy:" tokens built by
    /// DeathToken.
    /// </summary>
    public sealed class PlayerCleanupRequest
    {
        public string Token { get; set; } = "";
        public List<string> Rewards { get; set; } = new List<string>();
        public List<string> Deaths { get; set; } = new List<string>();
    }

    /// <summary>
    /// Server answer. Apply accepts it only when Token equals the pending request's token, and
    /// keeps only entries that were also in that request.
    /// </summary>
    public sealed class PlayerCleanupReply
    {
        public string Token { get; set; } = "";
        public List<string> Rewards { get; set; } = new List<string>();
        public List<string> Deaths { get; set; } = new List<string>();
    }

    internal static class PlayerDataCleanup
    {
        private const string Prefix = "melravex.ValheimEndgame.";
        private const string DeathPrefix = Prefix + "Deaths.";
        /// <summary>
        /// Largest number of candidates offered in one request; a larger backlog is worked through
        /// over several saves by the rotating cursor.
        /// </summary>
        internal const int BatchSize = 64;
        /// <summary>
        /// Everything captured at one save: the profile and ids it must still match, the request to
        /// send, and the exact death key/value pairs chosen, so Apply can tell whether a key
        /// changed since.
        /// </summary>
        private sealed class Snapshot
        {
            internal PlayerProfile? Profile;
            internal long Player;
            internal long World;
            internal PlayerCleanupRequest Request = new PlayerCleanupRequest();
            internal Dictionary<string, string> Deaths = new Dictionary<string, string>();
        }
        /// <summary>
        /// Built in the SavePlayerData postfix and taken, whether or not it is used, by the next
        /// Save postfix; the SavePlayerData prefix also clears it.
        /// </summary>
        private static Snapshot? serialized;
        /// <summary>
        /// Awaits the server's reply. Each newer successful save replaces it, so the token of an
        /// older reply no longer matches.
        /// </summary>
        private static Snapshot? pending;
        /// <summary>
        /// Start of the next selection window in the sorted candidate list; it is taken modulo the
        /// current count, so it stays in range when the list shrinks.
        /// </summary>
        private static int cursor;
        /// <summary>
        /// Reward runs already confirmed for retiredPlayer in retiredWorld, read by WasRetired;
        /// emptied when a reply is accepted for another player or world.
        /// </summary>
        private static readonly HashSet<string> retiredRewards =
            new HashSet<string>(StringComparer.Ordinal);
        private static long retiredPlayer, retiredWorld;
        /// <summary>
        /// ZDOMan for which saved runs were fully gathered; it is compared by reference, so a new
        /// manager counts as not ready.
        /// </summary>
        private static ZDOMan? savedWorld;
        /// <summary>
        /// Run ids seen on the server's ZDOs; CanRetireDeath returns false for any run in this set.
        /// </summary>
        private static readonly HashSet<string> protectedRuns =
            new HashSet<string>(StringComparer.Ordinal);
        internal static string DeathKey(long world, string run)
        {
            // Example: world 42, run "abc" gives "melravex.ValheimEndgame.Deaths.42.abc".
            return DeathPrefix + world.ToString() + "." + run;
        }
        /// <summary>
        /// Hash of the ZDO string field that carries a run id.
        /// </summary>
        private static readonly int RunHash = "VE_Room_RunId".GetStableHashCode();
        internal static void ClearSavedRuns()
        {
            savedWorld = null;
            protectedRuns.Clear();
        }
        internal static void RememberSavedRun(ZDO @record)
        {
            string run = @record.GetString(RunHash, "");
            if (run.Length > 0)
            {
                protectedRuns.Add(run);
            }
        }
        /// <summary>
        /// Marks gathering as complete for the current ZDOMan; until then CanRetireDeath returns
        /// false for every run.
        /// </summary>
        internal static void SavedRunsReady()
        {
            savedWorld = ZDOMan.instance;
        }
        /// <summary>
        /// Keeps the protected set current after gathering: any non-empty run id written to a ZDO
        /// on the server, while savedWorld is the live ZDOMan, is protected too.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(string) })]
        private static void RunAssigned(int hash, string value)
        {
            if (hash == RunHash && value.Length > 0 &&
                ReferenceEquals(savedWorld, ZDOMan.instance) &&
                ZNet.instance != null && ZNet.instance.IsServer()) protectedRuns.Add(value);
        }
        /// <summary>
        /// Same rule for ZDOs received over the network: a deserialized ZDO that carries a run id
        /// protects that run on the server.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
        private static void RunReceived(ZDO __instance)
        {
            if (!ReferenceEquals(savedWorld, ZDOMan.instance) ||
                ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string run = __instance.GetString(RunHash, "");
            if (run.Length > 0) protectedRuns.Add(run);
        }
        /// <summary>
        /// True only when gathering has finished for the live ZDOMan and no ZDO seen has used this
        /// run id. Before SavedRunsReady, or after the manager is replaced, every run counts as not
        /// retirable.
        /// </summary>
        internal static bool CanRetireDeath(string run)
        {
            return savedWorld != null &&
                ReferenceEquals(savedWorld, ZDOMan.instance) &&
                !protectedRuns.Contains(run);
        }
        /// <summary>
        /// Drops both snapshots, the cursor and the retired-reward memory; the saved-run set is
        /// cleared only by ClearSavedRuns.
        /// </summary>
        internal static void Reset()
        {
            serialized = null;
            pending = null;
            cursor = 0;
            retiredRewards.Clear();
            retiredPlayer = 0L;
            retiredWorld = 0L;
        }
        /// <summary>
        /// Remembers only the player and world of the latest accepted reply, so any other pair
        /// gives false.
        /// </summary>
        internal static bool WasRetired(Player player, long world, string run)
        {
            return retiredPlayer == player.GetPlayerID() && retiredWorld == world &&
                retiredRewards.Contains(run);
        }
        /// <summary>
        /// Runs before the player data is written, so these keys are left out of the saved data. It
        /// also discards any snapshot left from an earlier write.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
        private static void RemoveObsolete(Player player)
        {
            serialized = null;
            foreach (string key in player.m_customData.Keys
                .Where(key => key == "melravex.ValheimEndgame.HighestCompletedTier" ||
                    key.StartsWith("melravex.ValheimEndgame.CompletedRun.", StringComparison.Ordinal) ||
                    key.StartsWith("melravex.ValheimEndgame.LeaderboardProgress.", StringComparison.Ordinal))
                .ToArray()) player.m_customData.Remove(key);
        }
        /// <summary>
        /// Classifies a death entry, or returns null if the entry is malformed or belongs to
        /// another world. The value must be a 32-digit hex GUID (format "N") and a count from 0 to
        /// 1000, joined by '|'. A key equal to DeathKey(world, run) gives "world:"+run. The bare
        /// prefix plus run, or the prefix plus "number:number" (for example "...Deaths.5:7"), gives
        /// "legacy:"+run. A key such as "...Deaths.41.&lt;run&gt;" while world is 42 splits into
        /// one part on ':' and yields null.
        /// </summary>
        private static string DeathToken(string key, string value, long world)
        {
            var parts = value.Split('|');
            Guid id;
            if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out id) ||
                !int.TryParse(parts[1], out int deaths) || deaths < 0 || deaths > 1000)
            {
                return null;
            }
            // The run id is the GUID text exactly as stored, so it compares directly with a key
            // built by DeathKey from that same text.
            string run = parts[0];
            if (key == DeathKey(world, run)) return "world:" + run;
            if (key == DeathPrefix + run) return "legacy:" + run;
            if (!key.StartsWith(DeathPrefix, StringComparison.Ordinal)) return null;
            var epoch = key.Substring(DeathPrefix.Length).Split(':');
            if (epoch.Length != 2 || !long.TryParse(epoch[0], out _) || !uint.TryParse(epoch[1], out _)) return null;
            return "legacy:" + run;
        }
        /// <summary>
        /// Runs after player data is serialized, and only for the local player while QuestService
        /// has a non-zero world. The request is prepared here but sent only by Saved.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
        private static void Serialized(PlayerProfile __instance, Player player)
        {
            QuestService service = QuestService.Instance;
            if (player != Player.m_localPlayer || service == null ||
                service.World == 0L) return;
            var snapshot = new Snapshot { Profile = __instance,
                Player = player.GetPlayerID(), World = service.World };
            var epoch = EncounterRewardCollection.Read(player, snapshot.World);
            // Only rewards marked Collected are offered, one entry per run.
            var rewards = epoch.Where(reward => reward.Collected)
                .Select(reward => reward.Run).Distinct().ToList();
            // Whole key/value pairs are kept so Apply can later check that a value has not
            // changed.
            var deaths = player.m_customData.Where(pair =>
                pair.Key.StartsWith(DeathPrefix, StringComparison.Ordinal) &&
                DeathToken(pair.Key, pair.Value, snapshot.World) != null)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            // Reward tokens and distinct death tokens carry different prefixes, so they never
            // collide. Sorting them ordinally keeps the window order the same on every save.
            var candidates = rewards.Select(run => "reward:" + run).Concat(
                deaths.Select(pair => DeathToken(pair.Key, pair.Value,
                    snapshot.World)).Distinct()).OrderBy(value => value, StringComparer.Ordinal).ToList();
            if (candidates.Count == 0) return;
            // Example: with 100 candidates and cursor 0, indexes 0–63 are selected and cursor
            // moves to 64. The next save selects 64–99, then wraps to 0–27, leaving cursor at 28.
            int start = cursor % candidates.Count;
            var selected = new HashSet<string>(Enumerable.Range(0,
                Math.Min(BatchSize, candidates.Count)).Select(index =>
                    candidates[(start + index) % candidates.Count]),
                StringComparer.Ordinal);
            cursor = (start + selected.Count) % candidates.Count;
            // A fresh token on each save lets Apply reject replies to older requests.
            snapshot.Request.Token = Guid.NewGuid().ToString("N");
            snapshot.Request.Rewards = rewards.Where(run => selected.Contains("reward:" + run)).ToList();
            snapshot.Request.Deaths = selected.Where(value =>
                !value.StartsWith("reward:", StringComparison.Ordinal)).ToList();
            // Several keys can share one legacy token, and all of them are kept for that token.
            snapshot.Deaths = deaths.Where(pair => selected.Contains(
                DeathToken(pair.Key, pair.Value, snapshot.World))).ToDictionary(
                pair => pair.Key, pair => pair.Value);
            serialized = snapshot;
        }
        /// <summary>
        /// Runs after the profile is written. The snapshot is taken and cleared first so it is
        /// never reused. It is sent only if the write succeeded and the profile, local player id
        /// and quest world still match the ones captured.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        private static void Saved(PlayerProfile __instance, bool __result)
        {
            Snapshot snapshot = serialized;
            serialized = null;
            if (!__result || snapshot == null || !ReferenceEquals(snapshot.Profile, __instance) ||
                Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != snapshot.Player ||
                QuestService.Instance?.World != snapshot.World) return;
            // Stored before the request goes out so Apply can match the reply against it.
            pending = snapshot;
            QuestService.Instance.ReconcilePlayerData(snapshot.Request);
        }
        /// <summary>
        /// Accepts a reply only for the pending snapshot's world, player and token, then clears
        /// pending so a repeated reply does nothing.
        /// </summary>
        internal static void Apply(Player player, long world, PlayerCleanupReply reply)
        {
            Snapshot snapshot = pending;
            if (snapshot == null || snapshot.World != world || snapshot.Player != player.GetPlayerID() ||
                snapshot.Request.Token != reply.Token) return;
            pending = null;
            // Only runs that were both requested and confirmed are retired; anything else in the
            // reply is ignored.
            var proven = new HashSet<string>(reply.Rewards.Intersect(
                snapshot.Request.Rewards), StringComparer.Ordinal);
            if (retiredPlayer != snapshot.Player || retiredWorld != world) retiredRewards.Clear();
            retiredPlayer = snapshot.Player;
            retiredWorld = world;
            retiredRewards.UnionWith(proven);
            EncounterRewardCollection.Retire(player, world, proven);
            var claims = new HashSet<string>(reply.Deaths.Intersect(
                snapshot.Request.Deaths), StringComparer.Ordinal);
            // A key is removed only if its token was confirmed and its value is still the one
            // captured; a count that changed after the snapshot stays for a later round.
            foreach (var record in snapshot.Deaths)
            {
                if (claims.Contains(DeathToken(record.Key, record.Value, world)) &&
                    player.m_customData.TryGetValue(record.Key, out var current) &&
                    current == record.Value) player.m_customData.Remove(record.Key);
            }
        }
    }
}
