/*
 * Tablet stand that hands actions to its RoomRun. Plain use retrieves the tablet, alternate use
 * ends the encounter and using an item places it; holding use does nothing.
 */
using UnityEngine;

namespace ValheimEndgame
{
    public sealed class TabletStand : MonoBehaviour, Hoverable, Interactable
    {
        public RoomRun Run;
        public string GetHoverName() => "Tablet stand";
        public float GetHoverOffset() => 0;
        public string GetHoverText() => Localization.instance.Localize(
            "Tablet stand\n" +
            (Run.HasTablet ? "[$KEY_Use] Retrieve tablet" : "Use a tablet from your hotbar to place it.") +
            Run.EndEncounterHint);
        public bool Interact(Humanoid user, bool hold, bool alt) => hold ? false : alt ? Run.EndFromAltar(user) : Run.Retrieve(user);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Run.Place(user, item);
    }
}
