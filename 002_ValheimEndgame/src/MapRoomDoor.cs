/*
 * Defines the Map Room Key item and the door prefab that requires it. RegisterKey must come first:
 * Register looks up the key prefab and throws if it is absent. Register then clones the queen
 * dungeon door, calls RoomKit.MakeStatic on it, renames it and sets its key item before adding it
 * as a prefab. Both methods return without changes when their prefab already exists.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimEndgame
{
    // Reuses the vanilla queen dungeon door prefab, renamed and keyed to the
    // Map Room Key.
    internal static class MapRoomDoor
    {
        internal const string PrefabName = "VE_MapRoomDoor";
        internal const string KeyPrefabName = "VE_MapRoomKey";

        // Registered on the OnVanillaPrefabsAvailable event (by Plugin).
        internal static void RegisterKey()
        {
            if (PrefabManager.Instance.GetPrefab(KeyPrefabName) != null)
                return;
            // The key is cloned from the Dvergr key and crafted at a level-1 workbench from 9 key
            // fragments and 3 queen trophies.
            var key = new CustomItem(KeyPrefabName, "DvergrKey", new ItemConfig
            {
                Name = "Map Room Key", Description = "Opens the door to the map room.",
                CraftingStation = "piece_workbench", MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("DvergrKeyFragment", 9, 0, true),
                    new RequirementConfig("TrophySeekerQueen", 3, 0, true)
                }
            });
            // A false result from AddItem is fatal, which keeps Register from ever finding a
            // half-registered key.
            if (!ItemManager.Instance.AddItem(key))
                throw new InvalidOperationException("Map Room Key registration failed.");
        }

        // Clone the vanilla queen door (dungeon_queen_door); called by
        // ShrineLocation at OnVanillaLocationsAvailable.
        internal static void Register()
        {
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null)
                return;
            GameObject key = PrefabManager.Instance.GetPrefab(KeyPrefabName);
            if (key == null)
                throw new InvalidOperationException("Map Room Key is unavailable.");
            GameObject door = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "dungeon_queen_door");
            if (door == null)
                throw new InvalidOperationException("Queen door prefab is unavailable.");
            RoomKit.MakeStatic(door, true);
            Door component = door.GetComponent<Door>();
            if (component == null || door.GetComponent<ZNetView>() == null)
                throw new InvalidOperationException(
                    "Map room door requires Door and ZNetView components.");
            component.m_name = "Map Room Door";
            // The door stores the ItemDrop component from the registered key prefab, not a new
            // instance.
            component.m_keyItem = key.GetComponent<ItemDrop>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(door, false));
            // Jotunn adds custom prefabs to ZNetScene when the scene is created. If the scene
            // already exists, the door is registered to it directly.
            if (ZNetScene.instance != null)
                PrefabManager.Instance.RegisterToZNetScene(door);
        }
    }
}
