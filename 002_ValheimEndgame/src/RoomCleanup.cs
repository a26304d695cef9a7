/*
 * Finds the networked objects inside a room's bounds, sorts them into actions, and then removes
 * them or moves them to a new spot. Records collects object records from every zone the bounds
 * span and keeps only those positioned inside. Occupant looks for a player in the bounds. Classify
 * maps a prefab to one of four actions. Remove and Recover both take ownership of a record before
 * changing it.
 */
namespace ValheimEndgame;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class RoomCleanup
{
  /// <summary>
  /// The zone search range is the largest zone distance from the center zone to either corner,
  /// which covers an off-center box. For example, zones spanning x from -1 to 2 with the center in
  /// zone 0 give a range of max(1, 2) = 2. Results are then filtered by exact position and
  /// deduplicated.
  /// </summary>
  internal static ZDO[] Records(Bounds bounds)
  {
    Vector2s center = ZoneSystem.GetZone(bounds.center);
    Vector2s min = ZoneSystem.GetZone(bounds.min);
    Vector2s max = ZoneSystem.GetZone(bounds.max);
    int range = Mathf.Max(new int[]
    {
      center.x - min.x,
      max.x - center.x,
      center.y - min.y,
      max.y - center.y
    });
    List<ZDO> sectorRecords = new();
    ZDOMan.instance.FindSectorObjects(center, new SimulationDistance(range, 0, true), sectorRecords);
    return sectorRecords.Where(record => bounds.Contains(record.GetPosition())).Distinct().ToArray();
  }

  internal static bool HasPlayers(Bounds bounds) =>
    Occupant(bounds) is not null;

  internal static string Occupant(Bounds bounds)
  {
    // Loaded Player objects are checked first. The network player list then catches players known
    // only by their record; entries without a character ID are skipped. The result is null when
    // nobody is inside.
    foreach (Player player in Player.GetAllPlayers())
      if (bounds.Contains(player.transform.position))
        return player.GetPlayerName();
    foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
    {
      if (player.m_characterID.IsNone())
        continue;
      ZDO record = ZDOMan.instance.GetZDO(player.m_characterID);
      if (record is not null && bounds.Contains(record.GetPosition()))
        return player.m_name;
    }
    return null;
  }

  /// <summary>
  /// Order decides ties. A null prefab is retained. Hazards and encounter objects are removed even
  /// if they carry loot. Players are reported before loot checks. Anything with items, tombstones,
  /// containers or ragdolls anywhere in its children is recovered before the generic character and
  /// projectile removal.
  /// </summary>
  internal static Action Classify(GameObject prefab)
  {
    if (prefab == null)
      return Action.Retain;
    if (prefab.GetComponent<RoomHazard>() != null || prefab.GetComponent<EncounterEventObject>() != null)
      return Action.Remove;
    if (prefab.GetComponent<Player>() != null)
      return Action.Player;
    if (prefab.GetComponentInChildren<ItemDrop>(true) != null ||
        prefab.GetComponentInChildren<TombStone>(true) != null ||
        prefab.GetComponentInChildren<Container>(true) != null ||
        prefab.GetComponentInChildren<Ragdoll>(true) != null)
      return Action.Recover;
    if (prefab.GetComponent<Character>() != null || prefab.GetComponent<Projectile>() != null ||
        prefab.GetComponent<TimedDestruction>() != null || prefab.GetComponentInChildren<Aoe>(true) != null)
      return Action.Remove;
    // A non-persistent object is removed only when every behaviour in it, children included, is
    // one of the listed networking or effect types. Any other behaviour keeps it.
    ZNetView netView = prefab.GetComponent<ZNetView>();
    if (netView != null && !netView.m_persistent)
    {
      bool knownInfrastructure = true;
      foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
        if (component is not ZNetView and not ZSyncTransform and not ZSFX and not LightFlicker and not EffectFade and not TimedDestruction)
        {
          knownInfrastructure = false;
          break;
        }
      if (knownInfrastructure)
        return Action.Remove;
    }
    return Action.Retain;
  }

  internal static void Remove(ZDO record)
  {
    // If a live instance exists it is destroyed through the scene; otherwise only the bare record
    // is destroyed.
    record.SetOwner(ZNet.GetUID());
    GameObject instance = ZNetScene.instance.FindInstance(record.m_uid);
    if (instance != null)
      ZNetScene.instance.Destroy(instance);
    else
      ZDOMan.instance.DestroyZDO(record);
  }

  /// <summary>
  /// With distant set, the record is made persistent and force-sent after the move. Tombstones also
  /// get their spawn point moved to the new position.
  /// </summary>
  internal static void Recover(ZDO record, Vector3 position, bool distant = false)
  {
    record.SetOwner(ZNet.GetUID());
    GameObject instance = ZNetScene.instance.FindInstance(record.m_uid);
    GameObject prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
    if (distant)
      record.Persistent = true;
    if (prefab.GetComponent<TombStone>() != null)
      record.Set(ZDOVars.s_spawnPoint, position);
    record.SetPosition(position);
    if (instance != null)
    {
      // Target positions are computed before the root moves, so each body ends up shifted by
      // exactly the root's movement no matter what moving the root does to it. Velocities are
      // zeroed so nothing keeps sliding.
      Vector3 movement = position - instance.transform.position;
      Rigidbody[] bodies = instance.GetComponentsInChildren<Rigidbody>(true);
      Vector3[] positions = new Vector3[bodies.Length];
      for (int index = 0; index < bodies.Length; index++)
        positions[index] = bodies[index].position + movement;
      instance.transform.position = position;
      for (int index = 0; index < bodies.Length; index++)
      {
        bodies[index].position = positions[index];
        bodies[index].linearVelocity = Vector3.zero;
        bodies[index].angularVelocity = Vector3.zero;
      }
      instance.GetComponent<ZSyncTransform>()?.SyncNow();
      // For a distant move into an area that is not yet ready, the instance is deactivated.
      if (distant && !ZNetScene.instance.IsAreaReady(position))
        instance.SetActive(false);
    }
    // Clears the encounter tags so the recovered object no longer counts as part of an encounter.
    record.Set("VE_Encounter", "");
    record.Set("VE_EncounterOwner", ZDOID.None);
    if (distant)
      ZDOMan.instance.ForceSendZDO(record.m_uid);
  }

  internal enum Action { Player, Recover, Remove, Retain }
}
