/*
 * Registers room building pieces with Jotunn's PrefabManager. It adds the VE_RoomLight prefab and
 * a static clone named VE_kit_<name> for each name listed in the bundle's VE_kit_sources text.
 * Prefabs already registered are skipped, so repeated calls add nothing new, while a listed source
 * that does not exist throws. MakeStatic removes gameplay behaviour and physics bodies from a
 * piece and moves its solid colliders to static_solid.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class RoomKit
    {
        internal static void Register(AssetBundle bundle)
        {
            var marker = bundle.LoadAsset<GameObject>("VE_RoomLight");
            if (marker != null && PrefabManager.Instance.GetPrefab(marker.name) == null)
            {
                MakeStatic(marker);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(marker, false));
            }
            var sources = bundle.LoadAsset<TextAsset>("VE_kit_sources");
            if (sources == null) return;
            foreach (var original in sources.text.Split('\n'))
            {
                // Trim also removes the carriage return left on lines split from CRLF text.
                var name = original.Trim();
                if (name.Length == 0) continue;
                var clone = "VE_kit_" + name;
                if (PrefabManager.Instance.GetPrefab(clone) != null) continue;
                var source = PrefabManager.Instance.GetPrefab(name);
                if (source == null) throw new InvalidOperationException("Missing room kit source: " + name);
                var copy = PrefabManager.Instance.CreateClonedPrefab(clone, source);
                MakeStatic(copy);
                foreach (var child in copy.GetComponentsInChildren<Transform>(true))
                    if (child.name == "_enabled") child.gameObject.SetActive(true);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(copy, false));
            }
        }

        internal static void MakeStatic(GameObject root, bool preserveDoor = false)
        {
            var room = root.GetComponent<EndgameRoom>();
            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Room markers, environment zones, light effects and sounds are kept.
                if (component is EndgameRoom || component is EndgameRoomCatcher || component is EnvZone || component is LightFlicker || component is LightLod || component is ZSFX) continue;
                // Wall spike damage areas are kept but set to deal no self damage.
                if (component is Aoe aoe && IsWallSpike(aoe.transform, root.transform)) { aoe.m_damageSelf = 0; continue; }
                if (preserveDoor && (component is Door || component is ZNetView)) continue;
                // Teleports on the room's entrance and exit are kept so RoomPortal's patch can use
                // them.
                if (component is Teleport teleport && room != null && (teleport.transform == room.Entrance || teleport.transform == room.Exit)) continue;
                UnityEngine.Object.DestroyImmediate(component);
            }
            foreach (var body in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            var geometry = LayerMask.NameToLayer("static_solid");
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                if (!collider.isTrigger) collider.gameObject.layer = geometry;

        }

        /// <summary>
        /// Walks up from the child until it reaches the root, matching the spike piece's name with
        /// or without "(Clone)".
        /// </summary>
        private static bool IsWallSpike(Transform child, Transform root)
        {
            for (var current = child; current != null; current = current.parent)
            {
                if (current.name == "VE_kit_Ashlands_Fortress_Wall_Spikes" ||
                    current.name == "VE_kit_Ashlands_Fortress_Wall_Spikes(Clone)") return true;
                if (current == root) break;
            }
            return false;
        }
    }
}
