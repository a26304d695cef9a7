/*
 * Interaction components for the room altar and the room doorways. Both pass every action on to
 * their RoomRun. A Harmony prefix on Teleport.Interact sends interactions on any Teleport that
 * carries a RoomPortal to Run.Travel and skips the game's own handler; other teleports behave as
 * usual.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame
{
    public sealed class RoomActivator : MonoBehaviour, Hoverable, Interactable
    {
        public RoomRun Run;
        public string GetHoverName() => "Room altar";
        public float GetHoverOffset() => 0;
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n" + Run.Description + (Run.State == RoomState.Idle && !Run.HasTablet ? "\nUse a tablet from your hotbar to place it." : "") + (Run.State == RoomState.Closing ? "\nRecovering belongings and removing encounter objects." : "\n[$KEY_Use] " + (Run.CanClose ? "Recover belongings and close room" : "Start encounter")) + Run.EndEncounterHint);
        /// <summary>
        /// Holding use does nothing, alternate use ends the encounter and plain use activates the
        /// run.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => hold ? false : alt ? Run.EndFromAltar(user) : Run.Activate(user);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Run.Place(user, item);
    }

    public sealed class RoomPortal : MonoBehaviour, Hoverable, Interactable
    {
        public RoomRun Run;
        public bool IsExit;
        public bool IsNextRoom;
        public int Index;
        public int RoomIndex = -1;
        private string ReturnText => "Return to altar";
        /// <summary>
        /// The next-room doorway returns to the altar once the run is complete, and only offers the
        /// next room after this room is cleared.
        /// </summary>
        public string GetHoverName() => IsNextRoom ? Run.State == RoomState.Complete ? ReturnText : Run.IsRoomCleared(RoomIndex) ? "Enter next room" : "Clear this room to unlock the exit" : IsExit ? ReturnText : Run.State == RoomState.Recovery ? "Enter room for recovery" : "Enter room";
        public float GetHoverOffset() => 0;
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n" + Run.Description + "\n[$KEY_Use] Enter");
        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Run.Travel(user, this);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
        [HarmonyPrefix]
        private static bool TravelThroughGateway(Teleport __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            var portal = __instance.GetComponent<RoomPortal>();
            if (portal == null) return true;
            // Only a player who is not already teleporting can travel; anyone else gets false.
            __result = character is Player player && !player.IsTeleporting() && portal.Interact(character, hold, alt);
            // Returning false skips the original Teleport.Interact.
            return false;
        }
    }
}
