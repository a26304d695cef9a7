/*
 * Builds static decoration prefabs for rooms by cloning game prefabs. Register clones each source
 * named in a bundled text asset under a "VE_kit_" name and strips it with MakeStatic. MakeStatic
 * destroys most behaviours and every rigidbody, and moves solid colliders to the static_solid
 * layer. IsWallSpike lets the spike kits keep their damage Aoe.
 */
namespace ValheimEndgame;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class RoomKit
{
  private static readonly string[] SpikeKits =
  {
    "VE_kit_Ashlands_Fortress_Wall_Spikes",
    "VE_kit_piece_stakewall_blackwood",
    "VE_kit_piece_dvergr_sharpstakes"
  };

  internal static void Register(AssetBundle bundle)
  {
    GameObject light = bundle.LoadAsset<GameObject>("VE_RoomLight");
    // Skipped when a prefab with that name is already registered, so a repeated Register adds no
    // duplicate.
    if (light != null && PrefabManager.Instance.GetPrefab(light.name) == null)
    {
      MakeStatic(light);
      PrefabManager.Instance.AddPrefab(new CustomPrefab(light, false));
    }

    TextAsset sources = bundle.LoadAsset<TextAsset>("VE_kit_sources");
    if (sources == null)
      return;
    // The text holds one source name per line. Trimming drops "\r" endings, blank lines are
    // skipped, and existing clones are skipped. A source the game lacks throws and stops
    // registration.
    foreach (string line in sources.text.Split('\n'))
    {
      string source = line.Trim();
      if (source.Length == 0)
        continue;
      string name = "VE_kit_" + source;
      if (PrefabManager.Instance.GetPrefab(name) != null)
        continue;
      GameObject original = PrefabManager.Instance.GetPrefab(source);
      if (original == null)
        throw new System.InvalidOperationException("Missing room kit source: " + source);
      GameObject kit = PrefabManager.Instance.CreateClonedPrefab(name, original);
      // Objects a Fireplace toggles, and children named "_enabled", are collected before stripping
      // because MakeStatic destroys the Fireplace that would enable them. Afterwards they are
      // forced active so the static clone shows them.
      List<GameObject> requiredExtensions = new();
      foreach (Fireplace fire in kit.GetComponentsInChildren<Fireplace>(true))
      {
        if (fire.m_enabledObject != null) requiredExtensions.Add(fire.m_enabledObject);
        if (fire.m_enabledObjectHigh != null) requiredExtensions.Add(fire.m_enabledObjectHigh);
      }
      foreach (Transform child in kit.GetComponentsInChildren<Transform>(true))
        if (child.name == "_enabled")
          requiredExtensions.Add(child.gameObject);
      MakeStatic(kit);
      foreach (GameObject extension in requiredExtensions)
        extension.SetActive(true);
      PrefabManager.Instance.AddPrefab(new CustomPrefab(kit, false));
    }
  }

  internal static void MakeStatic(GameObject root, bool preserveDoor = false)
  {
    EndgameRoom roomCore = root.GetComponent<EndgameRoom>();
    // Kept behaviours are EndgameRoom, EnvZone, LightFlicker, LightLod, ZSFX and WaterVolume, plus
    // MusicVolume only when the root is an EndgameRoom. With preserveDoor, Door and ZNetView
    // survive, as do teleports on the room's entrance or exit. Wall-spike Aoe stays, with its
    // self-damage set to zero.
    foreach (MonoBehaviour component in root.GetComponentsInChildren<MonoBehaviour>(true))
      if (component is not (EndgameRoom or EnvZone or LightFlicker or LightLod or ZSFX) &&
          (roomCore == null || component is not MusicVolume) &&
          component is not WaterVolume)
      {
        if (component is Aoe ember && IsWallSpike(ember.transform, root.transform))
          ember.m_damageSelf = 0f;
        else if (!(preserveDoor && component is Door or ZNetView) &&
            !(component is Teleport && roomCore != null &&
              (component.transform == roomCore.Entrance || component.transform == roomCore.Exit)))
          Object.DestroyImmediate(component);
      }
    foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))
      Object.DestroyImmediate(body);
    int solid = LayerMask.NameToLayer("static_solid");
    int pathblocker = LayerMask.NameToLayer("pathblocker");
    int blocker = LayerMask.NameToLayer("blocker");
    // Non-trigger colliders move to static_solid unless they are on the pathblocker or blocker
    // layer.
    foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
      if (!collider.isTrigger && collider.gameObject.layer != pathblocker && collider.gameObject.layer != blocker)
        collider.gameObject.layer = solid;
  }

  private static bool IsWallSpike(Transform child, Transform root)
  {
    // Walks from the child up to the root inclusive and matches names with or without "(Clone)".
    // Stopping at the root ignores any ancestors above it.
    for (Transform current = child; current != null; current = current.parent)
    {
      foreach (string name in SpikeKits)
        if (current.name == name || current.name == name + "(Clone)")
          return true;
      if (current == root)
        break;
    }
    return false;
  }
}
