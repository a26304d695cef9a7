/*
 * Stores a run's room choices on its ZDO under "VE_Room_" keys. Initialize clears all 15 slots,
 * saves the theme, fixed room, boss stage and final boss room, then selects stage 0. Select fills
 * each slot lazily on first use. Bounds places room i 200 units below the saved origin per index.
 */
using System;
namespace ValheimEndgame;
using UnityEngine;

internal static class RoomLayout
{
  private const string Prefix = "VE_Room_";
  internal const int MaximumRooms = 15;

  internal static string Theme(ZDO data) => data.GetString(Prefix + "Theme", "");
  /// <summary>
  /// Throws for an index outside 0 to 14; returns "" for a slot not yet selected.
  /// </summary>
  internal static string Room(ZDO data, int index) { CheckIndex(index); return data.GetString(Prefix + "SelectedRoom" + index, ""); }

  internal static void Initialize(ZDO data, string theme, string room, int bossStage, string finalBossRoom = "")
  {
    for (int index = 0; index < MaximumRooms; index++)
      data.Set(Prefix + "SelectedRoom" + index, "");
    data.Set(Prefix + "Theme", theme);
    data.Set(Prefix + "FixedRoom", room ?? "");
    data.Set(Prefix + "BossStage", bossStage);
    data.Set(Prefix + "FinalBossRoom", finalBossRoom);
    Select(data, 0);
  }

  internal static void Select(ZDO data, int index)
  {
    CheckIndex(index);
    // An already-filled slot returns early, so repeat calls keep the earlier choice.
    if (Room(data, index).Length > 0)
      return;
    string theme = Theme(data);
    if (theme.Length == 0)
      throw new InvalidOperationException("Saved room layout has no theme.");
    string fixedRoom = data.GetString(Prefix + "FixedRoom", "");
    int bossStage = data.GetInt(Prefix + "BossStage", -1);
    string finalBossRoom = data.GetString(Prefix + "FinalBossRoom", "");
    // Priority runs as follows: the final boss room at the boss stage, then a fixed room at any
    // stage, then the theme's boss room at the boss stage. Otherwise a room is rolled from the
    // previous room and, when the next stage is the boss stage, the boss room that follows.
    string selected = index == bossStage && finalBossRoom.Length > 0 ? finalBossRoom
      : fixedRoom.Length > 0 ? fixedRoom
      : index == bossStage ? RoomAssets.BossRoom(theme)
      : RoomAssets.RollRoom(theme, index > 0 ? Room(data, index - 1) : "",
          index + 1 == bossStage ? (finalBossRoom.Length > 0 ? finalBossRoom : RoomAssets.BossRoom(theme)) : "");
    data.Set(Prefix + "SelectedRoom" + index, selected);
    Debug.Log($"[Valheim Endgame] Selected room {selected} for stage {index + 1}.");
  }

  internal static Bounds Bounds(ZDO data, int index)
  {
    CheckIndex(index);
    return RoomAssets.GetPrefab(Room(data, index)).GetComponent<EndgameRoom>().BoundsAt(Position(data.GetVec3(Prefix + "Origin", Vector3.zero), index));
  }

  /// <summary>
  /// For example, index 3 gives the origin moved 600 units down.
  /// </summary>
  internal static Vector3 Position(Vector3 origin, int index) => origin - Vector3.up * (index * 200f);
  private static void CheckIndex(int index) { if (index < 0 || index >= MaximumRooms) throw new InvalidOperationException("Invalid saved room index."); }
}
