/*
 * Builds the Infested Mines trial from an embedded asset bundle that holds the encounter rooms and
 * a dungeon room containing a "MistlandsAltar" marker. RegisterRoom adds the discovery runestone
 * and clones the room. RegisterAltar then turns the marker into the networked VE_MistlandsAltar
 * prefab, after which the marker is destroyed and an instance of that prefab is placed where it
 * stood, before the room goes to the dungeon manager. Each loader opens the bundle from the
 * assembly resource and unloads it in a finally block. IsEntrance matches a saved network record
 * against the altar's prefab hash.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Reflection;
using BepInEx;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using System.Linq;
namespace ValheimEndgame
{
    // The Mistlands Tablet's entry: an authored altar from the embedded bundle,
    // nested inside a small room of the Infested Mines. A persistent ZNetView
    // is added to the altar.
    internal static class MineRoom
    {
        internal const string PrefabName = "VE_MistlandsAltar";
        private const string RoomName = "VE_MineTrialRoom";

        /// <summary>
        /// The match uses the prefab hash only, so any record of VE_MistlandsAltar qualifies.
        /// GetStableHashCode gives the same value on every machine.
        /// </summary>
        internal static bool IsEntrance(ZDO record)
        {
            return record.GetPrefab() == PrefabName.GetStableHashCode();
        }

        internal static void LoadEncounterRooms()
        {
            AssetBundle bundle = LoadBundle();
            try
            {
                RoomAssets.Load(bundle);
            }
            finally
            {
                // Unload(false) releases the bundle but keeps the objects already loaded from it.
                // Both loaders unload, so the next LoadBundle can load the same bundle again.
                bundle.Unload(false);
            }
        }
        /// <summary>
        /// Copies the whole resource into memory because AssetBundle.LoadFromMemory takes a byte
        /// array. A missing resource or an unloadable bundle throws, and the caller must unload the
        /// returned bundle.
        /// </summary>
        private static AssetBundle LoadBundle()
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ValheimEndgame.mines")
                ?? throw new InvalidOperationException("Mistlands room bundle is missing."))
            using (MemoryStream data = new MemoryStream())
            {
                stream.CopyTo(data);
                return AssetBundle.LoadFromMemory(data.ToArray())
                    ?? throw new InvalidOperationException("Cannot load the Mistlands room bundle.");
            }
        }
        /// <summary>
        /// Transform.Find searches direct children or a slash path, so each marker must sit
        /// directly under parent.
        /// </summary>
        private static Transform Marker(Transform parent, string name)
        {
            return parent.Find(name)
                ?? throw new InvalidOperationException(
                    "Mistlands altar prefab is missing " + name + ".");
        }
        /// <summary>
        /// The source must carry no ZNetView and no Teleport anywhere in its hierarchy, because
        /// exactly one persistent ZNetView is added here.
        /// </summary>
        private static void RegisterAltar(GameObject source)
        {
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null)
                return;
            GameObject altar = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            if (altar.GetComponent<ZNetView>() != null ||
                altar.GetComponentsInChildren<Teleport>(true).Length != 0)
                throw new InvalidOperationException(
                    "The authored mine altar must not contain network or teleport components.");
            ZNetView altarView = altar.AddComponent<ZNetView>();
            // Persistent, so the altar's network record is kept with the world save.
            altarView.m_persistent = true;
            // The direct children of PortalPositions become the portal array in hierarchy order,
            // so that marker needs 1 to 7 children. Vector3.zero centres the stand collider on the
            // stand marker.
            RoomRun run = AltarSetup.Configure(altar, Marker(altar.transform, "ReturnPosition"),
                Marker(altar.transform, "RecoveryPosition"), Marker(altar.transform, "TabletDisplay"),
                Marker(altar.transform, "PortalPositions").Cast<Transform>().ToArray(),
                Marker(altar.transform, "TabletStand"), Vector3.zero);
            run.Rewards = Marker(altar.transform, "RewardChestPosition").gameObject.AddComponent<RewardChest>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(altar, false));
            if (ZNetScene.instance != null)
                PrefabManager.Instance.RegisterToZNetScene(altar);
        }

        // Load the authored mine room from the embedded bundle, replace its
        // altar marker with the Mistlands altar, and register the room.
        internal static void RegisterRoom()
        {
            // Returns early once the room is registered, so neither the runestone nor the bundle
            // is processed again.
            if (Jotunn.Entities.CustomRoom.IsCustomRoom(RoomName))
                return;

            // Discovery rune for the Infested Mines trial, cloned from the
            // Mistlands boss hint rune.
            LocationRunestones.Register("VE_MineTrialRunestone", "The Mistlands Trial",
                "Craft a Mistlands Tablet at a Galdr Table with one Queen drop and two Sealbreaker fragments. Place it on this altar, then activate the altar to open three portals.\n\nEach portal is one shared attempt. Fight through two Infested rooms, then face the Queen in her hall. Return here to collect your rewards and any belongings recovered from the encounter.");

            AssetBundle bundle = LoadBundle();
            try
            {
                GameObject prefab = bundle.LoadAsset<GameObject>(RoomName);
                if (prefab == null || prefab.GetComponent<Room>() == null ||
                    prefab.GetComponentsInChildren<RoomConnection>(true).Length == 0)
                    throw new InvalidOperationException(
                        "Mistlands mine room requires a Room component and dungeon connections.");

                GameObject room = PrefabManager.Instance.CreateClonedPrefab(RoomName, prefab);
                // Resolves the bundle's mock references to vanilla assets, including those on
                // children.
                room.FixReferences(true);

                Transform altarMarker = Marker(room.transform, "MistlandsAltar");
                // The altar prefab is cloned from the marker, so it must be registered before the
                // marker is destroyed.
                RegisterAltar(altarMarker.gameObject);
                Vector3 position = altarMarker.localPosition;
                Quaternion rotation = altarMarker.localRotation;
                Vector3 scale = altarMarker.localScale;
                // DestroyImmediate removes the marker from the room prefab at once, before the
                // replacement is added and the room is registered.
                UnityEngine.Object.DestroyImmediate(altarMarker.gameObject);

                // The registered altar takes the marker's place, nested inside
                // the room with the marker's placement.
                GameObject altar = UnityEngine.Object.Instantiate(
                    PrefabManager.Instance.GetPrefab(PrefabName), room.transform);
                // Instantiate appends "(Clone)", so the name is reset to the prefab name.
                altar.name = PrefabName;
                altar.transform.localPosition = position;
                altar.transform.localRotation = rotation;
                altar.transform.localScale = scale;

                // The theme authored on the room in the bundle decides which dungeon type can use
                // it.
                RoomConfig config = new RoomConfig(room.GetComponent<Room>().m_theme.ToString());
                if (!DungeonManager.Instance.AddCustomRoom(new CustomRoom(room, false, config)))
                    throw new InvalidOperationException("Mistlands mine room registration failed.");
            }
            finally
            {
                bundle.Unload(false);
            }
        }
    }
}
