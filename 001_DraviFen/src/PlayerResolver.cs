using System.Linq;

namespace DraviFen
{
    /// <summary>
    /// Maps a routed RPC sender to its peer and player. The host itself has no peer: its sender id
    /// is ZNet.GetUID() and its player is the local player.
    /// </summary>
    internal static class PlayerResolver
    {
        internal static bool TryGetSenderPlayerId(long sender, out long playerId, out ZNetPeer peer)
        {
            playerId = 0L;
            peer = null;
            if (ZNet.instance == null)
            {
                return false;
            }
            if (sender == ZNet.GetUID())
            {
                playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                return playerId != 0L;
            }
            peer = FindPeerBySender(sender);
            return peer != null && TryGetPeerPlayerId(peer, out playerId);
        }

        internal static ZNetPeer FindPeerBySender(long sender) =>
            ZNet.instance == null ? null : ZNet.instance.GetPeers().FirstOrDefault(peer => peer.m_uid == sender);

        /// <summary>
        /// The player id stored on the peer's character ZDO. False until that ZDO has arrived.
        /// </summary>
        internal static bool TryGetPeerPlayerId(ZNetPeer peer, out long playerId)
        {
            ZDO character = peer == null || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            playerId = character == null ? 0L : character.GetLong(ZDOVars.s_playerID, 0L);
            return playerId != 0L;
        }

        internal static string SafeHostName(ZNetPeer peer) => peer?.m_hostName ?? "";

        internal static string DescribePeer(ZNetPeer peer) =>
            peer == null ? "the host" : peer.m_playerName + " (" + SafeHostName(peer) + ")";
    }
}
