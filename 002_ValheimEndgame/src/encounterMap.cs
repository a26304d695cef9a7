/*
 * Shows players who are inside encounter rooms at the encounter's exterior position on the map.
 * Transpilers reroute the local player's position in two minimap updates. Prefixes shift map
 * points and death pins, and they skip exploration inside a run this client controls. Outgoing
 * player info is rewritten for players whose encounter controller places them inside a room.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class EncounterMap
    {
        internal const string PlayerKey = "VE_MapEncounter";

        /// <summary>
        /// Only the local player's transform is redirected; any other transform's position passes
        /// through unchanged.
        /// </summary>
        private static Vector3 DisplayPosition(Transform transform)
        {
            var result = transform.position;
            if (Player.m_localPlayer != null && transform == Player.m_localPlayer.transform)
                LocalPosition(ref result);
            return result;
        }

        private static IEnumerable<CodeInstruction> ReplacePlayerPosition(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // Swaps every Transform.position getter call for a static call to DisplayPosition.
                // That method takes the Transform already on the stack and returns a Vector3, so
                // the stack stays balanced; the opcode becomes Call because the target is static.
                if (instruction.Calls(AccessTools.PropertyGetter(typeof(Transform), "position")))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EncounterMap),
                        nameof(DisplayPosition));
                }
                yield return instruction;
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CenterOnEntrance(
            IEnumerable<CodeInstruction> instructions) => ReplacePlayerPosition(instructions);

        [HarmonyPatch(typeof(Minimap), "UpdatePlayerMarker")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> MarkerAtEntrance(
            IEnumerable<CodeInstruction> instructions) => ReplacePlayerPosition(instructions);

        private static bool Inside(ZDO controller, Vector3 position)
        {
            // Tests rooms 0 up to the stored room index, at most 15: index 2 tests rooms 0, 1 and
            // 2, and a missing value tests room 0 alone.
            var rooms = Mathf.Clamp(controller.GetInt("VE_Room_RoomIndex", 0) + 1, 0, 15);
            for (var index = 0; index < rooms; ++index)
                if (RoomLayout.Bounds(controller, index).Contains(position)) return true;
            return false;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.WritePlayerInfo))]
        [HarmonyPrefix]
        private static void PublicPositions(ref List<ZNet.PlayerInfo> playerInfoList)
        {
            // Edits a copy and swaps it in, so the caller's original list is left unmodified;
            // PlayerInfo is a struct, so each changed entry is written back.
            var copy = new List<ZNet.PlayerInfo>(playerInfoList);
            for (var index = 0; index < copy.Count; ++index)
            {
                var info = copy[index];
                if (!info.m_publicPosition) continue;
                var zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                var controller = zdo == null ? null
                    : ZDOMan.instance.GetZDO(zdo.GetZDOID(PlayerKey));
                if (controller == null || !EncounterController.IsController(controller)
                    || !Inside(controller, info.m_position)) continue;
                // Falls back to the real position when the controller stores no exterior position.
                info.m_position = controller.GetVec3("VE_ExteriorPosition", info.m_position);
                copy[index] = info;
            }
            playerInfoList = copy;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.WorldToMapPoint))]
        [HarmonyPrefix]
        private static void LocalPosition(ref Vector3 p)
        {
            foreach (var run in RoomRun.Loaded)
            {
                // The first controlling run that contains the point decides.
                if (!run.IsController || !run.Contains(p)) continue;
                p = run.SavedData.GetVec3("VE_ExteriorPosition", p);
                return;
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
        [HarmonyPrefix]
        private static void DeathPin(ref Vector3 pos, Minimap.PinType type)
        {
            if (type == Minimap.PinType.Death) LocalPosition(ref pos);
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
        [HarmonyPrefix]
        private static bool Explore(Player player)
        {
            foreach (var run in RoomRun.Loaded)
                if (run.IsController && run.Contains(player.transform.position)) return false;
            return true;
        }
    }
}
