/*
 * Spawns a room's geometry for a run, plus a stripped copy for replays. The constructor names the
 * instance with "VE_Room_" so Presentation can map a replay name back to the room. It then
 * attaches music monitors, water materials, portals and gates. Destroy releases the water
 * materials and clears location music. OwnedMaterials ties replay materials to the replay copy's
 * lifetime.
 */
using System;
namespace ValheimEndgame;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class RoomInstance
{
  private readonly Material[] waterMaterials;
  internal GameObject Geometry { get; }
  internal Bounds Bounds { get; }
  internal const string ReplayPrefix = "VE_Room_";

  internal RoomInstance(RoomRun run, string id, int index, Vector3 origin)
  {
    RoomAssets.ValidateEnvironments();
    GameObject source = RoomAssets.GetPrefab(id);
    Geometry = UnityEngine.Object.Instantiate(source, origin, Quaternion.identity);
    Geometry.name = ReplayPrefix + id;
    Geometry.SetActive(true);
    CameraToolsReplay.Structure(Geometry, Geometry.name);
    // Only looping volumes get a playback monitor.
    foreach (MusicVolume volume in Geometry.GetComponentsInChildren<MusicVolume>(true))
      if (volume.m_loopMusic)
        volume.gameObject.AddComponent<RoomMusicPlayback>().Configure(volume);
    RoomCatcher.Configure(Geometry);
    EndgameRoom endgameRoom = Geometry.GetComponent<EndgameRoom>();
    Bounds = endgameRoom.BoundsAt(origin);
    waterMaterials = RoomWater.Configure(Geometry, Bounds);
    // The entrance portal uses Index -1 and is Shared when one portal serves as both entrance and
    // exit; otherwise it is Return. A separate Advance exit and its gate exist only when the
    // portal is not shared.
    RoomPortal entrance = endgameRoom.Entrance.gameObject.AddComponent<RoomPortal>();
    entrance.Run = run;
    entrance.Index = -1;
    entrance.RoomIndex = index;
    entrance.Role = endgameRoom.SharedEntranceExit ? RoomPortalRole.Shared : RoomPortalRole.Return;
    endgameRoom.EntranceGate.gameObject.AddComponent<WaveGate>().Configure(run, index, entrance.Role, endgameRoom.Entrance.forward);
    if (!endgameRoom.SharedEntranceExit)
    {
      RoomPortal exit = endgameRoom.Exit.gameObject.AddComponent<RoomPortal>();
      exit.Run = run;
      exit.Role = RoomPortalRole.Advance;
      exit.RoomIndex = index;
      endgameRoom.Gate.gameObject.AddComponent<WaveGate>().Configure(run, index, exit.Role, endgameRoom.Exit.forward);
    }
    ArcanePortal.Configure(Geometry, run, index);
    GroveDeerTracking.Configure(Geometry, run, index);
  }

  internal static GameObject Presentation(string name, Vector3 position, Quaternion rotation)
  {
    // A name without the prefix yields an empty ID, which HasRoom rejects, so the result is null.
    string roomId = name.StartsWith(ReplayPrefix, StringComparison.Ordinal)
      ? name.Substring(ReplayPrefix.Length) : "";
    if (!RoomAssets.HasRoom(roomId))
      return null;
    // Wake and setup components must see their final transform/parent before they
    // run, or streamed replay clients can attach terrain state to the scene root.
    GameObject hiddenParent = new("VE_Room replay staging");
    hiddenParent.SetActive(false);
    GameObject presentation;
    Material[] replayMaterials;
    try
    {
      presentation = UnityEngine.Object.Instantiate(
        RoomAssets.GetPrefab(roomId), position, rotation, hiddenParent.transform);
      // The replay copy is left without teleports or music volumes.
      foreach (Teleport teleporter in presentation.GetComponentsInChildren<Teleport>(true))
        UnityEngine.Object.DestroyImmediate(teleporter);
      foreach (MusicVolume music in presentation.GetComponentsInChildren<MusicVolume>(true))
        UnityEngine.Object.DestroyImmediate(music);
      // Detaching keeps the world transform. The finally block destroys the staging parent even if
      // instantiation throws.
      presentation.transform.SetParent(null, true);
    }
    finally { UnityEngine.Object.Destroy(hiddenParent); }
    presentation.name = name;
    presentation.SetActive(true);
    replayMaterials = RoomWater.Configure(
      presentation, presentation.GetComponent<EndgameRoom>().BoundsAt(position));
    // The materials are destroyed together with the presentation.
    presentation.AddComponent<OwnedMaterials>().Materials = replayMaterials;
    return presentation;
  }

  internal void Destroy()
  {
    // The materials are released even when Geometry is already gone.
    foreach (Material material in waterMaterials)
      if (material != null) UnityEngine.Object.Destroy(material);
    if (Geometry == null) return;
    MusicMan musicMan = MusicMan.instance;
    if (musicMan != null)
      foreach (MusicVolume volume in Geometry.GetComponentsInChildren<MusicVolume>(true))
        if (volume.m_stopMusicOnExit && musicMan.m_locationMusic == volume.m_musicName)
          musicMan.LocationMusic(null);
    // Deactivation hides the room at once, since Destroy waits until the end of the frame.
    Geometry.SetActive(false);
    UnityEngine.Object.Destroy(Geometry);
  }
}

internal sealed class OwnedMaterials : MonoBehaviour
{
  internal Material[] Materials = Array.Empty<Material>();

  private void OnDestroy()
  {
    foreach (Material material in Materials)
      if (material != null) Destroy(material);
  }
}
