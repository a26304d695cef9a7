/*
 * Keeps a per-world leaderboard of encounter completions and Uber boss kills. The server owns the
 * saved YAML file, and clients hold copies they receive over three RPCs. Ready() notices a new
 * ZNet instance or world UID and resets all cached state; only the server loads the file from
 * disk. On the server, Update refreshes player names every two seconds, saves pending changes and
 * pushes each newly seen player's own row to them; on clients it applies progress that arrived
 * before the local player existed. Clients report finished runs through EnsureRecorded, and the
 * server validates and counts each run once in Record before acknowledging it.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class LeaderboardService : MonoBehaviour
{
    /// <summary>
    /// rpc carries full-table requests and replies, and completionRpc carries run reports and their
    /// acknowledgements. progressRpc only has a client-side handler, so it carries personal rows
    /// from the server to clients.
    /// </summary>
    private CustomRPC rpc, completionRpc, progressRpc;
    private LeaderboardData data = new LeaderboardData();
    /// <summary>
    /// Holds run ids the server has confirmed, so EnsureRecorded stops resending them.
    /// </summary>
    private readonly HashSet<string> acknowledged = new HashSet<string>();
    /// <summary>
    /// Maps each run id to the unscaled time it was last sent, limiting retries to one every 2
    /// seconds. An acknowledgement is accepted only while its run is still in this map.
    /// </summary>
    private readonly Dictionary<string, float> requests = new Dictionary<string, float>();
    /// <summary>
    /// Last accepted time per sender for leaderboard and completion requests, kept separately per
    /// RPC. Each sender is served at most once every 0.5 seconds on each.
    /// </summary>
    private readonly Dictionary<long, float> rateLimits = new Dictionary<long, float>(), completionRateLimits = new Dictionary<long, float>();
    /// <summary>
    /// Maps peer uid to the player id whose progress was last sent to it, so a peer that switches
    /// character gets its row again.
    /// </summary>
    private readonly Dictionary<long, long> initializedPeers = new Dictionary<long, long>();
    private string path = "";
    private ZNet network;
    private long world;
    private bool loaded, dirty;
    /// <summary>
    /// Latest personal row from the server, held until a local player exists to apply it to.
    /// </summary>
    private LeaderboardPlayer pendingProgress;
    /// <summary>
    /// Combined completion and kill total that last triggered a quest refresh, so an unchanged
    /// total does not trigger another.
    /// </summary>
    private long appliedTotal;
    /// <summary>
    /// nextRoster is when the next server roster pass may run. requestPendingUntil blocks new
    /// client requests until a reply arrives or 5 seconds pass.
    /// </summary>
    private float nextRoster, requestPendingUntil;
    internal static LeaderboardService Instance { get; private set; }
    internal string Status { get; private set; } = "Waiting for server leaderboard.";
    /// <summary>
    /// On clients, each reply replaces this list as a whole.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<LeaderboardPlayer> Players => data.Players;
    internal int Revision { get; private set; }

    private void Awake()
    {
        Instance = this;
        rpc = NetworkManager.Instance.AddRPC("Leaderboard", ReceiveRequest, ReceiveReply);
        completionRpc = NetworkManager.Instance.AddRPC("EncounterCompletion", ReceiveCompletion, ReceiveAcknowledgement);
        progressRpc = NetworkManager.Instance.AddRPC("PersonalProgress", null, ReceiveProgress);
    }

    /// <summary>
    /// Reports whether data belongs to the current session and world, comparing both the ZNet
    /// instance and the world UID. For example, world UID 12345 maps to leaderboard-12345.yaml.
    /// Clients skip the file and wait for server data. If Load throws, loaded stays false, but
    /// network and world are already stored, so later calls return false without retrying until the
    /// session or world changes.
    /// </summary>
    private bool Ready()
    {
        ZNet instance = ZNet.instance;
        if (instance == null || instance.GetWorld() == null) return false;
        long current = instance.GetWorldUID();
        if (network == instance && world == current) return loaded;
        network = instance;
        world = current;
        data = new LeaderboardData();
        acknowledged.Clear();
        requests.Clear();
        rateLimits.Clear();
        completionRateLimits.Clear();
        initializedPeers.Clear();
        loaded = false;
        dirty = false;
        pendingProgress = null;
        appliedTotal = 0L;
        nextRoster = 0f;
        requestPendingUntil = 0f;
        // Lets readers redraw the now-empty state.
        Revision++;
        Status = "Waiting for server leaderboard.";
        path = Path.Combine(Paths.BepInExRootPath, "data", "ValheimEndgame", "leaderboard-" + current + ".yaml");
        try
        {
            if (instance.IsServer())
            {
                data = LeaderboardData.Load(path);
                Status = "";
            }
            loaded = true;
        }
        catch (Exception exception) { Error(exception); }
        return loaded;
    }

    private void Update()
    {
        if (ZNet.instance == null)
        {
            // Clearing network makes the next session reinitialize even if it uses the same world
            // UID.
            network = null;
            loaded = false;
            return;
        }
        if (!Ready()) return;
        if (!network.IsServer())
        {
            // Player data may arrive before the object created on local join.
            if (pendingProgress != null && Player.m_localPlayer != null)
            {
                ApplyProgress(pendingProgress);
                pendingProgress = null;
            }
            return;
        }
        if (Time.unscaledTime < nextRoster) return;
        nextRoster = Time.unscaledTime + 2f;
        // Peers whose player id cannot be resolved yet are skipped until their character exists.
        ZNetPeer[] peers = network.GetPeers().Where(p => p.IsReady() && PlayerId(p) != 0L).ToArray();
        // Forgets peers that are gone, so any later peer with that uid is treated as new.
        foreach (long id in initializedPeers.Keys.Where(id => !peers.Any(p => p.m_uid == id)).ToArray())
            initializedPeers.Remove(id);
        foreach (ZNetPeer peer in peers) Remember(PlayerId(peer), peer.m_playerName);
        // The server's own local player, when there is one, is recorded as well.
        if (Player.m_localPlayer != null) Remember(Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName());
        if (dirty)
        {
            // A failed save leaves dirty set, so the next pass retries it. Progress is pushed only
            // when nothing is left unsaved, so clients never receive rows that are not on disk.
            try { data.Save(path); dirty = false; Status = ""; Revision++; }
            catch (Exception exception) { Error(exception); }
        }
        // New clients need their own progress before reaching an encounter.
        if (!dirty) foreach (ZNetPeer peer in peers)
                if (!initializedPeers.TryGetValue(peer.m_uid, out long id) || id != PlayerId(peer))
                    { SendProgress(peer); initializedPeers[peer.m_uid] = PlayerId(peer); }
        // On a hosting server, this refreshes quests when the host's own totals change.
        ApplyLocalProgress();
    }

    /// <summary>
    /// Finds or adds a row and marks data dirty for a new player or a rename; an empty name never
    /// overwrites a stored one. Id 0 returns a detached row that is never stored, so changes to it
    /// are lost.
    /// </summary>
    private LeaderboardPlayer Remember(long id, string name)
    {
        LeaderboardPlayer player = data.Players.FirstOrDefault(p => p.Id == id);
        if (id == 0L) return new LeaderboardPlayer();
        if (player == null)
        {
            player = new LeaderboardPlayer { Id = id, Name = name };
            data.Players.Add(player);
            dirty = true;
        }
        else if (!string.IsNullOrEmpty(name) && player.Name != name)
        {
            player.Name = name;
            dirty = true;
        }
        return player;
    }

    internal void RequestLeaderboard()
    {
        // Client-only. Allows one request in flight, released by a reply or after 5 seconds.
        if (!Ready() || network.IsServer() || ZRoutedRpc.instance == null || Time.unscaledTime < requestPendingUntil) return;
        requestPendingUntil = Time.unscaledTime + 5f;
        rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), new ZPackage());
    }

    /// <summary>
    /// Returns true only once the run counts. The server records it directly; a client keeps
    /// reporting until acknowledged. Force-sending the altar ZDO first gives the server current
    /// room state to validate against.
    /// </summary>
    internal bool EnsureRecorded(ZDOID altar, string run)
    {
        if (!Ready() || string.IsNullOrEmpty(run)) return false;
        if (acknowledged.Contains(run)) return true;
        if (network.IsServer()) return Record(altar, run);
        if (ZRoutedRpc.instance == null) return false;
        // Retry slowly while waiting for the server ZDO and acknowledgement.
        if (!requests.TryGetValue(run, out float requested) || Time.unscaledTime - requested >= 2f)
        {
            requests[run] = Time.unscaledTime;
            ZDOMan.instance.ForceSendZDO(ZRoutedRpc.instance.GetServerPeerID(), altar);
            ZPackage package = new ZPackage();
            package.Write(altar);
            package.Write(run);
            completionRpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), package);
        }
        return false;
    }

    /// <summary>
    /// Accepts only 32-hex-digit GUIDs. An already recorded run returns true, so a repeated report
    /// is acknowledged again rather than counted twice.
    /// </summary>
    private bool Record(ZDOID altar, string run)
    {
        if (!Guid.TryParseExact(run, "N", out _)) return false;
        // Once recorded, a run cannot count again.
        if (data.CompletedRuns.Contains(run)) return true;
        ZDO room = ZDOMan.instance.GetZDO(altar);
        if (room == null || room.GetString("VE_Room_RunId", "") != run ||
            room.GetLong("VE_Room_CompletedAt", 0L) == 0L) return false;
        GameObject prefab = ZNetScene.instance.GetPrefab(room.GetPrefab());
        int location = room.GetInt(ZDOVars.s_location, 0);
        ZDO originAltar = EncounterController.IsController(room) ?
            ZDOMan.instance.GetZDO(room.GetZDOID("VE_SourceAltar")) : null;
        // The room is accepted if it is a controller whose source altar points back to it, or else
        // a location proxy placed at MWL_MapRoom1.
        if (!(originAltar != null && EncounterController.IsAltar(originAltar) &&
              originAltar.GetZDOID("VE_EncounterController") == room.m_uid) &&
            (prefab == null || prefab.GetComponent<LocationProxy>() == null ||
             location != "MWL_MapRoom1".GetStableHashCode())) return false;
        int tier = room.GetInt("VE_Room_Tier", 0);
        if (room.GetString("VE_Room_CompletionPlayers", "").Length == 0 ||
            tier < 1 || tier > 15) return false;
        var instance = Yaml.CompatibleReader.Deserialize<EncounterDefinition>(room.GetString("VE_Room_Definition", ""));
        var topWave = instance.Waves.LastOrDefault();
        // The boss is the first entry of the last wave that UberBossCatalog recognizes. If none is
        // found, the name is empty and no kill is counted.
        string boss = topWave?.Select(entry => UberBossCatalog.Find(entry.Prefab))
            .FirstOrDefault(entry => entry != null)?.Prefab ?? "";
        List<EncounterMember> members = EncounterParty.ReadCompletion(room);
        // Quest rewards and completion are recorded before the leaderboard counts. If either
        // fails, nothing is counted here and the client keeps retrying.
        if (QuestService.Instance?.RecordEncounterRewards(room, run, members) != true) return false;
        if (QuestService.Instance?.RecordCompletion(members, tier) != true) return false;
        // Snapshots each member's old tier count and kill count for rollback. For example, tier 3
        // with 4 completions and 0 kills stores (4, 0), which becomes 5 and 1 on success. On
        // failure, 4 is restored and the boss key is removed.
        var before = members.Select(m => Remember(m.Id, m.Name))
            .ToDictionary(player => player, player => (player.Completions[tier-1],
                player.UberKills.TryGetValue(boss, out long kills) ? kills : 0L));
        try
        {
            foreach (var progress in before)
            {
                // checked turns an overflow into an exception, which takes the rollback path.
                progress.Key.Completions[tier-1] = checked(progress.Value.Item1 + 1);
                if (boss.Length > 0) progress.Key.UberKills[boss] = checked(progress.Value.Item2 + 1);
            }
            data.CompletedRuns.Add(run);
            // Saves inline, so the counts and CompletedRuns are persisted together.
            data.Save(path);
            dirty = false;
            Status = "";
            Revision++;
        }
        catch (Exception exception)
        {
            foreach (var progress in before)
            {
                progress.Key.Completions[tier-1] = progress.Value.Item1;
                if (progress.Value.Item2 == 0L) progress.Key.UberKills.Remove(boss);
                else progress.Key.UberKills[boss] = progress.Value.Item2;
            }
            data.CompletedRuns.Remove(run);
            Error(exception);
            return false;
        }
        // Only members who are currently connected receive their updated rows.
        foreach (ZNetPeer peer in network.GetPeers().Where(p => p.IsReady() && members.Any(m => m.Id == PlayerId(p))))
            SendProgress(peer);
        ApplyLocalProgress();
        return true;
    }

    /// <summary>
    /// Writes the count, then (prefab, kills) pairs, in the order ReadUberKills expects.
    /// </summary>
    private static void WriteUberKills(ZPackage package, LeaderboardPlayer player)
    {
        package.Write(player.UberKills.Count);
        foreach (KeyValuePair<string, long> kill in player.UberKills)
        {
            package.Write(kill.Key);
            package.Write(kill.Value);
        }
    }

    private static void ReadUberKills(ZPackage package, LeaderboardPlayer player)
    {
        int count = package.ReadInt();
        // Rejects more than 100 entries, empty names, negative counts and duplicates; the
        // exception abandons the whole package.
        if (count < 0 || count > 100) throw new InvalidDataException("Invalid Uber kill record count.");
        for (int index = 0; index < count; index++)
        {
            string prefab = package.ReadString();
            long value = package.ReadLong();
            if (prefab.Length == 0 || value < 0L || player.UberKills.ContainsKey(prefab))
                throw new InvalidDataException("Invalid Uber kill record.");
            player.UberKills.Add(prefab, value);
        }
    }

    private IEnumerator ReceiveRequest(long sender, ZPackage package)
    {
        // Only ready peers are answered. The reply is the status, the row count, then per row the
        // id, name, every Completions value and the Uber kills.
        if (Ready() && network.IsServer() && network.GetPeers().Any(p => p.IsReady() && p.m_uid == sender) &&
            (!rateLimits.TryGetValue(sender, out float last) || Time.unscaledTime - last >= 0.5f))
        {
            rateLimits[sender] = Time.unscaledTime;
            try
            {
                ZPackage response = new ZPackage();
                response.Write(Status);
                response.Write(data.Players.Count);
                foreach (LeaderboardPlayer player in data.Players)
                {
                    response.Write(player.Id);
                    response.Write(player.Name);
                    foreach (long completions in player.Completions) response.Write(completions);
                    WriteUberKills(response, player);
                }
                rpc.SendPackage(sender, response);
            }
            catch (Exception exception) { Debug.LogWarning("[Valheim Endgame] Leaderboard request rejected: " + exception.Message); }
        }
        yield break;
    }

    private IEnumerator ReceiveReply(long sender, ZPackage package)
    {
        if (Ready() && !network.IsServer() && ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID())
        {
            try
            {
                string state = package.ReadString();
                int rows = package.ReadInt();
                // Exactly 15 completion values are read per row, matching the tier range Record
                // accepts.
                if (rows < 0 || rows > 100000) throw new InvalidDataException("Invalid leaderboard row count.");
                var players = new List<LeaderboardPlayer>();
                for (int index = 0; index < rows; index++)
                {
                    var player = new LeaderboardPlayer { Id = package.ReadLong(), Name = package.ReadString() };
                    for (int tier = 0; tier < 15; tier++)
                    {
                        player.Completions[tier] = package.ReadLong();
                        if (player.Completions[tier] < 0L) throw new InvalidDataException("Invalid completion count.");
                    }
                    ReadUberKills(package, player);
                    players.Add(player);
                }
                // The table is replaced only after the whole package has parsed, so a bad reply
                // keeps the previous table.
                data.Players = players;
                Status = state;
                Revision++;
                // Lets the next request go out immediately.
                requestPendingUntil = 0f;
            }
            catch (Exception exception) { Error(exception); }
        }
        yield break;
    }

    private IEnumerator ReceiveCompletion(long sender, ZPackage package)
    {
        if (Ready() && network.IsServer() && network.GetPeers().Any(p => p.IsReady() && p.m_uid == sender) &&
            (!completionRateLimits.TryGetValue(sender, out float last) || Time.unscaledTime - last >= 0.5f))
        {
            completionRateLimits[sender] = Time.unscaledTime;
            try
            {
                ZDOID altar = package.ReadZDOID();
                string run = package.ReadString();
                // Acknowledges only when Record returns true. Otherwise the client retries on its
                // 2-second timer, which this 0.5-second limit also gates.
                if (Record(altar, run))
                {
                    ZPackage response = new ZPackage();
                    response.Write(run);
                    completionRpc.SendPackage(sender, response);
                }
            }
            catch (Exception exception) { Debug.LogWarning("[Valheim Endgame] Completion request rejected: " + exception.Message); }
        }
        yield break;
    }

    private IEnumerator ReceiveAcknowledgement(long sender, ZPackage package)
    {
        if (FromServer(sender))
        {
            // Acknowledgements for runs with no pending request are ignored.
            try { string run = package.ReadString(); if (requests.Remove(run)) acknowledged.Add(run); }
            catch (Exception exception) { Error(exception); }
        }
        yield break;
    }

    private bool FromServer(long sender) =>
        Ready() && !network.IsServer() && ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();

    /// <summary>
    /// Prefers the player id stored on the peer's character ZDO. Falls back to the peer's
    /// m_playerID when that ZDO is missing or the id is zero.
    /// </summary>
    private static long PlayerId(ZNetPeer peer) =>
        ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) is long id && id != 0L ?
        id : peer.m_playerID;

    /// <summary>
    /// Same row layout as a leaderboard reply, without the name.
    /// </summary>
    private void SendProgress(ZNetPeer peer)
    {
        LeaderboardPlayer row = data.Players.FirstOrDefault(p => p.Id == PlayerId(peer));
        if (row == null) return;
        ZPackage package = new ZPackage();
        package.Write(row.Id);
        foreach (long completions in row.Completions) package.Write(completions);
        WriteUberKills(package, row);
        progressRpc.SendPackage(peer.m_uid, package);
    }

    private IEnumerator ReceiveProgress(long sender, ZPackage package)
    {
        if (FromServer(sender))
        {
            try
            {
                var row = new LeaderboardPlayer { Id = package.ReadLong() };
                for (int tier = 0; tier < 15; tier++)
                {
                    row.Completions[tier] = package.ReadLong();
                    if (row.Completions[tier] < 0L) throw new InvalidDataException("Invalid completion count.");
                }
                ReadUberKills(package, row);
                // Stored rather than applied because the local player may not exist yet; Update
                // applies it. Only the latest row is kept.
                pendingProgress = row;
            }
            catch (Exception exception) { Error(exception); }
        }
        yield break;
    }

    private void ApplyLocalProgress()
    {
        if (Player.m_localPlayer == null) return;
        LeaderboardPlayer row = data.Players.FirstOrDefault(p => p.Id == Player.m_localPlayer.GetPlayerID());
        if (row != null) ApplyProgress(row);
    }

    /// <summary>
    /// Ignores rows for other players. For example, 3 completions plus 2 kills gives 5: the quest
    /// refresh fires once, later rows totalling 5 do nothing, and a total of 0 never fires.
    /// </summary>
    private void ApplyProgress(LeaderboardPlayer row)
    {
        Player player = Player.m_localPlayer;
        if (player == null || row.Id != player.GetPlayerID()) return;
        long total = row.Total + row.UberKills.Values.Sum();
        if (total == 0L || total == appliedTotal) return;
        appliedTotal = total;
        QuestService.Instance?.Request();
    }

    private void Error(Exception exception)
    {
        // Replaces the user-facing status with a generic message; the details go to the log.
        Status = "Leaderboard unavailable. Check the server log.";
        Debug.LogError("[Valheim Endgame] Leaderboard: " + exception);
        Revision++;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
