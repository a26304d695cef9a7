/*
 * Keeps dungeon room water usable far from the world centre. A Harmony prefix cancels the
 * edge-of-world kill for a swimming player inside any loaded RoomRun. Configure widens each room
 * water material's edge distance and copies its ordinary colours onto the Ashlands colour slots.
 * WaveGate opens and closes one room's gate animators from the RoomRun's completion state,
 * according to the gate's portal role.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class RoomWater
    {
        [HarmonyLib.HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
        [HarmonyLib.HarmonyPrefix]
        static bool KeepDungeonSwimmersInside(Player __instance)
        {
            // Only swimmers are spared; a player who is not swimming still goes through the
            // original kill.
            if (!__instance.IsSwimming())
            {
                return true;
            }

            var position = __instance.transform.position;
            foreach (var run in RoomRun.Loaded)
            {
                if (run.Contains(position))
                {
                    return false;
                }
            }
            return true;
        }

        internal static Material[] Configure(GameObject room, Bounds bounds)
        {
            // Twice the farthest horizontal reach of the bounds from the world origin. For
            // example, center x 100, z 0 with extents 20 and 10 gives the vector (120, 10), length
            // about 120.4, so the diameter is about 240.8.
            var diameter = new Vector2(Mathf.Abs(bounds.center.x) + bounds.extents.x, Mathf.Abs(bounds.center.z) + bounds.extents.z).magnitude * 2f;
            var materials = new List<Material>();
            foreach (var volume in room.GetComponentsInChildren<WaterVolume>(true))
            {
                var surface = volume.m_waterSurface;
                if (surface == null || surface.sharedMaterial == null || !surface.sharedMaterial.HasProperty("_WaterEdge"))
                {
                    continue;
                }
                // Renderer.material returns a per-renderer instance, so these edits leave the
                // shared material alone; the instances are what the method returns.
                var material = surface.material;
                // The edge can only grow here; it is never set below the material's current value.
                material.SetFloat("_WaterEdge", Mathf.Max(material.GetFloat("_WaterEdge"), diameter));
                CopyColor(material, "_ColorTop", "_AshlandsColorTop");
                CopyColor(material, "_ColorBottom", "_AshlandsColorBottom");
                CopyColor(material, "_ColorBottomShallow", "_AshlandsColorBottomShallow");
                CopyColor(material, "_SurfaceColor", "_AshlandsSurfaceColor");
                CopyColor(material, "_FoamColor", "_AshlandsFoamColor");
                if (material.HasProperty("_BubbleTexture"))
                {
                    material.SetTexture("_BubbleTexture", Texture2D.blackTexture);
                }
                materials.Add(material);
            }
            return materials.ToArray();
        }

        private static void CopyColor(Material material, string source, string destination)
        {
            if (material.HasProperty(source) && material.HasProperty(destination))
            {
                material.SetColor(destination, material.GetColor(source));
            }
        }
    }

    internal sealed class WaveGate : MonoBehaviour
    {
        RoomRun run;
        int roomIndex;
        RoomPortalRole role;
        Animator[] animators;
        int[] openStates;

        internal void Configure(RoomRun run, int roomIndex, RoomPortalRole role, Vector3 intoRoom)
        {
            this.run = run;
            this.roomIndex = roomIndex;
            this.role = role;
            animators = GetComponentsInChildren<Animator>();
            openStates = new int[animators.Length];
            for (int i = 0; i < animators.Length; i++)
            {
                animators[i].cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Records which nonzero state opens this animator: 1 if its forward points into
                // the room and -1 otherwise. Update uses 0 for closed.
                openStates[i] = Vector3.Dot(animators[i].transform.forward, intoRoom) >= 0f ? 1 : -1;
            }
        }

        void Update()
        {
            if (run == null)
            {
                return;
            }
            var completed = run.IsRoomComplete(roomIndex);
            // Shared gates stay open. Return gates are open until the room is complete and then
            // close. Any other role opens only after completion.
            var open = role == RoomPortalRole.Shared || (role == RoomPortalRole.Return ? !completed : completed);
            for (int i = 0; i < animators.Length; i++)
            {
                var state = open ? openStates[i] : 0;
                // The parameter is written only when it differs, avoiding a redundant write on
                // every frame.
                if (animators[i].GetInteger("state") != state)
                {
                    animators[i].SetInteger("state", state);
                }
            }
        }
    }
}
