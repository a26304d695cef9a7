/*
 * Builds the endgame preparation area and the prefabs it uses with Jotunn: altar and socket meshes
 * borrowed from vanilla prefabs, cloned runestones with English text, a craftable key with a door
 * that requires it, and a cosmetic trader clone. PreparationArea.Configure attaches RoomRun, the
 * tablet stand and the activator to a location root and places the dungeon master, instantiating
 * VE_DungeonMaster by name, so RegisterDungeonMaster must run first. Each register method returns
 * early when its prefab already exists. MapRoomDoor.Register throws unless RegisterKey has run.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace ValheimEndgame;

// Applies Endgame Preparation Area's references to the completed visual world.
internal static class AltarAssets
{
    // Replace only the altar and socket meshes.
    internal static void Configure(EndgamePreparationArea area)
    {
        // Bind throws when a child is missing, so Configure fails before any run components are
        // added.
        Bind(area.Altar.Find("altar"), "offeraltar_deer", "altar");
        Bind(area.TabletStand.Find("socket"), "goblinking_totemholder", "socket");
        // Bounds are recalculated because the swapped meshes can differ in size.
        foreach (LODGroup group in area.Altar.GetComponentsInChildren<LODGroup>(true)) group.RecalculateBounds();
    }

    // Empty replacement meshes would make the visual vanish.
    private static void Bind(Transform target, string prefab, string child)
    {
        // Checks every source and target part before changing anything, so a failure leaves the
        // target untouched.
        GameObject source = PrefabManager.Instance.GetPrefab(prefab);
        Transform mesh = source != null ? source.transform.Find(child) : null;
        MeshFilter sourceFilter = mesh != null ? mesh.GetComponent<MeshFilter>() : null;
        MeshRenderer sourceRenderer = mesh != null ? mesh.GetComponent<MeshRenderer>() : null;
        MeshFilter filter = target != null ? target.GetComponent<MeshFilter>() : null;
        MeshRenderer renderer = target != null ? target.GetComponent<MeshRenderer>() : null;
        MeshCollider collider = target != null ? target.GetComponent<MeshCollider>() : null;
        if (sourceFilter == null || sourceFilter.sharedMesh == null || sourceFilter.sharedMesh.vertexCount == 0 ||
            sourceRenderer == null || filter == null || renderer == null || collider == null)
            throw new InvalidOperationException("Altar visual source or target is incomplete: " + prefab + "/" + child);
        filter.sharedMesh = sourceFilter.sharedMesh;
        renderer.sharedMaterials = sourceRenderer.sharedMaterials;
        // The collider uses the same mesh as the visual, so interaction matches the shape.
        collider.sharedMesh = sourceFilter.sharedMesh;
    }
}

// Registers runestones that show location-specific text.
internal static class LocationRunestones
{
    internal static void Register(string prefabName, string title, string text)
    {
        if (PrefabManager.Instance.GetPrefab(prefabName) != null) return;
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, "RuneStone_Mistlands_bosshint");
        // For example, "VE_Stone" gives the keys "ve_stone" and "ve_stone_text", referenced below
        // as "$ve_stone" and "$ve_stone_text".
        string key = prefabName.ToLowerInvariant();
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
        {
            [key] = title,
            [key + "_text"] = text
        });
        RuneStone stone = clone.GetComponent<RuneStone>();
        stone.m_name = "$" + key;
        stone.m_topic = "$" + key;
        stone.m_text = "$" + key + "_text";
        // Clears the pin and location name and disables map reveal, so the stone only shows text.
        stone.m_pinName = "";
        stone.m_pinType = Minimap.PinType.None;
        stone.m_locationName = "";
        stone.m_showMap = false;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
    }
}

// A crafted key opens the map room door.
internal static class MapRoomDoor
{
    internal const string PrefabName = "VE_MapRoomDoor";
    internal const string KeyPrefabName = "VE_MapRoomKey";

    internal static void RegisterKey()
    {
        if (PrefabManager.Instance.GetPrefab(KeyPrefabName) != null) return;
        // Requires 9 Dvergr key fragments and 3 Seeker Queen trophies at a level 1 workbench, with
        // no extra cost per level.
        ItemConfig config = new ItemConfig {
            Name = "Map Room Key",
            Description = "Opens the door to the map room.",
            CraftingStation = "piece_workbench",
            MinStationLevel = 1,
            Requirements = new[] {
                new RequirementConfig("DvergrKeyFragment", 9, 0, true),
                new RequirementConfig("TrophySeekerQueen", 3, 0, true)
            }
        };
        // Cloned from DvergrKey.
        CustomItem key = new CustomItem(KeyPrefabName, "DvergrKey", config);
        if (!ItemManager.Instance.AddItem(key))
            throw new InvalidOperationException("Map Room Key registration failed.");
    }

    // Clone the queen door under a unique prefab name.
    internal static void Register()
    {
        if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
        GameObject key = PrefabManager.Instance.GetPrefab(KeyPrefabName);
        if (key == null) throw new InvalidOperationException("Map Room Key is unavailable.");
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "dungeon_queen_door");
        if (clone == null) throw new InvalidOperationException("Queen door prefab is unavailable.");
        RoomKit.MakeStatic(clone, true);
        Door door = clone.GetComponent<Door>();
        if (door == null || clone.GetComponent<ZNetView>() == null)
            throw new InvalidOperationException("Map room door requires Door and ZNetView components.");
        door.m_name = "Map Room Door";
        // Setting the key's ItemDrop makes the door require that item to open.
        door.m_keyItem = key.GetComponent<ItemDrop>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        // If the scene already exists, the clone is also registered with it right away.
        if (ZNetScene.instance != null) PrefabManager.Instance.RegisterToZNetScene(clone);
    }
}

internal static class PreparationArea
{
    // Build a lightweight cosmetic clone instead of using the mutable Haldor prefab.
    internal static void RegisterDungeonMaster()
    {
        if (PrefabManager.Instance.GetPrefab("VE_DungeonMaster") != null) return;
        GameObject source = PrefabManager.Instance.GetPrefab("Haldor");
        if (source == null) throw new InvalidOperationException("Haldor prefab unavailable.");
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab("VE_DungeonMaster", source);
        // Removing SnapToGround and every ZNetView keeps instances local and stops them moving on
        // their own.
        foreach (SnapToGround snap in clone.GetComponentsInChildren<SnapToGround>(true)) UnityEngine.Object.DestroyImmediate(snap);
        foreach (ZNetView view in clone.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(view);
        Trader trader = clone.GetComponent<Trader>();
        trader.m_name = "Drelthor, Dungeon Master";
        // Clears the trader's stock and use items; DungeonMasterStock is added in their place.
        trader.m_useItems.Clear(); trader.m_items.Clear();
        clone.AddComponent<DungeonMasterStock>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
    }

    // Visual actors are instantiated client-side; no actor has a ZNetView.
    internal static void Configure(GameObject root)
    {
        EndgamePreparationArea area = root.GetComponent<EndgamePreparationArea>();
        if (area == null) throw new InvalidOperationException("EndgamePreparationArea missing from location: " + root.name);
        area.ValidateReferences();
        AltarAssets.Configure(area);
        // Checked after AltarAssets.Configure, so the meshes are already swapped when this throws.
        if (area.PortalPositions.Length != 7) throw new InvalidOperationException("Preparation area requires seven assigned portal positions.");
        Component altar = area.Altar;
        RoomRun run = altar.gameObject.AddComponent<RoomRun>();
        run.ReturnPoint = area.ReturnPosition;
        run.RecoveryPoint = area.RecoveryPosition;
        run.DisplayPoint = area.TabletDisplay;
        run.PortalPositions = area.PortalPositions;
        GameObject stand = area.TabletStand.gameObject;
        stand.AddComponent<TabletStand>().Run = run;
        BoxCollider standCollider = stand.AddComponent<BoxCollider>();
        // Center 0.2 up with height 0.5 spans from 0.05 below to 0.45 above the stand's origin.
        standCollider.center = Vector3.up * 0.2f;
        standCollider.size = new Vector3(0.8f, 0.5f, 0.8f);
        altar.gameObject.AddComponent<RoomActivator>().Run = run;
        Transform stance = area.DungeonMasterPosition;
        // Skips placement when a trader already sits under the stance, so a second dungeon master
        // is not added.
        if (stance.GetComponentInChildren<Trader>(true) == null) {
            GameObject cosmetic = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_DungeonMaster"), stance);
            cosmetic.name = "VE_DungeonMaster";
            cosmetic.transform.localPosition = Vector3.zero; cosmetic.transform.localRotation = Quaternion.identity;
        }
    }
}
