/*
 * Appends creator text for the cart's parent Piece to its hover text once the game builds it.
 */
using HarmonyLib;

namespace DraviFen.CreatorHoverFeature;

[HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
internal static class VagonCreatorHoverPatch
{
	private static void Postfix(Vagon __instance, ref string __result)
	{
		CreatorHoverText.Append(__instance.GetComponentInParent<Piece>(), ref __result);
	}
}
