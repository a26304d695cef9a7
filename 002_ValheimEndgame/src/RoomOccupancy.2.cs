/*
 * Lets a client ask the server which cleared rooms of its run currently hold no players, answered
 * as a bitmask. Register must run before Request or ReceiveRequest, since both send through the
 * shared rpc. The client pushes its altar ZDO to the server first, the server checks the sender
 * owns that ZDO and the run id matches, tests each cleared room's saved bounds for players and
 * replies to the sender alone. The reply is passed to the loaded run with the same network id.
 */
namespace ValheimEndgame;

using System.Collections;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class RoomOccupancy
{
    private const string Prefix = "VE_Room_";
    private static CustomRPC rpc;

    internal static void Register()
    {
        rpc = NetworkManager.Instance.AddRPC(
            "RoomOccupancy",
            ReceiveRequest,
            ReceiveReply);
    }

    internal static void Request(RoomRun run)
    {
        var server = ZRoutedRpc.instance.GetServerPeerID();
        // Forcing the ZDO to the server before the RPC lets the server read the client's latest
        // room and run values.
        ZDOMan.instance.ForceSendZDO(server, run.NetworkId);
        var package = new ZPackage();
        package.Write(run.NetworkId);
        package.Write(run.RunId);
        rpc.SendPackage(server, package);
    }

    private static IEnumerator ReceiveRequest(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
        var id = package.ReadZDOID();
        var run = package.ReadString();
        var data = ZDOMan.instance.GetZDO(id);
        // Requests from a non-owner, with an empty run id or a run id that no longer matches the
        // stored one are dropped without a reply.
        if (data == null || data.GetOwner() != sender || run.Length == 0 ||
            data.GetString(Prefix + "RunId", "") != run)
            yield break;
        // Never counts past the current room: ClearedRooms 5 with RoomIndex 2 gives min(5, 3) = 3
        // rooms checked.
        var clearedRooms = Mathf.Min(data.GetInt(Prefix + "ClearedRooms"),
            data.GetInt(Prefix + "RoomIndex") + 1);
        if (clearedRooms < 0 || clearedRooms > RoomLayout.MaximumRooms) yield break;
        var mask = 0;
        for (var index = 0; index < clearedRooms; ++index)
        {
            var bounds = RoomLayout.Bounds(data, index);
            // Bit i is set for room i only when its bounds were saved and it has no players; rooms
            // 0 and 2 empty gives mask 0b101 = 5.
            if (bounds.size != Vector3.zero && !RoomCleanup.HasPlayers(bounds)) mask |= 1 << index;
        }
        var reply = new ZPackage();
        reply.Write(id);
        reply.Write(run);
        reply.Write(mask);
        rpc.SendPackage(sender, reply);
    }

    private static IEnumerator ReceiveReply(long sender, ZPackage package)
    {
        // Only replies from the server peer are accepted.
        if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) yield break;
        var altar = package.ReadZDOID();
        var runId = package.ReadString();
        var mask = package.ReadInt();
        var run = RoomRun.Loaded.FirstOrDefault(candidate => candidate.NetworkId == altar);
        run?.ConfirmRoomOccupancy(runId, mask);
        yield break;
    }
}
