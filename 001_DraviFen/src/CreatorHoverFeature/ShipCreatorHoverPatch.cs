/*
 * Appends creator text for the parent Piece to the ship-control hover text after the game builds
 * it.
 */
using HarmonyLib;

namespace DraviFen.CreatorHoverFeature;

[HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
internal static class ShipCreatorHoverPatch
{
	private static void Postfix(ShipControlls __instance, ref string __result)
	{
		CreatorHoverText.Append(__instance.GetComponentInParent<Piece>(), ref __result);
	}
}
