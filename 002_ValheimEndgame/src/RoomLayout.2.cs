/*
 * Stores a multi-stage run's room layout on a ZDO under "VE_Room_" keys: one theme, an optional
 * fixed room, and, for each of up to 15 stages, a chosen room name and saved bounds. Initialize
 * clears every slot and fills stage 0, Select fills later slots on demand, and every indexed
 * accessor rejects an index outside 0 to 14.
 */
namespace ValheimEndgame;

using System;
using UnityEngine;

internal static class RoomLayout
{
    private const string Prefix = "VE_Room_";
    internal const int MaximumRooms = 15;

    internal static string Theme(ZDO data) => data.GetString(Prefix + "Theme", "");

    internal static string Room(ZDO data, int index)
    {
        CheckIndex(index);
        return data.GetString(Prefix + "SelectedRoom" + index, "");
    }

    /// <summary>
    /// Only the bounds size is cleared, not the center; a zero size is what RoomOccupancy treats as
    /// a stage with no saved bounds.
    /// </summary>
    internal static void Initialize(ZDO data, string theme, string room)
    {
        for (var index = 0; index < MaximumRooms; ++index)
        {
            data.Set(Prefix + "SelectedRoom" + index, "");
            data.Set(Prefix + "BoundsSize" + index, Vector3.zero);
        }

        data.Set(Prefix + "Theme", theme);
        data.Set(Prefix + "FixedRoom", room ?? "");
        Select(data, 0);
    }

    internal static void Select(ZDO data, int index)
    {
        CheckIndex(index);
        // A slot that already holds a name is kept, so repeated calls for the same stage never
        // reroll it.
        if (Room(data, index).Length > 0) return;
        var theme = Theme(data);
        if (theme.Length == 0) throw new InvalidOperationException("Saved room layout has no theme.");
        var fixedRoom = data.GetString(Prefix + "FixedRoom", "");
        // A non-empty fixed room is used for every stage; only without one is a room rolled from
        // the theme.
        var room = fixedRoom.Length > 0 ? fixedRoom : RoomAssets.RollRoom(theme);
        data.Set(Prefix + "SelectedRoom" + index, room);
        Debug.Log($"[Valheim Endgame] Selected room {room} for stage {index + 1}.");
    }

    internal static Bounds Bounds(ZDO data, int index)
    {
        CheckIndex(index);
        return new Bounds(
            data.GetVec3(Prefix + "BoundsCenter" + index, Vector3.zero),
            data.GetVec3(Prefix + "BoundsSize" + index, Vector3.zero));
    }

    internal static void SaveBounds(ZDO data, int index, Bounds bounds)
    {
        CheckIndex(index);
        data.Set(Prefix + "BoundsCenter" + index, bounds.center);
        data.Set(Prefix + "BoundsSize" + index, bounds.size);
    }

    private static void CheckIndex(int index)
    {
        // Valid indices are 0 to 14; index 15 or -1 throws.
        if (index < 0 || index >= MaximumRooms)
            throw new InvalidOperationException("Invalid saved room index.");
    }
}
