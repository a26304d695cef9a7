/*
 * Runs a Legion nest for the Queen encounter. On the owner, the nest spawns a larva every interval
 * while its boss lives, up to a maximum alive, and keeps the children's ids as a serialized list
 * on its object. A larva that outlives its time becomes a seeker, and the nest swaps the larva's
 * id for the seeker's. When the nest is destroyed, each living child is killed.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class HiveNest : MonoBehaviour
{
    private const string ChildrenKey = "VE_LegionChildren";
    internal const string NestKey = "VE_LegionNest";
    internal const string BornKey = "VE_LegionBorn";
    private ZNetView view; private Destructible body; private UberBossOwnedObject owned; private float nextSpawn;
    private void Awake()
    {
        view = GetComponent<ZNetView>(); body = GetComponent<Destructible>(); owned = GetComponent<UberBossOwnedObject>();
        // The first spawn waits 3 seconds after the nest loads.
        body.m_onDestroyed += KillBrood; nextSpawn = Time.time + 3f;
    }
    private void OnDestroy() => body.m_onDestroyed -= KillBrood;
    private static QueenSettings Settings => Plugin.Instance?.Catalog?.UberQueen ?? new QueenSettings();
    private void Update()
    {
        if (view == null || !view.IsValid() || !view.IsOwner() || Time.time < nextSpawn) return;
        // The timer is set before the checks, so a failed attempt still waits a full interval.
        nextSpawn = Time.time + Settings.NestSpawnInterval;
        var bossObject = ZNetScene.instance.FindInstance(owned.BossId);
        var boss = bossObject == null ? null : bossObject.GetComponent<Character>();
        if (boss == null || boss.IsDead()) return;
        // Prunes ids whose object is gone or marked dead before counting against the cap.
        var children = Children(); children.RemoveAll(id => { var z = ZDOMan.instance.GetZDO(id); return z == null || z.GetBool(ZDOVars.s_dead, false); });
        // The pruned list is saved even when the nest is full.
        if (children.Count >= Settings.NestMaxAlive) { Save(children); return; }
        // Spawns 2 m from the nest at a random heading, 0.3 m up.
        Vector3 position = transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 2f;
        var larva = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_Legion_Larva"), position + Vector3.up * .3f, Quaternion.identity);
        Adopt(larva, boss, view.GetZDO().m_uid); larva.GetComponent<BaseAI>()?.Alert();
        children.Add(larva.GetComponent<ZNetView>().GetZDO().m_uid); Save(children);
    }
    /// <summary>
    /// Links a spawned creature to the queen and records its nest and birth tick, which LegionLarva
    /// reads.
    /// </summary>
    internal static void Adopt(GameObject creature, Character queen, ZDOID nest)
    {
        UberBossOwnedObject.Configure(creature, queen);
        var zdo = creature.GetComponent<ZNetView>().GetZDO(); zdo.Set(NestKey, nest); zdo.Set(BornKey, ZNet.instance.GetTime().Ticks);
    }
    private List<ZDOID> Children()
    {
        // Layout is a count followed by that many ids. At most 32 are read, and a missing array
        // gives an empty list.
        var result = new List<ZDOID>(); var bytes = view.GetZDO().GetByteArray(ChildrenKey); if (bytes == null) return result;
        var package = new ZPackage(bytes); int count = package.ReadInt();
        for (int i = 0; i < count && i < 32; i++) result.Add(package.ReadZDOID()); return result;
    }
    private void Save(List<ZDOID> ids)
    {
        var package = new ZPackage(); package.Write(ids.Count); foreach (var id in ids) package.Write(id); view.GetZDO().Set(ChildrenKey, package.GetArray());
    }
    /// <summary>
    /// Only the nest's owner rewrites the list.
    /// </summary>
    internal void Replace(ZDOID larva, ZDOID seeker)
    {
        if (!view.IsValid() || !view.IsOwner()) return;
        var children = Children(); children.Remove(larva); children.Add(seeker); Save(children);
    }
    private void KillBrood()
    {
        foreach (var id in Children())
        {
            var go = ZNetScene.instance.FindInstance(id); if (go == null) continue;
            var creature = go.GetComponent<Character>(); if (creature == null || creature.IsDead()) continue;
            // Damage of ten times max health is meant to kill the creature outright.
            var hit = new HitData { m_point = creature.GetCenterPoint(), m_dir = Vector3.up }; hit.m_damage.m_damage = creature.GetMaxHealth() * 10f; creature.Damage(hit);
        }
    }
}

/// <summary>
/// Turns a larva into a seeker once it is old enough, on the larva's owner only.
/// </summary>
internal sealed class LegionLarva : MonoBehaviour
{
    private ZNetView view; private Character character;
    private void Awake() { view = GetComponent<ZNetView>(); character = GetComponent<Character>(); }
    private void Update()
    {
        if (view == null || !view.IsValid() || !view.IsOwner() || character.IsDead()) return;
        var z = view.GetZDO(); long born = z.GetLong(HiveNest.BornKey, 0L);
        // A larva with no birth tick never matures. With the default of 20, it waits 200,000,000
        // ticks.
        if (born == 0 || ZNet.instance.GetTime().Ticks - born < (Plugin.Instance?.Catalog?.UberQueen.LarvaSeconds ?? 20f) * TimeSpan.TicksPerSecond) return;
        // The boss is looked up through the owner id set when the larva was adopted, and the larva
        // waits if the boss is not loaded.
        var bossObject = ZNetScene.instance.FindInstance(z.GetZDOID("VE_UberBossOwner"));
        var boss = bossObject == null ? null : bossObject.GetComponent<Character>(); if (boss == null) return;
        var seeker = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_Legion_Seeker"), transform.position, transform.rotation);
        HiveNest.Adopt(seeker, boss, z.GetZDOID(HiveNest.NestKey)); seeker.GetComponent<BaseAI>()?.Alert();
        // If the nest is not loaded, the null checks skip the swap, and the nest later prunes the
        // larva's id.
        ZNetScene.instance.FindInstance(z.GetZDOID(HiveNest.NestKey))?.GetComponent<HiveNest>()?.Replace(z.m_uid, seeker.GetComponent<ZNetView>().GetZDO().m_uid);
        ZNetScene.instance.Destroy(gameObject);
    }
}
