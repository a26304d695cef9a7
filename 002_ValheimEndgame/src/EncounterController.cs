/*
 * Registers an invisible, persistent network prefab that carries EncounterController and RoomRun,
 * then relinks saved controller records to their source altar records on world load through a
 * shared identity string. Both sides of every link are cleared first. A link is restored only when
 * exactly one controller and exactly one altar share an identity. Altars flagged as ready to close
 * that have no controller left are reset to inactive. Bind turns a record's stored return and
 * recovery positions into child marker transforms on a run.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class EncounterController : MonoBehaviour
{
    internal const string PrefabName = "VE_EncounterController";
    internal const string AltarKey = "VE_SourceAltar";
    internal const string LinkKey = "VE_EncounterController";
    internal const string ReturnKey = "VE_ReturnPosition";
    internal const string ReturnRotationKey = "VE_ReturnRotation";
    internal const string RecoveryKey = "VE_RecoveryPosition";
    internal const string MapKey = "VE_ExteriorPosition";
    internal const string SourceIdentityKey = "VE_AltarIdentity";
    internal const string ClosureReadyKey = "VE_ClosureReady";

    internal static void Register()
    {
        // Returning early keeps repeated calls from adding a second prefab under the same name.
        if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
        GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
        // Stripping the collider and mesh components gives the controller no physical or visible
        // presence. The persistent flag set below keeps its record saved with the world.
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
        prefab.GetComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<EncounterController>();
        prefab.AddComponent<RoomRun>();
        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
    }

    /// <summary>
    /// Controller records are identified by prefab hash, and GetStableHashCode gives the same value
    /// in every session, so saved records still match.
    /// </summary>
    internal static bool IsController(ZDO record) => record.GetPrefab() == PrefabName.GetStableHashCode();

    internal static void ReconnectSavedEncounters()
    {
        // Candidate altars are non-controller records that have a non-empty identity and pass
        // IsAltar, grouped by identity. A group holding more than one record means the identity is
        // ambiguous.
        var altarsByIdentity = ZDOMan.instance.m_objectsByID.Values.Where(record =>
            !IsController(record) && record.GetString(SourceIdentityKey).Length != 0 && IsAltar(record))
            .GroupBy(record => record.GetString(SourceIdentityKey)).ToDictionary(group => group.Key, group => group.ToArray());
        // Every candidate altar is unlinked first, so an altar whose controller is gone or
        // ambiguous stays unlinked. The literal key here is the same string as LinkKey.
        foreach (ZDO abandonedAltar in altarsByIdentity.Values.SelectMany(records => records)) abandonedAltar.Set("VE_EncounterController", ZDOID.None);

        // Controllers are grouped by their saved identity. Controllers with no identity fall into
        // the empty-string group, which never matches an altar because altars need a non-empty
        // identity.
        foreach (IGrouping<string, ZDO> link in ZDOMan.instance.m_objectsByID.Values.Where(IsController)
                     .GroupBy(record => record.GetString(SourceIdentityKey)))
        {
            ZDO[] controllers = link.ToArray();
            // Every controller in the group loses its altar link before matching, so only a
            // one-to-one pair gets relinked below.
            foreach (ZDO abandonedController in controllers) abandonedController.Set(AltarKey, ZDOID.None);
            // For example, two controllers saved with identity "a", or one controller and two
            // altars with "a", are both skipped with a warning and left unlinked.
            if (controllers.Length != 1 || !altarsByIdentity.TryGetValue(link.Key, out ZDO[] altars) || altars.Length != 1)
            {
                Debug.LogWarning("[Valheim Endgame] Saved encounter retained: source altar is missing or ambiguous.");
                continue;
            }
            ZDO controller = controllers[0], altar = altars[0];
            controller.Set(AltarKey, altar.m_uid);
            altar.Set("VE_EncounterController", controller.m_uid);
        }

        // Closure finishes only for flagged altars where no controller record still carries the
        // same identity. The full record scan runs once per such altar.
        foreach (ZDO altar in altarsByIdentity.Values.SelectMany(records => records))
            if (altar.GetBool(ClosureReadyKey) && !ZDOMan.instance.m_objectsByID.Values.Any(record =>
                    IsController(record) && record.GetString(SourceIdentityKey) == altar.GetString(SourceIdentityKey)))
                FinishClosure(altar);
    }

    /// <summary>
    /// Takes local ownership so the writes that follow come from this peer. It then resets the
    /// altar's room state, player and cleanup fields, clears the closure flag and forces the record
    /// out so clients see the reset.
    /// </summary>
    internal static void FinishClosure(ZDO altar)
    {
        altar.SetOwner(ZNet.GetUID());
        altar.Set("VE_EncounterController", ZDOID.None);
        altar.Set("VE_Room_State", (int)RoomState.Inactive);
        altar.Set("VE_Room_Player", 0L);
        altar.Set("VE_Room_CleanupStatus", "");
        altar.Set(ClosureReadyKey, false);
        ZDOMan.instance.ForceSendZDO(altar.m_uid);
    }

    internal static bool IsAltar(ZDO record)
    {
        // Mine room entrances always count as altars. Any other record must be a location proxy
        // whose stored location hash matches one of the two named locations.
        if (MineRoom.IsEntrance(record)) return true;
        GameObject prefab = ZNetScene.instance.GetPrefab(record.GetPrefab());
        int location = record.GetInt(ZDOVars.s_location);
        return prefab != null && prefab.GetComponent<LocationProxy>() != null &&
            (location == "MWL_MapRoom1".GetStableHashCode() || location == "MWL_ShrineEvent1".GetStableHashCode());
    }

    /// <summary>
    /// The child is parented without keeping world values, then its world position and Euler
    /// rotation are assigned directly.
    /// </summary>
    internal static Transform Marker(Transform parent, string name, Vector3 position, Vector3 rotation = default)
    {
        Transform marker = new GameObject(name).transform;
        marker.SetParent(parent, false);
        marker.position = position;
        marker.rotation = Quaternion.Euler(rotation);
        return marker;
    }

    internal static void Bind(RoomRun run, ZDO record)
    {
        // Binding happens only once: a run that already has a return point is left alone. A zero
        // return position counts as missing and throws, while a missing recovery position falls
        // back to the world origin.
        if (run.ReturnPoint != null) return;
        Vector3 back = record.GetVec3(ReturnKey, Vector3.zero);
        if (back == Vector3.zero) throw new InvalidOperationException("Encounter return position is missing.");
        run.ReturnPoint = Marker(run.transform, "Return", back, record.GetVec3(ReturnRotationKey, Vector3.zero));
        run.RecoveryPoint = Marker(run.transform, "Recovery", record.GetVec3(RecoveryKey, Vector3.zero));
    }
}
