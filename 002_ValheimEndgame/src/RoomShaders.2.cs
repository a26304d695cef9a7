/*
 * Swaps shaders on bundled materials for the game's own shader instances with the same name. The
 * name-to-shader map comes from the renderers of the "demister_ball" prefab and is cached after
 * the first success. If that prefab is missing, an empty map is returned without caching, so a
 * later Repair tries again, and nothing is changed meanwhile.
 */
namespace ValheimEndgame;

using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

internal static class RoomShaders
{
    private const string ShaderSource = "demister_ball";
    private static Dictionary<string, Shader> live;

    internal static void Repair(GameObject root)
    {
        var shaders = LiveShaders();
        if (shaders.Count == 0) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
                if (material != null && material.shader != null &&
                    shaders.TryGetValue(material.shader.name, out var live) && live != material.shader)
                    material.shader = live;
    }

    private static Dictionary<string, Shader> LiveShaders()
    {
        if (live != null) return live;
        var source = PrefabManager.Instance.GetPrefab(ShaderSource);
        if (source == null)
        {
            Debug.LogWarning("[Valheim Endgame] Shader source " + ShaderSource +
                " is unavailable. Bundled materials keep their ripped shaders.");
            return new Dictionary<string, Shader>();
        }
        var shaders = new Dictionary<string, Shader>();
        foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
                if (material != null && material.shader != null) shaders[material.shader.name] = material.shader;
        live = shaders;
        return live;
    }
}
