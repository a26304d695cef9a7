/*
 * When the local player first becomes the creator of a ship or cart, their name is stored on its
 * network object so hover text can show it.
 */
using HarmonyLib;
using UnityEngine;

namespace DraviFen.CreatorHoverFeature;

[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class VehicleCreatorNamePatch
{
	private static void Prefix(Piece __instance, out bool __state)
	{
		// Saves whether the piece had no creator before the call, so Postfix acts only on the
		// first assignment.
		__state = __instance.GetCreator() == 0L;
	}

	private static void Postfix(Piece __instance, long uid, bool __state)
	{
		Player? player = Player.m_localPlayer;
		if (!__state || uid == 0L || __instance.GetCreator() != uid || player == null
			|| player.GetPlayerID() != uid
			|| (__instance.GetComponent<Ship>() == null && __instance.GetComponent<Vagon>() == null))
		{
			return;
		}

		ZNetView? znv = __instance.GetComponent<ZNetView>();
		// Only the owning peer writes the name to the ZDO.
		if (znv == null || !znv.IsValid() || !znv.IsOwner())
		{
			return;
		}

		string name = player.GetPlayerName();
		if (!string.IsNullOrWhiteSpace(name))
		{
			znv.GetZDO().Set(CreatorHoverText.CreatorNameHash, name);
		}
	}
}
