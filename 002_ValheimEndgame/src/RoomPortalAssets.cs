/*
 * Keeps one portal clone source built from the bundle: its audio is stripped, and each renderer
 * takes materials from the wood portal's red target effect at the same relative child path. Load
 * must run before CreateVisual or Create, which both clone that source. PlayOpeningSound and
 * CreateLoop spawn sound objects from game prefabs.
 */
using System;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>Loads the standalone Unity portal as an inactive clone source for room blueprints.</summary>
internal static class RoomPortalAssets
{
    /// <summary>
    /// Assigned by Load; stays null until then.
    /// </summary>
    private static GameObject portal;

    internal static void Load(AssetBundle bundle)
    {
        portal = ZoneManager.Instance.CreateLocationContainer(bundle.LoadAsset<GameObject>("VE_RoomPortal"));
        // DestroyImmediate removes authored audio, inactive children included, before the source
        // is cloned; CreateVisual adds a looping sound from the game prefab instead.
        foreach (AudioSource audio in portal.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
        Transform sourceRoot = PrefabManager.Instance.GetPrefab("portal_wood").transform.Find("_target_found_red");
        foreach (Renderer target in portal.GetComponentsInChildren<Renderer>(true))
        {
            string path = RelativePath(target.transform, portal.transform);
            // An empty path, the root renderer, maps to sourceRoot itself; a renderer at child
            // path "A/B" maps to sourceRoot's "A/B". Any unmatched renderer throws and aborts
            // Load.
            Renderer source = (path.Length == 0 ? sourceRoot : sourceRoot.Find(path))?.GetComponent<Renderer>();
            if (source == null) throw new InvalidOperationException("Portal material source missing: " + path);
            target.sharedMaterials = source.sharedMaterials;
        }
    }

    /// <summary>
    /// Builds a slash-separated path from root down to child by walking parents upward, and returns
    /// an empty string when child is root.
    /// </summary>
    private static string RelativePath(Transform child, Transform root)
    {
        string result = "";
        while (child != root) { result = result.Length == 0 ? child.name : $"{child.name}/{result}"; child = child.parent; }
        return result;
    }

    /// <summary>
    /// Logs a warning and returns if the effect prefab or its SFX child is missing; the spawned
    /// sound object is destroyed after 5 seconds.
    /// </summary>
    internal static void PlayOpeningSound(Vector3 position)
    {
        GameObject source = PrefabManager.Instance.GetPrefab("fx_portal_connected");
        Transform sfx = source != null ? source.transform.Find("SFX") : null;
        if (sfx == null) { Debug.LogWarning("[Valheim Endgame] Portal opening sound is unavailable."); return; }
        GameObject effect = UnityEngine.Object.Instantiate(sfx.gameObject, position, Quaternion.identity);
        UnityEngine.Object.Destroy(effect, 5f);
    }

    /// <summary>
    /// The clone is placed 1.4 metres above the parent, then explicitly activated and started.
    /// </summary>
    internal static GameObject CreateLoop(Transform parent)
    {
        GameObject loop = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("portal_wood").transform
            .Find("_target_found_red/SFX").gameObject, parent);
        loop.transform.localPosition = Vector3.up * 1.4f;
        loop.SetActive(true);
        loop.GetComponent<AudioSource>().Play();
        return loop;
    }

    internal static GameObject CreateVisual(Transform parent)
    {
        GameObject visual = UnityEngine.Object.Instantiate(portal, parent);
        visual.name = "VE_RoomPortalVisual";
        visual.transform.localRotation = Quaternion.identity;
        BoxCollider authored = visual.GetComponent<BoxCollider>();
        // Offsetting by the negated box center puts the authored collider's center on the parent's
        // origin.
        visual.transform.localPosition = authored != null ? -authored.center : Vector3.zero;
        // Removes every collider so the visual copy never collides; Create keeps them.
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        visual.SetActive(true);
        CreateLoop(visual.transform);
        return visual;
    }

    /// <summary>
    /// Fields are set before SetActive(true), so the RoomPortal already has its run, role and index
    /// when the object becomes active.
    /// </summary>
    internal static RoomPortal Create(RoomRun run, Vector3 position, Quaternion rotation, int index)
    {
        GameObject gameObject = UnityEngine.Object.Instantiate(portal, position, rotation);
        RoomPortal room = gameObject.AddComponent<RoomPortal>();
        room.Run = run;
        room.Role = RoomPortalRole.Entry;
        room.Index = index;
        gameObject.SetActive(true);
        return room;
    }
}
