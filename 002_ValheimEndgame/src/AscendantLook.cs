/*
 * Puts a boss's alternate look on and takes it off again, keeping a static list of live instances
 * so SetLook and Tune reach every boss at once. Start applies the look when Current is not None,
 * and OnDestroy restores it. Apply reads the subclass's Templates. It swaps body materials for
 * per-instance copies that keep the originals' textures, hides listed renderers, clones skinned
 * and bone-attached parts, and adds the new renderers to the first LOD. It records each change in
 * a list so Restore can undo it and destroy what it made, which lets SetLook call Restore before
 * every Apply. Update drives the shared surge properties from attack state and health, moves the
 * debris, then calls the subclass's Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace ValheimEndgame;

// The Ascendant's look over a boss's vanilla model: swapped body materials and extra parts on its bones, all undone on restore.
// Follows the current look live.
internal abstract class AscendantLook : MonoBehaviour
{
    internal const string None = "none";
    internal const string Ascendant = "ascendant";
    internal static readonly string[] Looks = [None, Ascendant];
    /// <summary>
    /// Start reads this, so bosses spawned after a SetLook follow the new look.
    /// </summary>
    internal static string Current = Ascendant;

    private static readonly string[] CopiedTextures = ["_MainTex", "_BumpMap", "_EmissionMap"];
    /// <summary>
    /// _SurgeTime is stamped with the time each attack begins. _Surge carries a 0–1 level worked
    /// out from health.
    /// </summary>
    private static readonly int SurgeTime = Shader.PropertyToID("_SurgeTime");
    private static readonly int Surge = Shader.PropertyToID("_Surge");
    /// <summary>
    /// Instances between Start and OnDestroy.
    /// </summary>
    private static readonly List<AscendantLook> Active = [];

    /// <summary>
    /// Each swapped renderer's shared material array from before Apply, put back by Restore.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> originals = new();
    private readonly List<Renderer> switchedOff = [];
    private readonly List<GameObject> created = [];
    /// <summary>
    /// Per debris piece: its local pose at rest, bob height, bob period in seconds, spin in degrees
    /// per second, and phase.
    /// </summary>
    private readonly List<(Transform point, Vector3 home, Quaternion rest, float drift, float gait, float spin, float phase)> debris = [];
    /// <summary>
    /// Start size multiplier and start colour from before QuietVanillaParticles changed them.
    /// </summary>
    private readonly List<(ParticleSystem system, float size, ParticleSystem.MinMaxGradient color)> quieted = [];
    /// <summary>
    /// Every material copy this look made. Restore destroys them, SetAll and Tune write to them,
    /// and the count serves as the applied flag.
    /// </summary>
    protected readonly List<Material> Materials = [];
    /// <summary>
    /// Effect points by clone name, filled by Apply from parts without a mesh.
    /// </summary>
    protected readonly Dictionary<string, Transform> Points = new();
    private LOD[] originalLods;
    private bool wasAttacking;
    private float nextCharge;

    protected Character Character { get; private set; }

    /// <summary>
    /// A look is counted as applied only once it has made at least one material copy. Update does
    /// nothing before that.
    /// </summary>
    protected bool Applied => Materials.Count > 0;

    internal static void SetLook(string look)
    {
        Current = look;
        // Any string other than None turns the look on.
        SetEnabled(look != None);
    }

    private static void SetEnabled(bool enabled)
    {
        foreach (AscendantLook boss in Active.ToArray())
        {
            if (boss == null) continue;
            // Restore runs first, so Apply never stacks on a look that is already there.
            boss.Restore();
            if (enabled) boss.Apply();
        }
    }

    // Live tuning of a material property, applied to every live look's materials at once; returns how many had it.
    internal static int Tune(string property, float value)
    {
        // Materials without the property are skipped. Two bosses with three materials each, all
        // having it, return 6.
        int touched = 0;
        foreach (Material material in Active.Where(boss => boss != null).SelectMany(boss => boss.Materials))
        {
            if (!material.HasProperty(property)) continue;
            material.SetFloat(property, value);
            touched++;
        }
        return touched;
    }

    private void Awake()
    {
        // Character is taken in Awake so that it is set before Start and Update use it.
        Character = GetComponent<Character>();
    }

    private void Start()
    {
        Active.Add(this);
        // The boss joins Active even when the look is off, so a later SetLook can still reach it.
        if (Current != None) Apply();
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        Restore();
    }

    protected virtual void OnApplied() { }
    protected virtual void Tick(float now, bool attacking) { }
    protected void Created(GameObject go) => created.Add(go);

    // Toned down only — size and alpha; the vanilla effects keep their hues and movement.
    protected void QuietVanillaParticles(float size, float alpha)
    {
        // Expects a Visual child. Each system's values are recorded before scaling so Restore can
        // put them back. Example: size 0.5 halves start size, and alpha 0.3 turns an opaque colour
        // to alpha 0.3.
        foreach (ParticleSystem system in transform.Find("Visual").GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = system.main;
            quieted.Add((system, main.startSizeMultiplier, main.startColor));
            main.startSizeMultiplier *= size;
            ParticleSystem.MinMaxGradient colors = main.startColor;
            colors.colorMin = Fade(colors.colorMin, alpha);
            colors.colorMax = Fade(colors.colorMax, alpha);
            colors.color = Fade(colors.color, alpha);
            main.startColor = colors;
        }
    }

    private static Color Fade(Color colour, float alpha) => new(colour.r, colour.g, colour.b, colour.a * alpha);

    protected Material Instance(Material template)
    {
        // The copy is registered so Restore destroys it and SetAll and Tune reach it.
        var material = new Material(template);
        Materials.Add(material);
        return material;
    }

    protected void SetAll(int property, float value)
    {
        foreach (Material material in Materials) material.SetFloat(property, value);
    }

    private void Apply()
    {
        AscendantTemplates templates = Templates;
        // With no templates (Load returns null without a graphics device) or an unsupported shader
        // the boss stays vanilla, and Applied stays false.
        if (templates == null || !templates.Supported) return;
        Transform visual = transform.Find("Visual");
        // Every transform under Visual, by name.
        var bones = new Dictionary<string, Transform>();
        // If two transforms share a name, the last one found wins.
        foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true)) bones[transform.name] = transform;
        // BoneOrder's children name the boss bones in the order the look's skinned meshes expect.
        Transform order = templates.Look.transform.Find("BoneOrder");
        SkinnedMeshRenderer body = visual.Find(templates.SkinRenderer).GetComponent<SkinnedMeshRenderer>();
        // One shared bounds around the whole boss, taken from the skin renderer, for every swapped and added renderer.
        Bounds bounds = BossBounds(body);
        foreach (string name in templates.BodyRenderers)
        {
            SkinnedMeshRenderer renderer = visual.Find(name).GetComponent<SkinnedMeshRenderer>();
            bool hide = name == templates.HideRenderer;
            if (hide && renderer.sharedMesh.vertexCount != templates.HideVertexCount)
            {
                // A mismatched mesh would hide the wrong vertices; the look keeps the part visible instead.
                Debug.LogWarning($"[Valheim Endgame] {templates.Title}: {name} has {renderer.sharedMesh.vertexCount} vertices, not {templates.HideVertexCount}; its hidden parts stay visible.");
                hide = false;
            }
            // Only one material per submesh is kept, and at least one. A mesh with 2 submeshes and
            // 3 materials gets 2 copies.
            Material[] own = renderer.sharedMaterials.Take(Mathf.Max(1, renderer.sharedMesh.subMeshCount)).ToArray();
            var materials = new Material[own.Length];
            for (int i = 0; i < own.Length; i++)
            {
                Material original = own[i];
                // BodyFor picks a body material made for this source material when the bundle has
                // one.
                Material material = Instance(templates.BodyFor(original));
                foreach (string property in CopiedTextures)
                {
                    if (original.HasProperty(property)) material.SetTexture(property, original.GetTexture(property));
                }
                if (original.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", original.GetColor("_EmissionColor"));
                if (original.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", original.GetFloat("_Cutoff"));
                if (hide)
                {
                    material.SetTexture("_HideMask", templates.HideMask);
                    material.SetFloat("_HideCount", templates.HideVertexCount);
                }
                materials[i] = material;
            }
            // The old array is stored before the swap so Restore can put it back.
            originals[renderer] = renderer.sharedMaterials;
            renderer.sharedMaterials = materials;
            renderer.localBounds = bounds;
        }
        foreach (string name in templates.DisabledRenderers)
        {
            Transform found = visual.Find(name);
            // Only renderers that were on are recorded, so Restore will not turn on a renderer
            // that was already off.
            if (found != null && found.TryGetComponent(out Renderer parts) && parts.enabled)
            {
                parts.enabled = false;
                switchedOff.Add(parts);
            }
        }
        // Every BoneOrder name must exist under Visual; otherwise the dictionary lookup throws.
        Transform[] bindPose = order.Cast<Transform>().Select(b => bones[b.name]).ToArray();
        Material attached = null;
        // The look's skinned parts, bound to the boss's own bones in the template's bone order.
        var added = new List<Renderer>();
        foreach (SkinnedMeshRenderer source in templates.Look.transform.Find("Skinned").GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // One material copy, made from the first skinned source, is shared by every skinned
            // clone and debris mesh.
            attached ??= Instance(source.sharedMaterial);
            // The clone takes the boss's layer so the camera treats it like the boss.
            var clone = new GameObject(source.name) { layer = visual.gameObject.layer };
            clone.transform.SetParent(visual, false);
            var skin = clone.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = source.sharedMesh;
            skin.sharedMaterial = attached;
            // The mesh's bind poses follow BoneOrder, so the bones array must keep that order.
            skin.bones = bindPose;
            skin.rootBone = body.rootBone;
            skin.localBounds = bounds;
            created.Add(clone);
            added.Add(skin);
        }
        // Parts attached to named bones: those with a mesh drift as debris, the rest become points for effects.
        foreach (Transform template in templates.Look.transform.Find("Bones"))
        {
            Transform point = bones[template.name];
            foreach (Transform child in template)
            {
                GameObject clone = UnityEngine.Object.Instantiate(child.gameObject, point, false);
                clone.name = child.name;
                clone.layer = visual.gameObject.layer;
                created.Add(clone);
                if (clone.TryGetComponent(out MeshRenderer mesh))
                {
                    mesh.sharedMaterial = attached;
                    added.Add(mesh);
                    // Seeded from the piece's name hash rather than a shared generator. Ranges:
                    // height 0.06–0.16, period 2.5–5 s, spin 10–40°/s, phase 0–2π.
                    var rng = new Random(child.name.GetHashCode());
                    debris.Add((clone.transform, clone.transform.localPosition, clone.transform.localRotation,
                        0.06f + 0.1f * (float)rng.NextDouble(), 2.5f + 2.5f * (float)rng.NextDouble(),
                        10f + 30f * (float)rng.NextDouble(), 6.28f * (float)rng.NextDouble()));
                }
                else
                {
                    // Points with the same name overwrite each other.
                    Points[clone.name] = clone.transform;
                }
            }
        }
        // The added renderers join the first LOD, so they are shown and culled together with the boss.
        if (visual.TryGetComponent(out LODGroup group))
        {
            // GetLODs returns a fresh array on each call: the first is kept for Restore and the
            // second is edited.
            originalLods = group.GetLODs();
            LOD[] lods = group.GetLODs();
            if (lods.Length > 0) lods[0].renderers = lods[0].renderers.Concat(added).ToArray();
            group.SetLODs(lods);
        }
        OnApplied();
    }

    // Bounds around the whole boss in the root bone's space, so the swapped renderers are not culled while he is in view.
    private Bounds BossBounds(SkinnedMeshRenderer skin)
    {
        Transform bone = skin.rootBone;
        // Cube edge = mesh bounds diagonal × the skin's x scale × 1.5. A diagonal of 4 at scale 1
        // gives a 6 m cube, centred 1.5 m above the boss's position. Dividing by the bone's x
        // scale turns this into the bone's space, assuming uniform scale.
        float size = skin.sharedMesh.bounds.size.magnitude * skin.transform.lossyScale.x * 1.5f;
        return new Bounds(bone.InverseTransformPoint(transform.position + Vector3.up * size * 0.25f),
            Vector3.one * size / bone.lossyScale.x);
    }

    /// <summary>
    /// Each step skips objects already destroyed and clears its record, so calling Restore twice is
    /// harmless.
    /// </summary>
    private void Restore()
    {
        foreach (KeyValuePair<Renderer, Material[]> original in originals)
        {
            if (original.Key != null) original.Key.sharedMaterials = original.Value;
        }
        originals.Clear();
        foreach (Renderer parts in switchedOff)
        {
            if (parts != null) parts.enabled = true;
        }
        switchedOff.Clear();
        foreach ((ParticleSystem system, float size, ParticleSystem.MinMaxGradient color) in quieted)
        {
            if (system == null) continue;
            ParticleSystem.MainModule main = system.main;
            main.startSizeMultiplier = size;
            main.startColor = color;
        }
        quieted.Clear();
        // The LODs are restored before the clones are destroyed, so the group stops listing the
        // added renderers first.
        if (originalLods != null)
        {
            Transform visual = transform.Find("Visual");
            if (visual != null && visual.TryGetComponent(out LODGroup group)) group.SetLODs(originalLods);
            originalLods = null;
        }
        foreach (GameObject attached in created)
        {
            if (attached != null) Destroy(attached);
        }
        created.Clear();
        // Material copies are destroyed last, after every renderer that used them has been reset
        // or destroyed.
        foreach (Material material in Materials)
        {
            if (material != null) Destroy(material);
        }
        Materials.Clear();
        debris.Clear();
        Points.Clear();
    }

    private void Update()
    {
        if (!Applied || Character == null) return;
        float now = Time.timeSinceLevelLoad;
        bool attacking = Character.InAttack();
        // Stamped only when an attack starts, not every frame the attack lasts.
        if (attacking && !wasAttacking) SetAll(SurgeTime, now);
        wasAttacking = attacking;
        // Every half second: the surge grows as health drops below three quarters.
        if (now >= nextCharge)
        {
            nextCharge = now + 0.5f;
            // (0.75 − health) / 0.6, clamped: health 0.75 or above gives 0, 0.45 gives 0.5, and
            // 0.15 or below gives 1.
            SetAll(Surge, Mathf.Clamp01((0.75f - Character.GetHealthPercentage()) / 0.6f));
        }
        // The debris bobs and spins around its rest pose.
        foreach ((Transform point, Vector3 home, Quaternion rest, float drift, float gait, float spin, float phase) in debris)
        {
            if (point == null) continue;
            // The bob is vertical in world space, turned into the parent's local space so bone
            // rotation does not tilt it. It takes gait seconds per cycle.
            Vector3 sway = Vector3.up * (Mathf.Sin(now * 6.283f / gait + phase) * drift);
            point.localPosition = home + point.parent.InverseTransformVector(sway);
            // Spins about local Y at spin degrees per second and about Z at 40% of that rate.
            point.localRotation = rest * Quaternion.Euler(0f, now * spin, now * spin * 0.4f);
        }
        // The subclass hook runs after the shared surge and debris updates.
        Tick(now, attacking);
    }

    /// <summary>
    /// Null means the boss keeps its vanilla look.
    /// </summary>
    protected abstract AscendantTemplates Templates { get; }
}
