/*
 * Makes each landing and take-off of the boss start a delayed frost shockwave and a shove, on the
 * owner only. The Harmony postfixes on Character.Land and Character.TakeOff act only on objects
 * carrying this component, and they only start a coroutine. The coroutine waits 0.7 s after a
 * landing or 1.8 s after a take-off. It then checks ownership and life again before acting.
 */
using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberModer : MonoBehaviour
    {
        private const float LandingDelay = 0.7f;
        private const float TakeoffDelay = 1.8f;
        private static readonly ModerSettings Defaults = new ModerSettings();
        private Character character;
        private ZNetView view;

        internal ModerSettings Settings => Plugin.Instance?.Catalog?.UberModer ?? Defaults;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
        }

        private void OnEnable() => UberBossRegistry.Loaded.Add(character);
        private void OnDisable() => UberBossRegistry.Loaded.Remove(character);

        // Moder's own position, dropped onto the ground below, is the epicentre.
        private IEnumerator Shockwave(float delay)
        {
            yield return new WaitForSeconds(delay);
            // Ownership, validity and death are checked again because any of them can change
            // during the wait.
            if (!view.IsValid() || !view.IsOwner() || character.IsDead()) yield break;
            Vector3 origin = transform.position;
            // With no ground within 10 units below the boss, the shockwave starts at the boss's
            // own position.
            if (Physics.Raycast(
                    origin + Vector3.up * 2f,
                    Vector3.down,
                    out RaycastHit hit,
                    12f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore))
                origin = hit.point;
            // The projectile is launched along the boss's facing at the moment the delay ends, and
            // the shove uses the same origin.
            Object.Instantiate(
                    Jotunn.Managers.PrefabManager.Instance.GetPrefab("VE_FrostShockwave"),
                    origin,
                    Quaternion.identity)
                .GetComponent<IProjectile>()
                .Setup(character, transform.forward, -1f, null, null, null);
            GetComponent<BossShove>().Trigger(
                origin,
                Settings.LandingShoveRadius,
                Settings.LandingShoveForce);
        }

        [HarmonyPatch(typeof(Character), "Land")]
        [HarmonyPostfix]
        private static void OnLand(Character __instance)
        {
            if (__instance.TryGetComponent(out UberModer moder) && __instance.IsOwner())
                moder.StartCoroutine(moder.Shockwave(LandingDelay));
        }

        [HarmonyPatch(typeof(Character), "TakeOff")]
        [HarmonyPostfix]
        private static void OnTakeOff(Character __instance)
        {
            if (__instance.TryGetComponent(out UberModer moder) && __instance.IsOwner())
                moder.StartCoroutine(moder.Shockwave(TakeoffDelay));
        }
    }
}
