using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

// The Elder's binding curse, rendered on the cursed player: a seed hanging
// over their head that spins faster, glows brighter and turns from green to
// red as they drift, and bursts when the curse roots them.
internal sealed class ElderCurseVisual : MonoBehaviour
{
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly Color Safe = new(0.35f, 1f, 0.35f);
    private static readonly Color Danger = new(1f, 0.15f, 0.1f);

    private Player player;
    private GameObject seed;
    private Light glow;
    private MaterialPropertyBlock block;
    private long seenRootedAt;
    private float spin;
    private const string SeedPrefab = "AncientSeed";
    private const string BurstPrefab = "vfx_BombBlob_explode_poison";
    private const string BurstSound = "sfx_oozebomb_explode";

    private void Awake()
    {
        player = GetComponent<Player>();
        block = new MaterialPropertyBlock();
    }

    /// <summary>
    /// The seed is spawned without a parent, so it has to be destroyed along with this component.
    /// </summary>
    private void OnDestroy() { if (seed != null) Destroy(seed); }

    private void Update()
    {
        var view = player.m_nview;
        if (view == null || !view.IsValid()) return;
        ZDO zdo = view.GetZDO();

        // The curse just rooted the player — burst the seed.
        long rootedAt = zdo.GetLong(ElderMovementCurse.RootedAtKey, 0L);
        if (rootedAt != seenRootedAt)
        {
            // A root seen for the first time bursts only if it is under 3 seconds old, so loading
            // in near a player rooted long ago replays nothing. A new curse writes 0, which bursts
            // nothing.
            if (rootedAt != 0L && (seenRootedAt != 0L || rootedAt > ZNet.instance.GetTime().Ticks - TimeSpan.TicksPerSecond * 3))
                Burst();
            // Recorded either way, so each new timestamp bursts once.
            seenRootedAt = rootedAt;
        }

        // A curse whose boss was never set or is gone hides the seed.
        bool showing = !player.IsDead() && zdo.GetZDOID(ElderMovementCurse.BossKey) != ZDOID.None
            && UberBossOwnedObject.Alive(zdo.GetZDOID(ElderMovementCurse.BossKey));
        if (!showing)
        {
            if (seed != null) seed.SetActive(false);
            return;
        }

        if (seed == null) seed = CreateSeed();
        // The seed visual could not be built; it is tried again next frame.
        if (seed == null) return;
        seed.SetActive(true);

        float progress = zdo.GetFloat(ElderMovementCurse.ProgressKey, 0f);
        // Spin rate runs from 40 to 360 degrees per second; at progress 0.5 it is 200.
        spin += Time.deltaTime * Mathf.Lerp(40f, 360f, progress);
        seed.transform.position = player.GetHeadPoint() + Vector3.up * 0.6f;
        seed.transform.rotation = Quaternion.Euler(0f, spin, 0f);

        var color = Color.Lerp(Safe, Danger, progress);
        // A property block tints each renderer without changing the material shared with the
        // prefab.
        foreach (var renderer in seed.GetComponentsInChildren<Renderer>())
        {
            renderer.GetPropertyBlock(block);
            block.SetColor(ColorProperty, color);
            renderer.SetPropertyBlock(block);
        }
        if (glow != null)
        {
            glow.color = color;
            glow.intensity = Mathf.Lerp(1.5f, 4f, progress);
        }
    }

    private GameObject CreateSeed()
    {
        var prefab = PrefabManager.Instance.GetPrefab(SeedPrefab);
        Transform visual = prefab == null ? null : prefab.transform.Find("attach");
        if (visual == null)
        {
            Debug.LogWarning("[Valheim Endgame] Ancient seed visual missing.");
            return null;
        }
        var clone = Instantiate(visual.gameObject);
        clone.name = "Elder curse seed";
        // Colliders are stripped so the floating seed cannot hit or block anything.
        foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
            Destroy(collider);
        clone.transform.localScale = Vector3.one * 2.5f;
        glow = clone.GetComponentInChildren<Light>();
        return clone;
    }

    private void Burst()
    {
        if (seed != null) seed.SetActive(false);
        Vector3 origin = player.GetHeadPoint() + Vector3.up * 0.6f;
        var vfx = UberBossAssets.LocalVisual(BurstPrefab, null, origin, Quaternion.identity);
        if (vfx != null) vfx.transform.localScale = Vector3.one * 1.5f;
        UberBossAssets.LocalVisual(BurstSound, null, origin, Quaternion.identity);
    }
}
