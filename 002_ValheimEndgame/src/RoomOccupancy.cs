/*
 * Lets a client ask the server which of a run's rooms are empty. Request force-sends the altar
 * record to the server, then sends its ID and run ID. The server checks that the sender owns the
 * altar and that the run ID matches, then replies with a bitmask. Replies are accepted only from
 * the server and go to the loaded run with that altar ID.
 */
using System.Collections;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>
/// Lets the server report which of a run's rooms currently hold no players.
/// </summary>
internal static class RoomOccupancy
{
  private const string Prefix = "VE_Room_";
  private static CustomRPC rpc;

  internal static void Register() =>
    rpc = NetworkManager.Instance.AddRPC("RoomOccupancy", ReceiveRequest, ReceiveReply);

  internal static void Request(RoomRun run)
  {
    long server = ZRoutedRpc.instance.GetServerPeerID();
    ZDOMan.instance.ForceSendZDO(server, run.NetworkId);
    ZPackage package = new();
    package.Write(run.NetworkId);
    package.Write(run.RunId);
    rpc.SendPackage(server, package);
  }

  private static IEnumerator ReceiveRequest(long sender, ZPackage package)
  {
    if (ZNet.instance == null || !ZNet.instance.IsServer())
      yield break;
    ZDOID altar = package.ReadZDOID();
    string runId = package.ReadString();
    ZDO record = ZDOMan.instance.GetZDO(altar);
    if (record == null || record.GetOwner() != sender || runId.Length == 0 || record.GetString(Prefix + "RunId", "") != runId)
      yield break;
    // The number of rooms checked is the lesser of cleared rooms and current index plus one; for
    // example, 5 cleared at index 2 checks 3 rooms. Counts outside 0 to 15 get no reply.
    int rooms = Mathf.Min(record.GetInt(Prefix + "ClearedRooms", 0), record.GetInt(Prefix + "RoomIndex", 0) + 1);
    if (rooms < 0 || rooms > RoomLayout.MaximumRooms)
      yield break;
    int emptyRooms = 0;
    for (int index = 0; index < rooms; index++)
      if (!RoomCleanup.HasPlayers(RoomLayout.Bounds(record, index)))
        emptyRooms |= 1 << index;
    ZPackage reply = new();
    reply.Write(altar);
    reply.Write(runId);
    reply.Write(emptyRooms);
    rpc.SendPackage(sender, reply);
  }

  private static IEnumerator ReceiveReply(long sender, ZPackage package)
  {
    if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
      yield break;
    ZDOID altar = package.ReadZDOID();
    string runId = package.ReadString();
    int emptyRooms = package.ReadInt();
    RoomRun.Loaded.FirstOrDefault(candidate => candidate.NetworkId == altar)?.ConfirmRoomOccupancy(runId, emptyRooms);
  }
}
