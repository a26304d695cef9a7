/*
 * Interaction components for a run's tablet stand, altar and portals, each delegating to RoomRun.
 * Plain use opens the altar panel while tablets are accepted, alt use ends the encounter, and
 * using an item places it. RoomPortal derives whether it advances or returns from its role and the
 * room's clear state. A Harmony prefix sends Teleport interactions on objects carrying a
 * RoomPortal to that portal.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame;

public sealed class TabletStand : MonoBehaviour, Hoverable, Interactable
{
  public RoomRun Run;
  public string GetHoverName() => "Tablet stand";
  public float GetHoverOffset() => 0f;
  public string GetHoverText() => Localization.instance.Localize("Tablet stand" + (Run.AcceptsTablets ? "\n[$KEY_Use] Open altar" : "") + Run.EndEncounterHint);
  /// <summary>
  /// Holding never acts. Plain use returns false when tablets aren't accepted.
  /// </summary>
  public bool Interact(Humanoid user, bool hold, bool alt) => !hold && ((!alt && AltarPanel.Open(Run, user)) || (alt && Run.EndFromAltar(user)));
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Run.Place(user, item);
}

/// <summary>
/// Challenge-room altar. It accepts tablets, starts the encounter, and after a boss
/// collects belongings and closes the room.
/// </summary>
public sealed class RoomActivator : MonoBehaviour, Hoverable, Interactable
{
  public RoomRun Run;
  public string GetHoverName() => "Room altar";
  public float GetHoverOffset() => 0f;
  public string GetHoverText() =>
    Localization.instance.Localize(GetHoverName() + "\n" + Run.Description +
      (Run.State == RoomState.Closing ? "\nRecovering belongings and removing encounter objects." :
        "\n[$KEY_Use] " + (Run.AcceptsTablets ? "Open altar" : Run.CanClose ? "Recover belongings and close room" : "Start encounter")) + Run.EndEncounterHint);
  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    if (hold)
      return false;
    // When tablets aren't accepted, plain use activates the run instead; the run decides whether
    // that starts or closes.
    if (!alt)
      return Run.AcceptsTablets ? AltarPanel.Open(Run, user) : Run.Activate(user);
    return Run.EndFromAltar(user);
  }
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Run.Place(user, item);
}

public sealed class RoomPortal : MonoBehaviour, Hoverable, Interactable
{
  public RoomRun Run;
  internal RoomPortalRole Role;
  public int Index;
  /// <summary>
  /// A shared portal advances once its room is cleared and returns before that.
  /// </summary>
  internal bool Advances => Role == RoomPortalRole.Advance || (Role == RoomPortalRole.Shared && Run.IsRoomCleared(RoomIndex));
  internal bool Returns => Role == RoomPortalRole.Return || (Role == RoomPortalRole.Shared && !Advances);
  private string ReturnText => "Return to Dungeon Master";
  /// <summary>
  /// Only dedicated return portals close, once their room is complete; Interact then refuses and
  /// the hover text drops the use key.
  /// </summary>
  internal bool EntranceClosed => Role == RoomPortalRole.Return && Run.IsRoomComplete(RoomIndex);
  public string GetHoverName() => Advances
    ? (Run.State == RoomState.Complete ? ReturnText : Run.IsRoomCleared(RoomIndex) ? "Enter next room" : "Clear this room to unlock the exit")
    : (Returns ? (EntranceClosed ? "Entrance closed. Use the room exit" : ReturnText) : Run.State == RoomState.Recovery ? "Enter room for recovery" : "Enter room");
  public float GetHoverOffset() => 0f;
  public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n" + Run.Description + (EntranceClosed ? "" : "\n[$KEY_Use] Enter"));
  public bool Interact(Humanoid user, bool hold, bool alt) => !hold && !EntranceClosed && Run.Travel(user, this);
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

  [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
  [HarmonyPrefix]
  private static bool TravelThroughGateway(
    Teleport __instance, Humanoid character, bool hold, bool alt, ref bool __result)
  {
    RoomPortal portal = __instance.GetComponent<RoomPortal>();
    if (portal == null)
      return true;
    // Returning false skips the game's Teleport.Interact for portal objects. The result is true
    // only for a player not already teleporting whose portal interaction succeeds; other teleports
    // run unchanged.
    __result = character is Player player && !player.IsTeleporting() && portal.Interact(character, hold, alt);
    return false;
  }
  /// <summary>
  /// Stays -1 until RoomInstance assigns the room's index.
  /// </summary>
  public int RoomIndex = -1;
}
