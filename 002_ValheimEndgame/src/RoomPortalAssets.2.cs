/*
 * Builds the room portal from a bundled prefab and supplies its sounds from the game's own portal
 * effects. Load must run first: it wraps the bundle prefab in a location container, removes its
 * bundled audio sources and gives each renderer the materials of the renderer at the same relative
 * path under portal_wood's "_target_found_red" child. CreateVisual spawns a collider-free copy
 * with a looping sound under a parent, Create spawns a standalone portal carrying a RoomPortal,
 * and PlayOpeningSound plays a one-shot effect.
 */
namespace ValheimEndgame;

using Jotunn.Managers;
using UnityEngine;

internal static class RoomPortalAssets
{
    private static GameObject portal;

    internal static void Load(AssetBundle bundle)
    {
        portal = ZoneManager.Instance.CreateLocationContainer(bundle.LoadAsset<GameObject>("VE_RoomPortal"));
        foreach (var sound in portal.GetComponentsInChildren<AudioSource>(true))
            Object.DestroyImmediate(sound);
        var fallback = PrefabManager.Instance.GetPrefab("portal_wood").transform
            .Find("_target_found_red");
        foreach (var renderer in portal.GetComponentsInChildren<Renderer>(true))
        {
            // The root renderer has an empty path and uses the fallback itself; a child at "A/B"
            // uses fallback.Find("A/B"). Any renderer without a match throws and stops Load.
            var path = RelativePath(renderer.transform, portal.transform);
            var source = (path.Length == 0 ? fallback : fallback.Find(path))?.GetComponent<Renderer>();
            if (source == null)
                throw new System.InvalidOperationException("Portal material source missing: " + path);
            renderer.sharedMaterials = source.sharedMaterials;
        }
    }

    private static string RelativePath(Transform child, Transform root)
    {
        var path = "";
        while (child != root)
        {
            // Walks up to the root, prepending names, so root/A/B yields "A/B"; passing the root
            // itself yields "".
            path = path.Length == 0 ? child.name : child.name + "/" + path;
            child = child.parent;
        }
        return path;
    }

    internal static void PlayOpeningSound(Vector3 position)
    {
        var effect = PrefabManager.Instance.GetPrefab("fx_portal_connected");
        // A missing effect prefab or SFX child only logs a warning, so opening a portal still
        // proceeds silently.
        var sfx = effect != null ? effect.transform.Find("SFX") : null;
        if (sfx == null)
        {
            Debug.LogWarning("[Valheim Endgame] Portal opening sound is unavailable.");
            return;
        }
        var instance = Object.Instantiate(sfx.gameObject, position, Quaternion.identity);
        // The copied effect is removed 5 seconds later.
        Object.Destroy(instance, 5f);
    }

    internal static GameObject CreateLoop(Transform parent)
    {
        var sfx = PrefabManager.Instance.GetPrefab("portal_wood").transform
            .Find("_target_found_red/SFX").gameObject;
        var instance = Object.Instantiate(sfx, parent);
        // Places the sound 1.4 m above the parent's origin.
        instance.transform.localPosition = Vector3.up * 1.4f;
        instance.SetActive(true);
        instance.GetComponent<AudioSource>().Play();
        return instance;
    }

    internal static GameObject CreateVisual(Transform parent)
    {
        var visual = Object.Instantiate(portal, parent);
        visual.name = "VE_RoomPortalVisual";
        visual.transform.localRotation = Quaternion.identity;
        var bounds = visual.GetComponent<BoxCollider>();
        // Offsetting by the negative box center puts that center on the parent's origin; the
        // colliders are then removed so the visual is not solid.
        visual.transform.localPosition = bounds != null ? -bounds.center : Vector3.zero;
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        visual.SetActive(true);
        CreateLoop(visual.transform);
        return visual;
    }

    /// <summary>
    /// Run and Index are set before the portal is activated.
    /// </summary>
    internal static RoomPortal Create(RoomRun run, Vector3 position, Quaternion rotation, int index)
    {
        var instance = Object.Instantiate(portal, position, rotation);
        var script = instance.AddComponent<RoomPortal>();
        script.Run = run;
        script.Index = index;
        instance.SetActive(true);
        return script;
    }
}
