/*
 * Skips the player-overlap placement check for ghosts carrying a CreatureOwnerWard and sets the
 * result to false; every other ghost runs the game's check.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace DraviFen.CreatureOwnership;

[HarmonyPatch(typeof(Player), "CheckPlacementGhostVSPlayers")]
internal static class CreatureOwnerWardPlacementPatch
{
    /// <summary>
    /// The field is private, so it is read by reflection; the ?. below handles a null FieldInfo.
    /// </summary>
    private static readonly FieldInfo PlacementGhostField =
        AccessTools.Field(typeof(Player), "m_placementGhost");

    private static bool Prefix(Player __instance, ref bool __result)
    {
        GameObject placementGhost = PlacementGhostField?.GetValue(__instance) as GameObject;
        if (placementGhost == null || placementGhost.GetComponent<CreatureOwnerWard>() == null)
        {
            // Returning true lets the original method run.
            return true;
        }

        __result = false;
        return false;
    }
}
