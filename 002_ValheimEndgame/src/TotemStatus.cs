/*
 * Totem status effects, the areas that hand them out, and the totem's visuals. Each TotemArea
 * carries a kind string. Configure copies a strength and radius from a run's effects and turns the
 * area on or off. Every quarter second, Update finds characters in range and filters them with
 * Reaches; on each character's owner it adds or reuses the matching status effect and registers
 * the area as a source. The status subclasses turn Strength into drains or tooltip text.
 * TotemVisuals builds the look once on a prefab: stone material, a trophy fitted to its mount,
 * particles and a tinted range ring.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

public sealed class TotemAttackSlow : TotemStatus
{
    /// <summary>
    /// Capped at 80, the same ceiling TotemArea.Configure clamps attack strength to.
    /// </summary>
    protected override float Cap => 80f;
    protected override string Effect() => "Attack speed: <color=orange>-" + Number(Strength) + "%</color>";
}

public sealed class TotemEitrDrain : TotemStatus
{
    private float drainTimer;

    /// <summary>
    /// Accumulates frame time and drains once per full second. The timer is reset to zero rather
    /// than reduced by one, so time past the second in that frame is dropped. With maximum eitr 200
    /// and Strength 5, each tick uses 10 eitr.
    /// </summary>
    protected override void Apply(float dt)
    {
        drainTimer += dt;
        if (drainTimer < 1f) return;
        drainTimer = 0f;
        // Zero or negative strength skips the drain call.
        if (Strength > 0f) m_character.UseEitr(m_character.GetMaxEitr() * Strength / 100f);
    }

    protected override string Effect() =>
        "Eitr drain: <color=orange>" + Number(Strength) + "% of maximum per second</color>";
}

public sealed class TotemHealthDrain : TotemStatus
{
    /// <summary>
    /// Sets the per-tick health change to minus Strength percent of maximum health. It is
    /// recomputed on every Apply, so it follows changes to either value; maximum 500 and Strength 2
    /// give -10.
    /// </summary>
    protected override void Apply(float dt) => m_healthPerTick = -m_character.GetMaxHealth() * Strength / 100f;
    protected override string Effect() =>
        "Health drain: <color=orange>" + Number(Strength) + "% of maximum per second</color>";
}

public sealed class TotemProtection : TotemStatus
{
    protected override float Cap => 80f;

    /// <summary>
    /// Only living non-player characters can hold protection, matching Reaches, which gives
    /// protection only to non-players of this area's encounter.
    /// </summary>
    public override bool CanAdd(Character character) => character is not Player && !character.IsDead();

    protected override string Effect() => "Damage taken: <color=orange>-" + Number(Strength) + "%</color>";
}

internal sealed class TotemArea : MonoBehaviour
{
    /// <summary>
    /// Public, so Unity serializes it onto the prefab and clones carry the kind into Awake, where
    /// the status hash is derived from it.
    /// </summary>
    public string Kind = "";
    private string encounterId = "";
    private const float AssignInterval = 0.25f;
    /// <summary>
    /// One list shared by every TotemArea. Update clears it before and after each fill, so no area
    /// sees another area's characters.
    /// </summary>
    private static readonly List<Character> nearby = new();

    internal float Strength { get; private set; }
    private float radius;
    private bool active;
    private int statusHash;
    private float nextAssign;

    internal float Radius => radius;

    internal static bool IsAreaKind(string kind) =>
        kind is "movement" or "attack" or "eitr" or "health" or "protection";

    internal static void AddToPrefab(GameObject root, string kind)
    {
        if (!IsAreaKind(kind)) return;
        root.AddComponent<TotemArea>().Kind = kind;
    }

    /// <summary>
    /// Computed once; a Kind changed after Awake keeps the old hash.
    /// </summary>
    private void Awake() => statusHash = TotemEffects.StatusName(Kind).GetStableHashCode();

    /// <summary>
    /// A null run leaves strength, radius and encounter id as they were and only switches the area
    /// on or off. Movement, attack and protection are clamped to 0–80. Eitr and health drain pass
    /// through unclamped, and an unknown kind gets 0.
    /// </summary>
    internal void Configure(RoomRun run, bool active)
    {
        if (run != null)
        {
            var effects = run.Effects;
            Strength = Kind switch
            {
                "movement" => Mathf.Clamp(effects.MovementSlowPercent,
                    0f, 80f),
                "attack" => Mathf.Clamp(effects.AttackSlowPercent,
                    0f, 80f),
                "eitr" => effects.EitrDrainPercent,
                "health" => effects.HealthDrainPercent,
                "protection" => Mathf.Clamp(effects.ProtectionReductionPercent,
                    0f, 80f),
                _ => 0f
            };
            radius = effects.TotemRadius;
            encounterId = run.RunId;
        }
        this.active = active;
    }

    internal bool Reaches(Character character)
    {
        // Compares squared distance to avoid a square root: with radius 10, a character 11 m away
        // gives 121 > 100 and is rejected.
        if (!active || !isActiveAndEnabled || character == null || character.IsDead() ||
            (character.transform.position - transform.position).sqrMagnitude > radius * radius)
            return false;
        // Protection reaches only non-players whose network record carries this area's encounter
        // id under VE_Encounter; every other kind reaches only players.
        return Kind == "protection"
            ? !character.IsPlayer() && character.m_nview.GetZDO()?.GetString("VE_Encounter", "") == encounterId
            : character.IsPlayer();
    }

    private void Update()
    {
        // Runs at most once per AssignInterval (0.25 s) of game time rather than every frame.
        if (!active || Time.time < nextAssign) return;
        nextAssign = Time.time + AssignInterval;
        nearby.Clear();
        Character.GetCharactersInRange(transform.position, radius, nearby);
        // Protection markers are drawn only when this process is not a dedicated server; the 0.625
        // s marker time is two and a half assign intervals.
        var marks = Kind == "protection" && !ZNet.instance.IsDedicated();
        foreach (var character in nearby)
        {
            if (!Reaches(character)) continue;
            if (marks) ProtectionMarker.Show(character, 0.625f);
            // Markers show on every reached character, but only the character's owner adds the
            // status effect.
            if (!character.IsOwner()) continue;
            var manager = character.GetSEMan();
            // Reusing an existing effect keeps a single instance per character; each area in range
            // then adds itself as a source of it.
            var status = manager.GetStatusEffect(statusHash) ?? manager.AddStatusEffect(statusHash, false);
            if (status is TotemStatus totemStatus) totemStatus.AddSource(this);
        }
        nearby.Clear();
    }
}

internal static class TotemVisuals
{
    internal const string RangeMarkerName = "VE_TotemRange";
    private static readonly Vector3 SectionScale = new(0.075f, 0.05f, 1f);
    private const float RingBrightness = 0.35f;

    internal static string Trophy(string kind) => kind switch
    {
        "movement" => "TrophyHare",
        "attack" => "TrophyGoblinBrute",
        "eitr" => "TrophyDvergr",
        "health" => "TrophyTick",
        "protection" => "TrophySGolem",
        "frost" => "TrophyCultist_Hildir",
        "flame" => "TrophyCharredMage",
        "fireball" => "TrophySurtling",
        "iceshard" => "TrophyFenring",
        "mistile" => "TrophySeekerBrute",
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "Unknown totem type")
    };

    internal static void Configure(GameObject root, string kind)
    {
        // First throws if no material named blackmarble exists under the prefab, so configuration
        // stops instead of keeping the default material.
        var stoneMaterial = (Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_1x1")
            ?? throw new System.InvalidOperationException("Black marble material source missing."))
            .GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .First(m => m.name == "blackmarble");
        root.GetComponent<MeshRenderer>().sharedMaterial = stoneMaterial;
        root.layer = LayerMask.NameToLayer("piece");
        AddTrophy(root.transform.Find("TrophyBob/TrophyRotor")
            ?? throw new System.InvalidOperationException("Totem trophy mount missing."), kind, 0.95f);
        ConfigureHeadEffects(root);
        // Protection gets no ring; RangeColor has no colour for it and would throw.
        if (TotemArea.IsAreaKind(kind) && kind != "protection") AddRangeMarker(root, kind);
    }

    /// <summary>
    /// Gives about one segment per 1.5 m of circumference, with a floor of 16. Radius 10 gives
    /// ceil(41.9) = 42; radius 3 gives 13, which is raised to 16.
    /// </summary>
    internal static int RangeSegments(float radius)
        => Mathf.Max(16, Mathf.CeilToInt(2f * Mathf.PI * radius / 1.5f));

    private static Color RangeColor(string kind) => kind switch
    {
        "movement" => new(0.30f, 0.90f, 0.80f),
        "attack" => new(1.00f, 0.85f, 0.30f),
        "eitr" => new(0.70f, 0.45f, 1.00f),
        "health" => new(1.00f, 0.30f, 0.30f),
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "Unknown totem type")
    };

    private static GameObject RangeSection(GameObject wardSection, string kind)
    {
        var section = Jotunn.Managers.PrefabManager.Instance
            .CreateClonedPrefab("VE_TotemRange_" + kind, wardSection);
        section.transform.localScale = SectionScale;
        var renderer = section.GetComponent<MeshRenderer>();
        // The material is copied so tinting it leaves the ward's shared material unchanged; the
        // kind's colour is dimmed to 35 percent.
        var material = new Material(renderer.sharedMaterial) { name = "VE_TotemRange_" + kind };
        material.color = RangeColor(kind) * RingBrightness;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return section;
    }

    private static void AddRangeMarker(GameObject root, string kind)
    {
        // The ward prefab's projector supplies the section prefab that RangeSection clones and
        // tints.
        var source = Jotunn.Managers.PrefabManager.Instance.GetPrefab("guard_stone")?
            .GetComponentInChildren<CircleProjector>(true)
            ?? throw new System.InvalidOperationException("Ward range marker source missing: guard_stone");
        var marker = new GameObject(RangeMarkerName);
        marker.transform.SetParent(root.transform, false);
        var projector = marker.AddComponent<CircleProjector>();
        projector.m_prefab = RangeSection(source.m_prefab, kind);
        projector.m_speed = 0f;
        projector.m_turns = 1f;
        // The radius comes from a freshly constructed TabletBalance, not from a run's effects as
        // TotemArea's reach does.
        projector.m_radius = new TabletBalance().TotemRadius;
        projector.m_nrOfSegments = RangeSegments(projector.m_radius);
        projector.m_mask = 0;
    }

    internal static GameObject AddTrophy(Transform mount, string kind, float size)
    {
        // Only the trophy's attach child is cloned; a missing prefab or child throws with the
        // prefab name.
        var prefabName = Trophy(kind);
        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
        var attach = prefab?.transform.Find("attach");
        if (attach == null) throw new System.InvalidOperationException("Totem trophy visual missing: " + prefabName);
        var trophy = Object.Instantiate(attach.gameObject, mount, false);
        trophy.name = prefabName;
        trophy.SetActive(true);
        trophy.transform.localPosition = Vector3.zero;
        // Eitr and health trophies are tipped 90 degrees about x in opposite directions, and the
        // attack trophy is turned 180 degrees about y.
        trophy.transform.localRotation = Quaternion.Euler(
            kind == "eitr" ? 90 : kind == "health" ? -90 : 0,
            kind == "attack" ? 180 : 0, 0);
        trophy.transform.localScale = Vector3.one;
        // Keep only meshes and materials of the trophy.
        foreach (var behaviour in trophy.GetComponentsInChildren<MonoBehaviour>(true))
            Object.DestroyImmediate(behaviour);
        foreach (var collider in trophy.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        foreach (var body in trophy.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
        // Bounds are taken in the mount's local space with the trophy at unit scale, and they
        // cover every mesh renderer under the mount.
        var bounds = DisplayBounds(mount);
        var largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (largest < 0.001f) throw new System.InvalidOperationException("Totem trophy has no visible size: " + prefabName);
        // Scales the longest side to size and shifts the trophy so the bounds' centre lands on the
        // mount. A 0.5 m longest side with size 0.95 gives scale 1.9 and an offset of minus the
        // centre times 1.9.
        var scale = size / largest;
        trophy.transform.localScale = Vector3.one * scale;
        trophy.transform.localPosition = -bounds.center * scale;
        return trophy;
    }

    private static void ConfigureHeadEffects(GameObject root)
    {
        // Clones two particle children from the large demister's _enabled group onto the
        // HeadEffects mount at 0.3 scale. A missing mount, source, child or particle system
        // throws.
        var mount = root.transform.Find("HeadEffects")
            ?? throw new System.InvalidOperationException("Totem head effect mount missing.");
        var source = Jotunn.Managers.PrefabManager.Instance.GetPrefab("dverger_demister_large")
            ?? throw new System.InvalidOperationException("Totem particle source missing: dverger_demister_large");
        foreach (var name in new[] { "energy", "sparcs_front" })
        {
            var sourceObject = (source.transform.Find("_enabled/" + name)
                ?? throw new System.InvalidOperationException("Totem particle source child missing: " + name)).gameObject;
            var particles = Object.Instantiate(sourceObject, mount, false);
            particles.name = name;
            particles.transform.localPosition = Vector3.zero;
            particles.transform.localRotation = Quaternion.identity;
            particles.transform.localScale = Vector3.one * 0.3f;
            particles.SetActive(true);
            var system = particles.GetComponent<ParticleSystem>();
            if (system == null) throw new System.InvalidOperationException("Totem particle system missing: " + name);
            var main = system.main;
            // Makes the particles start playing as soon as a spawned totem wakes.
            main.playOnAwake = true;
        }
    }

    // Effects and interaction prompts are not the item's physical size.
    private static Bounds DisplayBounds(Transform root)
    {
        Bounds result = default;
        var found = false;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh renderers count, so particle and other renderers don't widen the bounds.
            if (renderer is not MeshRenderer and not SkinnedMeshRenderer) continue;
            var localBounds = renderer.localBounds;
            // Maps points from the renderer's local space to world space, then into root's local
            // space.
            var toBody = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (var corner = 0; corner < 8; ++corner)
            {
                // Each bit of corner picks one axis sign: corner 5 (binary 101) is +x, -y, +z, so
                // values 0–7 cover all eight box corners.
                var signs = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                var point = toBody.MultiplyPoint3x4(localBounds.center + Vector3.Scale(localBounds.extents, signs));
                if (!found)
                {
                    // The first corner seeds a zero-size box, so the origin is not pulled into it.
                    // With no mesh renderers, the default zero-size box is returned, which
                    // AddTrophy rejects.
                    result = new Bounds(point, Vector3.zero);
                    found = true;
                }
                else result.Encapsulate(point);
            }
        }
        return result;
    }
}
