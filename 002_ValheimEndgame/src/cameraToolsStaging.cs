/*
 * Offers the mod's rooms to an optional staging tool through reflection. Initialize locates the
 * hooks type and checks its Version constant. It then hands RoomProvider three callbacks: the
 * loaded room ids, Build to place a room, and Anchors to report where subject and player belong.
 * If the hooks also expose StagedCreatures, Staged is registered, so staging a boss pauses this
 * mod's behaviours through a StagedBossMechanics marker.
 */
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/*
 * Optional bridge to cameraTools' public staging API. The reflection contract is
 * deliberately minimal so cameraTools changes cannot turn this into a hard plugin dependency.
 */
namespace ValheimEndgame
{
    internal static class CameraToolsStaging
    {
        internal const string Guid = "modAuthorName.cameraTools";
        private const string HooksType = "cameraTools.Staging.StageHooks";
        private const int ContractVersion = 1;

        internal static void Initialize()
        {
            Type hooks = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "cameraTools") continue;
                hooks = assembly.GetType(HooksType, false);
                if (hooks != null) break;
            }
            if (hooks == null) return;

            var version = hooks.GetField("Version", BindingFlags.Public | BindingFlags.Static)
                ?.GetRawConstantValue();
            if (!(version is int) || (int)version != ContractVersion)
            {
                Debug.LogWarning("[Valheim Endgame] This cameraTools has a different staging " +
                    "contract; ct_stage cannot build rooms.");
                return;
            }
            try
            {
                var provider = hooks.GetMethod("RoomProvider", BindingFlags.Public | BindingFlags.Static)
                    ?? throw new MissingMethodException(hooks.FullName, "RoomProvider");
                // Reflection invocation reports argument mismatches as ArgumentException and wraps
                // errors thrown inside the hook in TargetInvocationException; both are caught
                // below.
                provider.Invoke(null, new object[]
                {
                    new Func<string[]>(() => RoomAssets.LoadedRooms.ToArray()),
                    new Func<string, Vector3, GameObject>(Build),
                    new Func<GameObject, Vector3[]>(Anchors)
                });
                // StagedCreatures is optional; without it rooms still build, but bosses are not
                // paused.
                var staged = hooks.GetMethod("StagedCreatures", BindingFlags.Public | BindingFlags.Static);
                staged?.Invoke(null, new object[] { new Action<GameObject, bool>(Staged) });
                Debug.Log("[Valheim Endgame] cameraTools found: ct_stage can build rooms.");
            }
            catch (Exception exception) when (exception is ArgumentException || exception is System.Reflection.TargetException ||
                exception is TargetInvocationException || exception is MissingMethodException)
            {
                Debug.LogWarning("[Valheim Endgame] cameraTools staging contract could not be " +
                    "bound: " + exception.Message);
            }
        }

        /// <summary>
        /// Only registered uber bosses, or bosses already staged (disabling a boss's own
        /// behaviour unregisters it). Staging disables their enabled behaviours from this
        /// namespace except AscendantLook and records them; unstaging destroys the marker, which
        /// re-enables them. Behaviours already disabled are not recorded, so they stay off.
        /// </summary>
        private static void Staged(GameObject creature, bool staged)
        {
            if (!creature.TryGetComponent(out Character character) ||
                !UberBossRegistry.Loaded.Contains(character) && creature.GetComponent<StagedBossMechanics>() == null) return;
            var mechanics = creature.GetComponent<StagedBossMechanics>();
            if (!staged)
            {
                if (mechanics != null) UnityEngine.Object.Destroy(mechanics);
                return;
            }
            // Staging the same creature again keeps the first marker and its record of paused
            // behaviours.
            if (mechanics != null) return;
            mechanics = creature.AddComponent<StagedBossMechanics>();
            // Searches children, inactive ones included, so mechanics on child objects are paused
            // too.
            foreach (var behaviour in creature.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour.GetType().Namespace != "ValheimEndgame" ||
                    behaviour is AscendantLook || behaviour is StagedBossMechanics || !behaviour.enabled) continue;
                behaviour.enabled = false;
                mechanics.Paused.Add(behaviour);
            }
        }

        private static GameObject Build(string id, Vector3 origin)
        {
            // Unknown ids return null to the caller instead of throwing.
            if (!RoomAssets.HasRoom(id)) return null;
            var copy = UnityEngine.Object.Instantiate(RoomAssets.GetPrefab(id), origin, Quaternion.identity);
            copy.name = "VE_StagedRoom_" + id;
            copy.SetActive(true);
            RoomCatcher.Configure(copy);
            return copy;
        }

        private static Vector3[] Anchors(GameObject roomObject)
        {
            var room = roomObject.GetComponent<EndgameRoom>();
            // The returned vectors are, in order, the subject's position, its facing direction and
            // the player's standing point. Without a boss spawn, the subject is the centre of the
            // room's bounds and it faces world forward.
            var bossSpawn = room.BossSpawn;
            var subject = bossSpawn != null ? bossSpawn.position
                : room.BoundsAt(roomObject.transform.position).center;
            var forward = bossSpawn != null ? bossSpawn.forward : Vector3.forward;
            // The player stands 3 m in front of the entrance, moved onto the floor when RoomFloor
            // finds one there; otherwise the raw point is kept.
            var player = room.Entrance.position + room.Entrance.forward * 3f;
            if (RoomFloor.Find(roomObject, player, out var floorPoint)) player = floorPoint;
            return new[] { subject, forward, player };
        }
    }

    /*
     * Pause only mechanics this mod authored, and reverse those exact edits if staging is
     * disposed.
     */
    internal sealed class StagedBossMechanics : MonoBehaviour
    {
        internal readonly List<MonoBehaviour> Paused = new();

        private void OnDestroy()
        {
            foreach (var behaviour in Paused)
            {
                // Behaviours destroyed while paused are skipped.
                if (behaviour != null) behaviour.enabled = true;
            }
        }
    }
}
