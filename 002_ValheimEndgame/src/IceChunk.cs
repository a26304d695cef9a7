/*
 * A Harmony postfix on Destructible.Awake attaches this component to vanilla ice formations whose
 * nearest boss within 80 m is Moder. When such a chunk is destroyed, Shatter spawns a frost nova
 * owned by that boss and may release a drake bound to it.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

// An ice formation chunk near the Moder encounter. When a chunk breaks it
// releases a frost nova, and some break holding a drake that comes out and
// fights for the boss.
internal sealed class IceChunk : MonoBehaviour
{
    private const string VanillaFormation = "IceBlocker";
    private Destructible chunk;

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
    [HarmonyPostfix]
    private static void AdoptFormation(Destructible __instance)
    {
        // A prefix match also catches instantiated clones, whose names add a suffix.
        if (!__instance.name.StartsWith(VanillaFormation, StringComparison.Ordinal)) return;
        if (__instance.GetComponent<IceChunk>() != null) return;
        // A chunk loaded while no Moder is near stays vanilla.
        var owner = UberBossRegistry.Nearest(__instance.transform.position, 80f);
        if (owner != null && owner.GetComponent<UberModer>() != null) __instance.gameObject.AddComponent<IceChunk>();
    }

    private void Awake()
    {
        chunk = GetComponent<Destructible>();
        chunk.m_onDestroyed += Shatter;
    }

    private void OnDestroy() => chunk.m_onDestroyed -= Shatter;

    private void Shatter()
    {
        // The owner may be null if the boss has left range, and then the nova and drake have no
        // owner.
        var owner = UberBossRegistry.Nearest(transform.position, 80f);
        UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_FrostNova"), transform.position, Quaternion.identity)
            .GetComponent<Aoe>().Setup(owner, Vector3.zero, -1f, null, null, null);
        // Random.value falls in [0,1], so with a chance of 0.35 a drake appears on about 35% of
        // breaks.
        if (UnityEngine.Random.value >= (Plugin.Instance?.Catalog?.UberModer.DrakeChance ?? 0.35f)) return;
        var drake = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_Moder_Drake"),
            transform.position + Vector3.up, transform.rotation);
        if (owner != null) UberBossOwnedObject.Configure(drake, owner);
        drake.GetComponent<BaseAI>()?.Alert();
    }
}
