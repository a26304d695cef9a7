/*
 * Replaces the shaders on bundled room materials with the game's live shaders of the same name.
 * Those shaders are taken from the materials of the demister_ball prefab and cached after the
 * first successful lookup. Repair edits shared materials in place, so every renderer using those
 * materials changes too.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class RoomShaders
    {
        const string ShaderSource = "demister_ball";
        /// <summary>
        /// Maps each shader name to its live shader. It stays null until the source prefab is
        /// found, so a failed lookup is retried on the next call.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, Shader> live;

        internal static void Repair(GameObject root)
        {
            var shaders = LiveShaders();
            if (shaders.Count == 0)
            {
                return;
            }

            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null)
                    {
                        continue;
                    }
                    if (shaders.TryGetValue(material.shader.name, out var replacement) && replacement != material.shader)
                    {
                        // Assigning a shader can reset the render queue, so the material's own
                        // queue is saved first and then put back.
                        var queue = material.renderQueue;
                        material.shader = replacement;
                        material.renderQueue = queue;
                    }
                }
            }
        }

        static System.Collections.Generic.Dictionary<string, Shader> LiveShaders()
        {
            if (live != null)
            {
                return live;
            }
            var source = PrefabManager.Instance.GetPrefab(ShaderSource);
            if (source == null)
            {
                Debug.LogWarning("[Valheim Endgame] Shader source demister_ball is unavailable. Bundled materials keep their ripped shaders.");
                return new System.Collections.Generic.Dictionary<string, Shader>();
            }

            var shaders = new System.Collections.Generic.Dictionary<string, Shader>();
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material != null && material.shader != null)
                    {
                        // A later material with the same shader name overwrites the earlier entry.
                        shaders[material.shader.name] = material.shader;
                    }
                }
            }
            live = shaders;
            return live;
        }
    }
}
