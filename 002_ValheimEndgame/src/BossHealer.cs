/*
 * Takes over the AI of any creature carrying BossHealer: a Harmony prefix on MonsterAI.UpdateAI
 * runs Tick instead of the vanilla logic. On the owning peer, Tick finds the nearest registered
 * boss within 60 m once and walks to it. Within reach it heals the boss by a fraction of its
 * maximum health from the Bonemass settings. It then plays a heal effect on the boss and a death
 * effect on itself, and removes itself through ZNetScene.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class BossHealer : MonoBehaviour
{
    /// <summary>
    /// Picks OozerHealFraction when true and BlobHealFraction otherwise.
    /// </summary>
    public bool Oozer;
    private const string HealEffect = "vfx_Potion_health_medium";
    private const string ConsumeEffect = "vfx_blob_frost_death";
    private Character character;
    private MonsterAI ai;
    private ZNetView view;
    private Character boss;
    private bool searched;

    private void Awake()
    {
        character = GetComponent<Character>();
        ai = GetComponent<MonsterAI>();
        view = GetComponent<ZNetView>();
    }

    private bool Tick(float dt)
    {
        // Only the owning peer runs this, and false becomes UpdateAI's result elsewhere.
        if (!view.IsValid() || !view.IsOwner()) return false;
        // The search runs once. If no boss is found, the creature stands still from then on.
        if (!searched)
        {
            searched = true;
            boss = UberBossRegistry.Nearest(transform.position, 60f);
            if (boss != null) UberBossOwnedObject.Configure(gameObject, boss);
        }
        if (character.IsDead()) return true;
        if (boss == null || boss.IsDead() || !boss.m_nview.IsValid()) { ai.StopMoving(); return true; }
        // Reach is both radii plus 1 m. MoveTo stops 0.5 m inside that, so arrival always passes
        // the distance check.
        float range = boss.GetRadius() + character.GetRadius() + 1f;
        if (Vector3.Distance(transform.position, boss.transform.position) > range)
        {
            ai.MoveTo(dt, boss.transform.position, range - 0.5f, true);
            return true;
        }
        ai.StopMoving();
        // Falls back to default settings when the plugin or catalog is not available.
        BonemassSettings settings = Plugin.Instance?.Catalog?.UberBonemass ?? new BonemassSettings();
        // Example: max health 10000 and a fraction of 0.05 heal 500.
        boss.Heal(boss.GetMaxHealth() * (Oozer ? settings.OozerHealFraction : settings.BlobHealFraction), true);
        Create(HealEffect, boss.GetCenterPoint(), boss.transform);
        Create(ConsumeEffect, character.GetCenterPoint(), null);
        // Removed through ZNetScene so every peer drops it.
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    private static void Create(string prefab, Vector3 position, Transform parent)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(prefab);
        // A missing prefab simply plays no effect.
        if (source == null) return;
        var effects = new EffectList
        {
            m_effectPrefabs =
            [
                new EffectList.EffectData
                {
                    m_prefab = source,
                    m_attach = parent != null
                }
            ]
        };
        effects.Create(position, Quaternion.identity, parent);
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [HarmonyPrefix]
    private static bool WalkToBoss(MonsterAI __instance, float dt, ref bool __result)
    {
        // Creatures without BossHealer run the vanilla AI. Returning false skips it and uses
        // Tick's value as the result.
        if (!__instance.TryGetComponent(out BossHealer healer)) return true;
        __result = healer.Tick(dt);
        return false;
    }
}
