/*
 * Makes a boss immune to damage until a set of destructible objects spawned around it are
 * destroyed, then places a fresh set once when its health falls to a set fraction. The owning
 * client places the objects and writes their ZDO ids into the boss ZDO as a count followed by ids.
 * Every client reads that list through Protected, which the two Harmony prefixes use to drop
 * incoming damage and UpdateShield uses to show a local shield effect. InitializedKey and
 * RespawnedKey in the ZDO make each placement happen once, whichever client owns the boss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using YamlDotNet.Serialization;

namespace ValheimEndgame
{
    internal sealed class ProtectiveNests : MonoBehaviour
    {
        public string NestPrefab = "";
        public int Count = 4;
        public float Radius = 12f;
        public float Health = 300f;
        public float RespawnFraction = 0.5f;
        /// <summary>
        /// Holds the exception message when placement fails; empty otherwise.
        /// </summary>
        public string ProtectionError { get; private set; } = "";
        private const string NestsKey = "VE_BossNests";
        private const string InitializedKey = "VE_BossNestsInitialized";
        private const string ShieldPrefab = "vfx_GoblinShield";
        private const string ShieldBreakPrefab = "fx_GoblinShieldBreak";
        private const string RespawnedKey = "VE_BossNestsRespawned";
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private Character character;
        private ZNetView view;
        /// <summary>
        /// Time this client became owner, or -1 while it is not; placement waits for a full second
        /// of ownership.
        /// </summary>
        private float ownerSince = -1f;
        /// <summary>
        /// Last byte array parsed into nestIds, compared by reference, so the list is parsed again
        /// only when the ZDO returns a different array.
        /// </summary>
        private byte[] nestBytes;
        private ZDOID[] nestIds = Array.Empty<ZDOID>();
        private GameObject shield;
        private bool shieldShown;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
        }

        private void OnDisable()
        {
            if (shield != null) Destroy(shield);
        }

        private void Update()
        {
            if (view == null || !view.IsValid()) return;
            if (view.IsOwner())
            {
                if (ownerSince < 0f) ownerSince = Time.time;
                var zdo = view.GetZDO();
                // Placement needs a living boss, an active encounter and at least 1 s of
                // ownership, so an owner that has just taken over does not place at once.
                if (!character.IsDead() && UberBossRegistry.EncounterActive(zdo) && Time.time - ownerSince >= 1f)
                {
                    // First placement runs once, while InitializedKey is unset; a second runs only
                    // when every object is gone, health is at or below RespawnFraction and
                    // RespawnedKey is unset.
                    if (!zdo.GetBool(InitializedKey, false))
                    {
                        Place();
                    }
                    else if (!zdo.GetBool(RespawnedKey, false) && !Protected && character.GetHealthPercentage() <= RespawnFraction)
                    {
                        // The flag is set before Place, so the respawn happens at most once even
                        // if Place fails.
                        zdo.Set(RespawnedKey, true);
                        Place();
                    }
                }
            }
            else
            {
                // Losing ownership resets the timer, so the next ownership period waits its own
                // second.
                ownerSince = -1f;
            }
            // Dedicated servers show no shield; every other client runs it, owner or not.
            if (!ZNet.instance.IsDedicated()) UpdateShield();
        }

        public bool Protected
        {
            get
            {
                if (!view.IsValid()) return false;
                var zdo = view.GetZDO();
                // Before the first placement the boss counts as protected, so it takes no damage
                // during the one-second wait.
                if (!zdo.GetBool(InitializedKey, false)) return true;
                var bytes = zdo.GetByteArray(NestsKey);
                if (bytes == null) return false;
                if (nestBytes != bytes)
                {
                    var package = new ZPackage(bytes);
                    var count = package.ReadInt();
                    // A count outside 0..8 reads as protected and is not cached, so it is read
                    // again on the next call.
                    if (count < 0 || count > 8) return true;
                    nestIds = new ZDOID[count];
                    for (var i = 0; i < count; i++) nestIds[i] = package.ReadZDOID();
                    nestBytes = bytes;
                }
                foreach (var id in nestIds)
                {
                    var nest = ZDOMan.instance.GetZDO(id);
                    // An object whose ZDO is not found counts as destroyed; any one with health
                    // above 0 keeps the boss protected. An empty list, as written on failure,
                    // gives false.
                    if (nest != null && nest.GetFloat(ZDOVars.s_health, 1f) > 0f) return true;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool ProtectFromHit(Character __instance) { return !__instance.TryGetComponent<ProtectiveNests>(out var protection) || !protection.Protected; }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPrefix]
        private static bool ProtectFromDamage(Character __instance) { return !__instance.TryGetComponent<ProtectiveNests>(out var protection) || !protection.Protected; }

        private void UpdateShield()
        {
            var active = !character.IsDead() && view.GetZDO().GetBool(InitializedKey, false) && Protected;
            // Returns when the state is unchanged, except while active with no shield object,
            // which retries its creation.
            if (active == shieldShown && (shield != null || !active)) return;
            // Example: height 5 and radius 1 give max(2, 3.25, 2.2) = 3.25.
            var scale = Mathf.Max(2f, character.GetHeight() * 0.65f, character.GetRadius() * 2.2f);
            if (active)
            {
                if (shield == null) shield = UberBossAssets.LocalVisual(ShieldPrefab, transform, character.GetCenterPoint(), Quaternion.identity);
                if (shield != null)
                {
                    // The center point is in world space and the shield is a child, so it is
                    // converted to local space each time the shield is shown.
                    shield.transform.localPosition = transform.InverseTransformPoint(character.GetCenterPoint());
                    shield.transform.localScale = Vector3.one * scale;
                    shield.SetActive(true);
                }
            }
            else
            {
                if (shield != null) shield.SetActive(false);
                // The break effect plays only on a change from shown to hidden while the boss
                // lives, so death hides the shield without it.
                if (shieldShown && !character.IsDead())
                {
                    // Not parented, so the effect stays where the shield broke.
                    var broken = UberBossAssets.LocalVisual(ShieldBreakPrefab, null, character.GetCenterPoint(), Quaternion.identity);
                    if (broken != null) broken.transform.localScale = Vector3.one * scale;
                }
            }
            shieldShown = active;
        }

        private void Place()
        {
            var zdo = view.GetZDO();
            // Set before anything else, so Update never calls Place again for the first placement,
            // even after a failure.
            zdo.Set(InitializedKey, true);
            var spawned = new List<GameObject>();
            try
            {
                var points = new List<Vector3>();
                // Authored points are used only if each has floor and a clear 1 m sphere 1.5 m up;
                // one blocked point discards them all and the ring is used instead.
                foreach (var peak in EncounterIdentity.LoadedOwner(zdo)?.PilePoints() ?? Array.Empty<Vector3>())
                {
                    if (Floor(peak, out var floor) && !Physics.CheckSphere(floor + Vector3.up * 1.5f, 1f, Solid, QueryTriggerInteraction.Ignore))
                        points.Add(floor);
                    else
                    {
                        Debug.LogWarning("[Valheim Endgame] Authored protective object position " + peak + " is blocked; placing " + character.m_name + "'s objects in a ring instead.");
                        points.Clear();
                        break;
                    }
                }
                // Ring slots fill only what the authored points leave short of Count; if they
                // already reach Count, none are added.
                for (var i = points.Count; i < Count; i++)
                {
                    var accepted = false;
                    for (var attempt = 0; attempt < 12 && !accepted; attempt++)
                    {
                        // attempt % 4 spreads tries at -18, -6, 6 and 18 degrees around slot i,
                        // and integer attempt / 4 cuts distance to 100%, 80% then 60% of Radius.
                        // With Count 4 and Radius 12, slot 1 tries 72 to 108 degrees at 12 m, 9.6
                        // m and 7.2 m.
                        var angle = i * 360f / Count + (attempt % 4 - 1.5f) * 12f;
                        var distance = Radius * (1f - attempt / 4 * 0.2f);
                        if (Floor(transform.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance, out var floor)
                            && !points.Any(peak => Utils.DistanceXZ(peak, floor) < 3f)
                            && !Physics.Linecast(transform.position + Vector3.up, floor + Vector3.up, Solid, QueryTriggerInteraction.Ignore)
                            && !Physics.CheckSphere(floor + Vector3.up * 1.5f, 1f, Solid, QueryTriggerInteraction.Ignore))
                        {
                            points.Add(floor);
                            accepted = true;
                        }
                    }
                    // A slot with no accepted try after 12 attempts aborts the whole placement
                    // through the catch below.
                    if (!accepted) throw new InvalidOperationException("No reachable floor for every protective object around " + character.m_name + ". Use a larger clear room.");
                }
                var package = new ZPackage();
                package.Write(points.Count);
                foreach (var point in points)
                {
                    var nest = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(NestPrefab),
                        point, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    spawned.Add(nest);
                    UberBossOwnedObject.Configure(nest, character);
                    // Health is set both on the component and in the ZDO, which Protected reads on
                    // every client.
                    nest.GetComponent<Destructible>().m_health = Health;
                    var nestView = nest.GetComponent<ZNetView>().GetZDO();
                    nestView.Set(ZDOVars.s_health, Health);
                    package.Write(nestView.m_uid);
                }
                zdo.Set(NestsKey, package.GetArray());
            }
            catch (Exception ex)
            {
                // Spawned objects are destroyed and an empty list with count 0 is stored, so
                // Protected returns false and the boss can be damaged.
                ProtectionError = ex.Message;
                foreach (var item in spawned)
                    if (item != null) ZNetScene.instance.Destroy(item);
                var empty = new ZPackage();
                empty.Write(0);
                zdo.Set(NestsKey, empty.GetArray());
                Debug.LogError("[Valheim Endgame] Protective object placement failed: " + ex.Message);
            }
        }

        private static bool Floor(Vector3 point, out Vector3 floor)
        {
            // Casts from 2 m above down 5 m, so floor up to 3 m below counts; a normal with y
            // below 0.65, steeper than about 49 degrees, is rejected.
            if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit, 5f, Solid, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.65f)
            {
                floor = hit.point + Vector3.up * 0.05f;
                return true;
            }
            floor = default;
            return false;
        }
    }
}
