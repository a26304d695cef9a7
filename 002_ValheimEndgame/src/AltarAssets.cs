/*
 * Gives an endgame area's altar and tablet-stand socket the mesh, materials and collision shape of
 * two existing game prefabs, then attaches the run components. AltarAssets.Configure copies the
 * offering-altar visual onto the altar's "altar" child and the totem-holder visual onto the
 * stand's "socket" child, then recalculates the altar's LOD bounds for the new meshes.
 * AltarSetup.Configure adds a RoomRun, a TabletStand with a box collider, and a RoomActivator,
 * links each one to the same RoomRun, and returns that run for further setup.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace ValheimEndgame
{
    internal static class AltarAssets
    {
        internal static void Configure(EndgamePreparationArea area)
        {
            // Transform.Find returns null when the child is absent, and Bind then throws because
            // target is null. Both children must therefore exist.
            Bind(area.Altar.Find("altar"), "offeraltar_deer", "altar");
            Bind(area.TabletStand.Find("socket"), "goblinking_totemholder", "socket");
            // This runs after the mesh swap. Passing true also reaches LOD groups on inactive
            // children.
            foreach (LODGroup group in area.Altar.GetComponentsInChildren<LODGroup>(true))
                group.RecalculateBounds();
        }

        /// <summary>
        /// All seven lookups must succeed and the source mesh must have vertices. Otherwise it
        /// throws, naming prefab/child, before the target is changed.
        /// </summary>
        private static void Bind(Transform target, string prefab, string child)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefab);
            Transform visual = source != null ? source.transform.Find(child) : null;
            MeshFilter sourceFilter = visual != null ? visual.GetComponent<MeshFilter>() : null;
            MeshRenderer sourceRenderer = visual != null ? visual.GetComponent<MeshRenderer>() : null;
            MeshFilter targetFilter = target != null ? target.GetComponent<MeshFilter>() : null;
            MeshRenderer targetRenderer = target != null ? target.GetComponent<MeshRenderer>() : null;
            MeshCollider targetCollider = target != null ? target.GetComponent<MeshCollider>() : null;
            // A mesh with zero vertices counts as missing, so the target is never given an empty
            // mesh.
            if (sourceFilter == null || sourceFilter.sharedMesh == null || sourceFilter.sharedMesh.vertexCount == 0
                || sourceRenderer == null || targetFilter == null || targetRenderer == null || targetCollider == null)
                throw new InvalidOperationException(
                    "Altar visual source or target is incomplete: " + prefab + "/" + child);
            targetFilter.sharedMesh = sourceFilter.sharedMesh;
            targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
            // The collider uses the same mesh as the renderer, so the collision shape matches the
            // visible shape.
            targetCollider.sharedMesh = sourceFilter.sharedMesh;
        }
    }
    internal static class AltarSetup
    {
        /// <summary>
        /// standCenter is the local centre of the stand's box collider. Preparation areas pass
        /// Vector3.up * 0.2f and the mine altar passes Vector3.zero.
        /// </summary>
        internal static RoomRun Configure(GameObject altar, Transform returnPoint, Transform recoveryPoint, Transform displayPoint,
            Transform[] portals, Transform stand, Vector3 standCenter)
        {
            // Only 1 to 7 portal markers are accepted. An empty array or one with eight entries
            // throws before any component is added.
            if (portals.Length < 1 || portals.Length > 7)
                throw new InvalidOperationException("An altar requires between one and seven portal positions.");
            RoomRun run = altar.AddComponent<RoomRun>();
            run.ReturnPoint = returnPoint;
            run.RecoveryPoint = recoveryPoint;
            run.DisplayPoint = displayPoint;
            run.PortalPositions = portals;
            TabletStand tabletStand = stand.gameObject.AddComponent<TabletStand>();
            tabletStand.Run = run;
            BoxCollider collider = stand.gameObject.AddComponent<BoxCollider>();
            collider.center = standCenter;
            // This is a fixed box, 0.8 wide, 0.5 high and 0.8 deep, in the stand's local space.
            collider.size = new Vector3(0.8f, 0.5f, 0.8f);
            RoomActivator activator = altar.AddComponent<RoomActivator>();
            activator.Run = run;
            return run;
        }
    }
}
