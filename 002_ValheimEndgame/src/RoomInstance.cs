/*
 * Instantiates a room prefab and wires it into a run. Environments are validated first and
 * geometry is created. Transforms are synced so the collider bounds reflect the placed room. The
 * entrance, exit, wave gate and arcane portals are then attached with this room's index.
 */
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class RoomInstance
    {
        internal GameObject Geometry { get; }
        internal Bounds Bounds { get; }

        internal RoomInstance(RoomRun run, string id, int index, Vector3 origin, Quaternion rotation)
        {
            RoomAssets.ValidateEnvironments();
            Geometry = Object.Instantiate(RoomAssets.GetPrefab(id), origin, rotation);
            Geometry.name = "VE_Room_" + id;
            Geometry.SetActive(true);
            RoomCatcher.Configure(Geometry);
            Physics.SyncTransforms();
            // The bounds start as a 1-unit cube at the origin and grow to cover every solid
            // collider.
            var bounds = new Bounds(origin, Vector3.one);
            foreach (var collider in Geometry.GetComponentsInChildren<Collider>())
                if (!collider.isTrigger) bounds.Encapsulate(collider.bounds);
            // Expand grows the total size by 12, adding 6 units on each side.
            bounds.Expand(12f);
            Bounds = bounds;
            var room = Geometry.GetComponent<EndgameRoom>();
            var exit = room.Entrance.gameObject.AddComponent<RoomPortal>();
            // The entrance acts as the exit back to the altar, with Index -1.
            exit.Run = run; exit.IsExit = true; exit.Index = -1; exit.RoomIndex = index;
            var next = room.Exit.gameObject.AddComponent<RoomPortal>();
            next.Run = run; next.IsNextRoom = true; next.RoomIndex = index;
            var gate = room.Gate.gameObject.AddComponent<WaveGate>();
            gate.Run = run; gate.RoomIndex = index;
            ArcanePortal.Configure(Geometry, run, index);
        }

        internal void Destroy()
        {
            if (Geometry == null) return;
            // The room is deactivated at once because Object.Destroy only takes effect later in
            // the frame.
            Geometry.SetActive(false); Object.Destroy(Geometry);
        }
    }
}
