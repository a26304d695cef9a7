/*
 * Keeps the server's list of Free Build Ward builders in a YAML-style file and tells each
 * connected client whether it is on that list. On the server, Update polls the file's write time
 * every two seconds, and Load rebuilds the Granted set, which is left empty after any failure.
 * Refresh and Send then push a bool over a named RPC only when a peer's value changes, tracked per
 * peer in Sent. Clients register that RPC on each connection and store the value in
 * LocalPermitted. Under a non-Steam backend, an account counts only after its PlayFab
 * authentication succeeds. A server console command lists ward objects and their older per-ward
 * builder strings.
 */
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DraviFen
{
    internal static class FreeBuildBuilders
    {
        internal const string FileName = "FreeBuildBuilders.yml";
        private const string PermissionRpc = "Braterel_FreeBuildPermission";
        /// <summary>
        /// ZDO string key that holds each ward's older comma-separated builder list. Here only the
        /// listing command reads it.
        /// </summary>
        private const string LegacyBuilders = "Braterel_FreeBuildAccounts";
        private const float PollSeconds = 2f;
        /// <summary>
        /// Written on a dedicated server when the file is missing. Its only uncommented line parses
        /// as an empty list.
        /// </summary>
        private const string Template =
            "# Free Build Ward builders. The server reads this file at startup and within 2 seconds of each change.\n" +
            "# A listed player builds without materials and can fly inside every active Free Build Ward.\n" +
            "# List one Steam ID (SteamID64, or Steam_<SteamID64>) per line. A comment after # is only a note.\n" +
            "# Remove a line to revoke access. If the file is invalid, no player is a builder.\n" +
            "#\n" +
            "# builders:\n" +
            "#   - 76561198000000000  # Sigrun\n" +
            "builders: []\n";

        /// <summary>
        /// Set on ZNet.Awake and empty before that.
        /// </summary>
        private static string _path = "";
        /// <summary>
        /// Write time of the file at its last load, or DateTime.MinValue while the file was
        /// missing. A different value triggers a reload.
        /// </summary>
        private static DateTime _writeTime;
        private static bool _loaded;
        /// <summary>
        /// The Time.unscaledTime at which the next poll may run.
        /// </summary>
        private static float _nextPoll;
        /// <summary>
        /// Client-side value last received from the server. It is false until then and is reset on
        /// each new connection.
        /// </summary>
        internal static bool LocalPermitted { get; private set; }
        /// <summary>
        /// Server-side builder accounts in the form Steam_ plus the parsed number, rebuilt on each
        /// load.
        /// </summary>
        private static readonly HashSet<string> Granted = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Last permission value sent to each peer. A peer missing from this map counts as denied.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, bool> Sent = new Dictionary<ZNetPeer, bool>();
        /// <summary>
        /// Account strings whose PlayFab authentication succeeded on this server during the
        /// session.
        /// </summary>
        private static readonly HashSet<string> VerifiedPlayFab = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Clears all per-session state whenever a ZNet starts, so nothing carries over between
        /// sessions, and places the file in the BepInEx config folder.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class ResetSession
        {
            private static void Postfix()
            {
                LocalPermitted = false;
                Sent.Clear();
                VerifiedPlayFab.Clear();
                _loaded = false;
                Granted.Clear();
                _writeTime = default(DateTime);
                _nextPoll = 0f;
                _path = Path.Combine(Paths.ConfigPath, FileName);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class RegisterPermission
        {
            /// <summary>
            /// Client only. Each new server connection first resets the permission, then registers
            /// the handler that stores whatever the server sends.
            /// </summary>
            private static void Postfix(ZNetPeer peer)
            {
                if (ZNet.instance.IsServer())
                {
                    return;
                }

                LocalPermitted = false;
                peer.m_rpc.Register<bool>(PermissionRpc, delegate(ZRpc rpc, bool permitted)
                {
                    LocalPermitted = permitted;
                    DraviFenPlugin.Log.LogInfo(
                        "Free Build Ward: server " + (permitted ? "granted" : "removed") + " builder permission.");
                });
            }
        }

        /// <summary>
        /// On the server, sends a joining peer its permission once its peer info has arrived and it
        /// is ready. Sent keeps this from repeating for the same peer.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class SendOnJoin
        {
            private static void Postfix(ZRpc rpc)
            {
                if (!ZNet.instance.IsServer())
                {
                    return;
                }
                ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                if (peer != null && peer.IsReady() && !Sent.ContainsKey(peer))
                {
                    Send(peer);
                }
            }
        }

        /// <summary>
        /// Removes the peer's record and its PlayFab verification, so a reconnecting crossplay
        /// player is denied until authenticated again.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class ForgetPeer
        {
            private static void Postfix(ZNetPeer peer)
            {
                Sent.Remove(peer);
                VerifiedPlayFab.Remove(PeerAccount(peer));
            }
        }

        [HarmonyPatch(typeof(PlayFabManager), nameof(PlayFabManager.CheckIfUserAuthenticated))]
        private static class VerifyCrossplayAccount
        {
            /// <summary>
            /// Appends a callback after the game's own. On the server, a successful authentication
            /// records the account string and resends permission to every ready peer with that
            /// account; a failure changes nothing.
            /// </summary>
            private static void Prefix(Splatform.PlatformUserID platformUserId,
                ref Action<bool> resultCallback)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                string account = platformUserId.ToString();
                resultCallback = (Action<bool>)Delegate.Combine(resultCallback, new Action<bool>(delegate(bool authenticated)
                {
                    if (!authenticated || ZNet.instance == null)
                    {
                        return;
                    }
                    VerifiedPlayFab.Add(account);
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    {
                        if (peer.IsReady() && PeerAccount(peer) == account)
                        {
                            Send(peer);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Runs on the server only, at most once per two seconds of real time. The file is reloaded
        /// on the first poll and whenever its write time changes, including when it appears or is
        /// removed.
        /// </summary>
        internal static void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                Time.unscaledTime < _nextPoll)
            {
                return;
            }
            _nextPoll = Time.unscaledTime + PollSeconds;

            DateTime seen = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
            if (_loaded && seen == _writeTime)
            {
                return;
            }
            // The write time is stored before Load, which may overwrite it with the time of a
            // template it has just created.
            _loaded = true;
            _writeTime = seen;
            Load();
            Refresh();
        }

        private static void Load()
        {
            // Cleared first, so every early return below leaves no builders.
            Granted.Clear();
            if (!File.Exists(_path))
            {
                // Only a dedicated server creates the template. A hosting player without the file
                // simply has no builders.
                if (!ZNet.instance.IsDedicated())
                {
                    return;
                }
                File.WriteAllText(_path, Template);
                // Recording the new file's write time keeps the next poll from reloading it.
                _writeTime = File.GetLastWriteTimeUtc(_path);
                DraviFenPlugin.Log.LogInfo(
                    "Free Build Ward: created " + _path + " with no builders.");
                return;
            }

            string text;
            try
            {
                text = File.ReadAllText(_path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                DraviFenPlugin.Log.LogError(
                    "Free Build Ward: cannot read " + _path + ". No player is a builder. " + e.Message);
                return;
            }

            List<string> accounts;
            string error;
            if (!TryParse(text, out accounts, out error))
            {
                DraviFenPlugin.Log.LogError(
                    "Free Build Ward: " + FileName + " " + error + " No player is a builder until the file is fixed.");
                return;
            }
            // Duplicates are kept once and only warned about. Because accounts are normalized,
            // Steam_ plus an ID and the bare ID count as the same account.
            foreach (string account in accounts)
            {
                if (!Granted.Add(account))
                {
                    DraviFenPlugin.Log.LogWarning(
                        "Free Build Ward: " + account + " is listed more than once in " + FileName + ".");
                }
            }
            DraviFenPlugin.Log.LogInfo(
                "Free Build Ward: read " + FileName + ": " + Granted.Count + " builder accounts.");
        }

        /// <summary>
        /// Accepts a small YAML subset. The first non-blank line must be builders: with no leading
        /// space, followed by nothing or by []. Every later line must be a dash entry. Anything
        /// else fails the whole file with a message naming the offending line: an indented "
        /// builders:" fails for its leading space, and builders: [] followed by an entry fails at
        /// that entry.
        /// </summary>
        private static bool TryParse(string text, out List<string> accounts, out string error)
        {
            accounts = new List<string>();
            error = "";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            bool headed = false;
            bool empty = false;
            for (int i = 0; i < lines.Length; i++)
            {
                int number = i + 1;
                string line = StripComment(lines[i]).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (!headed)
                {
                    if (lines[i].StartsWith(" ", StringComparison.Ordinal) ||
                        !line.StartsWith("builders:", StringComparison.Ordinal))
                    {
                        error = "line " + number + ": expected \"builders:\".";
                        return false;
                    }
                    string inline = line.Substring("builders:".Length).Trim();
                    if (inline == "[]")
                    {
                        empty = true;
                    }
                    else if (inline.Length > 0)
                    {
                        error = "line " + number + ": write each Steam ID on its own \"- \" line.";
                        return false;
                    }
                    headed = true;
                    continue;
                }
                if (empty)
                {
                    error = "line " + number + ": \"builders: []\" cannot have entries. Remove \"[]\".";
                    return false;
                }
                string account;
                // The text after "- " may be quoted, so a quoted Steam_ form unquotes to the same
                // account as the bare digits.
                if (!line.StartsWith("- ", StringComparison.Ordinal) ||
                    !TryAccount(Unquote(line.Substring(2).Trim()), out account))
                {
                    error = "line " + number + ": expected \"- <SteamID64>\", found \"" + line + "\".";
                    return false;
                }
                accounts.Add(account);
            }
            if (!headed)
            {
                error = "has no \"builders:\" key.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Strips one pair of matching single or double quotes around the whole value and trims
        /// inside them. Mismatched or lone quotes leave the value as it is.
        /// </summary>
        private static string Unquote(string value)
        {
            if (value.Length >= 2 &&
                (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                return value.Substring(1, value.Length - 2).Trim();
            }
            return value;
        }

        /// <summary>
        /// Cuts the line at the first # outside quotes that starts the line or follows whitespace.
        /// So a#b is kept whole, and a # inside quotes is treated as text. An unclosed quote keeps
        /// the rest of the line.
        /// </summary>
        private static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    continue;
                }
                if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '#' && (i == 0 || Char.IsWhiteSpace(line[i - 1])))
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }

        /// <summary>
        /// After one optional Steam_ prefix, accepts 17 characters that parse as a nonzero unsigned
        /// 64-bit number, then rebuilds the account as Steam_ plus the parsed value. A leading zero
        /// is therefore dropped: a 0 followed by 16 digits yields Steam_ with 16 digits.
        /// </summary>
        private static bool TryAccount(string text, out string account)
        {
            account = "";
            if (text.StartsWith("Steam_", StringComparison.Ordinal))
            {
                text = text.Substring("Steam_".Length);
            }
            ulong id;
            if (text.Length != 17 || !UInt64.TryParse(text, out id) || id == 0)
            {
                return false;
            }
            account = "Steam_" + id;
            return true;
        }

        /// <summary>
        /// Builds the string that is compared against Granted and VerifiedPlayFab. Under
        /// Steamworks, the peer's host name is taken as a Steam user ID; otherwise it is parsed as
        /// a full platform user ID. An empty or invalid ID yields an empty string, which no parsed
        /// entry can match.
        /// </summary>
        private static string PeerAccount(ZNetPeer peer)
        {
            string id = PlayerResolver.SafeHostName(peer);
            if (id.Length == 0)
            {
                return "";
            }
            Splatform.PlatformUserID account = ZNet.m_onlineBackend == OnlineBackendType.Steamworks
                ? new Splatform.PlatformUserID(new Splatform.Platform("Steam"), id)
                : new Splatform.PlatformUserID(id);
            return account.IsValid ? account.ToString() : "";
        }

        /// <summary>
        /// Prunes Sent of peers that are no longer connected, then re-evaluates every ready peer.
        /// Send transmits only changes.
        /// </summary>
        private static void Refresh()
        {
            foreach (ZNetPeer gone in Sent.Keys.Where(peer => !ZNet.instance.GetPeers().Contains(peer)).ToList())
            {
                Sent.Remove(gone);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady())
                {
                    Send(peer);
                }
            }
        }

        /// <summary>
        /// Steamworks peers qualify by their account alone, while other backends also need a
        /// verified PlayFab login. The RPC goes out only when the value differs from the last one
        /// sent, and an unsent peer counts as false. So a denied newcomer gets no message and keeps
        /// the false its client set on connection.
        /// </summary>
        private static void Send(ZNetPeer peer)
        {
            string account = PeerAccount(peer);
            bool permitted = (ZNet.m_onlineBackend == OnlineBackendType.Steamworks ||
                VerifiedPlayFab.Contains(account)) && Granted.Contains(account);
            bool old;
            bool previous = Sent.TryGetValue(peer, out old) && old;
            Sent[peer] = permitted;
            if (previous == permitted)
            {
                return;
            }
            peer.m_rpc.Invoke(PermissionRpc, permitted);
            DraviFenPlugin.Log.LogInfo(
                "Free Build Ward: sent permission " + (permitted ? "granted" : "denied") + " to " +
                PlayerResolver.DescribePeer(peer) + ".");
        }

        /// <summary>
        /// Server console command that reports every ward object in the world with its rounded
        /// position, whether it is enabled, and its older per-ward builder list. Display names come
        /// from the world's player history where known.
        /// </summary>
        internal static void RegisterCommand()
        {
            new Terminal.ConsoleCommand(
                "freebuildwards",
                "Server: list every Free Build Ward and the per-ward builder accounts saved before " +
                FileName + ". Those accounts grant nothing.",
                delegate(Terminal.ConsoleEventArgs args)
                {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                {
                    args.Context.AddString("Run freebuildwards on the server console.");
                    return;
                }
                var wards = new List<ZDO>();
                int cursor = 0;
                // The iterative search returns false until it has walked all ZDOs, so the empty
                // loop runs it to completion.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("BraterelFreeBuildWard", wards, ref cursor))
                {
                }
                // Grouping by ID string tolerates repeated history entries, and the last display
                // name for each ID wins.
                var names = ZNet.World.m_playerHistory
                    .GroupBy(user => user.m_id.ToString())
                    .ToDictionary(group => group.Key, group => group.Last().m_displayName);
                Print(args, "Free Build Wards: " + wards.Count + ". Builders now come only from " + FileName + ".");
                foreach (ZDO ward in wards)
                {
                    Vector3 where = ward.GetPosition();
                    string accounts = String.Join(", ",
                        ward.GetString(LegacyBuilders, "")
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(account =>
                        {
                            string name;
                            return names.TryGetValue(account, out name) ? account + " (" + name + ")" : account;
                        }));
                    Print(args, "  " + ward.m_uid + " at " + where.x.ToString("0") + "," +
                        where.y.ToString("0") + "," + where.z.ToString("0") + " " +
                        (ward.GetBool(ZDOVars.s_enabled, false) ? "active" : "inactive") +
                        "; old per-ward builders: " + (accounts.Length > 0 ? accounts : "none"));
                }
                },
                false, false, false, false, false, false, null, false, false, true);
        }

        /// <summary>
        /// Writes each line both to the console that ran the command and to the plugin log.
        /// </summary>
        private static void Print(Terminal.ConsoleEventArgs args, string line)
        {
            args.Context.AddString(line);
            DraviFenPlugin.Log.LogInfo(line);
        }

    }
}
