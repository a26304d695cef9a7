/*
 * Gives a frozen creature an ice look and drives a full-screen frost filter. Sync adds
 * FrozenHordeLook on its first call and refreshes it afterwards. Apply tints each qualifying body
 * renderer through per-slot property blocks, adds a shell renderer beside each one, and builds a
 * ground patch of a disc and shards. The shells and ground share one per-look ice material, and
 * the grow, break and wake coroutines animate its _Thaw value, one coroutine at a time. Destroying
 * the component resets the tinted slots and destroys what it added. FrozenHordeOverlay is created
 * on the game camera by Report and blits the frost material over each frame while its amount is
 * above zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimEndgame;

/// <summary>
/// The ice look of a frozen Frozen Horde creature. It tints the creature's own materials through
/// property blocks, overlays ice shells on its meshes and puts an ice patch with shards on the
/// ground beneath it. The shared materials are never edited.
/// </summary>
internal sealed class FrozenHordeLook : MonoBehaviour
{
    /// <summary>
    /// At full crust the base colour is multiplied by this tint, so white (1,1,1,1) becomes
    /// (0.78,0.9,1,1), with alpha unchanged.
    /// </summary>
    private static readonly Color CrustTint = new(0.78f, 0.9f, 1f, 1f);
    private static readonly int SnowCover = Shader.PropertyToID("_SnowCover");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
    private static readonly int Thaw = Shader.PropertyToID("_Thaw");
    private static readonly int ThawBottom = Shader.PropertyToID("_ThawBottom");
    private static readonly int ThawTop = Shader.PropertyToID("_ThawTop");
    private static readonly int Origin = Shader.PropertyToID("_Origin");
    private static readonly int ExtrudeId = Shader.PropertyToID("_Extrude");
    private static readonly int Opacity = Shader.PropertyToID("_Opacity");
    private static readonly int Frost = Shader.PropertyToID("_Frost");
    private static readonly int BumpTiling = Shader.PropertyToID("_BumpTiling");
    /// <summary>
    /// Empty resets a slot's overrides on teardown. Block is one scratch block shared by every
    /// instance and cleared before each use, so no value carries over from the previous renderer.
    /// </summary>
    private static readonly MaterialPropertyBlock Empty = new();
    private static readonly MaterialPropertyBlock Block = new();

    /// <summary>
    /// Shell objects carry this name so BodyRenderers skips them and they are never crusted or
    /// shelled themselves.
    /// </summary>
    private const string ShellName = "VE_HordeIceShell";

    private const float Crust = 0.5f;

    private const float Extrude = 0.03f;
    private const float ThawSeconds = 0.6f;
    private const float GrowSeconds = 0.8f;
    private const float CrustFadeSeconds = 1.5f;

    internal const float RiseWindowSeconds = 2f;

    private const int ShardCount = 4;

    /// <summary>
    /// Static caches shared by every look, built on first use.
    /// </summary>
    private static Mesh discMesh;
    private static Mesh shardMesh;
    private static Texture2D discMask;

    private Character character;
    private LODGroup lod;
    private Material ice;
    private GameObject ground;
    /// <summary>
    /// shells maps each body renderer to its ice shell. crusted maps each body renderer to the
    /// original _Color of every material slot, which the wake fade lerps back to and OnDestroy uses
    /// to know how many slots to reset.
    /// </summary>
    private readonly Dictionary<Renderer, Renderer> shells = new();
    private readonly Dictionary<Renderer, Color[]> crusted = new();
    /// <summary>
    /// Seeds System.Random for shard placement, so the same seed always gives the same layout.
    /// </summary>
    private int seed;
    private bool broken;
    private bool waking;
    /// <summary>
    /// The last thaw value set, which the break and wake routines start their lerp from.
    /// </summary>
    private float thaw;
    /// <summary>
    /// Handle of the running coroutine, kept so Run can stop it before starting another.
    /// </summary>
    private Coroutine iceRoutine;

    /// <summary>
    /// Adds or refreshes the look. <paramref name="rising"/> lets the ice grow in when the look
    /// is first added.
    /// </summary>
    internal static void Sync(Character character, int seed, bool rising, bool broken)
    {
        // With a Null graphics device nothing is rendered, so no look is added.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        var look = character.GetComponent<FrozenHordeLook>();
        if (look == null)
        {
            look = character.gameObject.AddComponent<FrozenHordeLook>();
            look.character = character;
            look.seed = seed;
            look.broken = broken;
            // Pins LOD 0 so the renderers that get crusted and shelled are the ones shown. The
            // wake routine or OnDestroy releases it with -1.
            look.lod = character.GetComponentInChildren<LODGroup>();
            if (look.lod != null)
            {
                look.lod.ForceLOD(0);
            }

            look.Apply();
            // Growth only runs when the look is first added unbroken; otherwise no routine sets
            // _Thaw.
            if (rising && !broken)
            {
                look.Run(look.GrowRoutine());
            }

            return;
        }

        // Once waking has started, the look is being removed, so later syncs must not add crust or
        // ice again.
        if (look.waking)
        {
            return;
        }

        // broken only ever turns on. A later unbroken sync does not bring shells back, because
        // Apply gates shells and ground on !broken.
        if (broken && !look.broken)
        {
            look.broken = true;
            look.Run(look.BreakRoutine());
        }

        // Running Apply on every refresh lets renderers that become enabled later be crusted and
        // shelled too.
        look.Apply();
    }

    /// <summary>
    /// Starts the thaw-out, which ends by destroying the component. Calls made while already waking
    /// are ignored.
    /// </summary>
    internal static void Wake(Character character)
    {
        var look = character.GetComponent<FrozenHordeLook>();
        if (look != null && !look.waking)
        {
            look.Run(look.WakeRoutine());
        }
    }

    /// <summary>
    /// Replaces any running routine, so a break during growth stops the growth and thaws from the
    /// current thaw value.
    /// </summary>
    private void Run(IEnumerator routine)
    {
        if (iceRoutine != null)
        {
            StopCoroutine(iceRoutine);
        }

        iceRoutine = StartCoroutine(routine);
    }

    private void Apply()
    {
        // Gates only the shells and the ground, not the crust, so a broken look or one without ice
        // support still gets tinted.
        var enthralled = !broken && FrozenHordeAssets.IceSupported;
        // The renderers are snapshotted because AddShell creates new child renderers while this
        // loop runs.
        foreach (var renderer in BodyRenderers().ToArray())
        {
            if (!crusted.ContainsKey(renderer))
            {
                ApplyCrust(renderer);
            }

            if (enthralled && !shells.ContainsKey(renderer))
            {
                AddShell(renderer);
            }
        }

        // Renderers destroyed elsewhere compare equal to null under Unity's equality, so their
        // stale keys are pruned here.
        foreach (var key in shells.Keys.Where(renderer => renderer == null).ToArray())
        {
            shells.Remove(key);
        }

        foreach (var key in crusted.Keys.Where(renderer => renderer == null).ToArray())
        {
            crusted.Remove(key);
        }

        if (enthralled && ground == null)
        {
            AddGround();
        }
    }

    private IEnumerable<Renderer> BodyRenderers()
    {
        // Keeps enabled mesh and skinned renderers that are not shells or ground pieces and whose
        // every material exists with render queue at most 2500, so any renderer with a
        // transparent-queue material is left alone.
        return GetComponentsInChildren<Renderer>(false).Where(renderer =>
            (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
            && renderer.enabled
            && renderer.name != ShellName
            && (ground == null || !renderer.transform.IsChildOf(ground.transform))
            && renderer.sharedMaterials.Length > 0
            && renderer.sharedMaterials.All(material => material != null && material.renderQueue <= 2500));
    }

    private void ApplyCrust(Renderer renderer)
    {
        // Base colours are read from the shared materials, which property blocks never change, so
        // they stay the originals; a slot without _Color records white.
        var materials = renderer.sharedMaterials;
        var baseColours = new Color[materials.Length];
        for (var i = 0; i < materials.Length; i++)
        {
            var material = materials[i];
            baseColours[i] = material.HasProperty(ColorId) ? material.GetColor(ColorId) : Color.white;
            SetCrust(renderer, material, i, baseColours[i], 1f);
        }

        crusted[renderer] = baseColours;
    }

    /// <summary>
    /// amount 1 is full crust and 0 is none, and only properties the material has are overridden.
    /// For example, amount 0.5 on a white base gives _SnowCover 0.25 and colour (0.89,0.95,1).
    /// </summary>
    private static void SetCrust(Renderer renderer, Material material, int index, Color baseColour, float amount)
    {
        Block.Clear();
        if (material.HasProperty(SnowCover))
        {
            Block.SetFloat(SnowCover, 0.5f * amount);
        }

        if (material.HasProperty(ColorId))
        {
            Block.SetColor(ColorId, Color.Lerp(baseColour, baseColour * CrustTint, amount));
        }

        renderer.SetPropertyBlock(Block, index);
    }

    private void AddShell(Renderer source)
    {
        var skinned = source as SkinnedMeshRenderer;
        // A plain MeshRenderer takes its mesh from a sibling MeshFilter. With no mesh, no shells
        // entry is made, so every later Apply tries again.
        var mesh = skinned != null ? skinned.sharedMesh : source.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null)
        {
            return;
        }

        // Parented with no offset and on the source's layer, so the shell follows the source's
        // transform.
        var holder = new GameObject(ShellName) { layer = source.gameObject.layer };
        holder.transform.SetParent(source.transform, false);

        Renderer renderer;
        if (skinned != null)
        {
            var shell = holder.AddComponent<SkinnedMeshRenderer>();
            shell.sharedMesh = mesh;
            // Sharing the bones and root bone makes the shell deform with the same skeleton.
            shell.bones = skinned.bones;
            shell.rootBone = skinned.rootBone;
            shell.quality = skinned.quality;
            shell.updateWhenOffscreen = skinned.updateWhenOffscreen;
            var bounds = skinned.localBounds;
            // Expand grows the culling box size by 0.16 on each axis, which is 0.08 beyond each
            // face.
            bounds.Expand(0.16f);
            shell.localBounds = bounds;
            renderer = shell;
        }
        else
        {
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
        }

        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = source.lightProbeUsage;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

        var sourceMaterials = source.sharedMaterials;
        // One ice slot for each submesh or source material, whichever is more. With 3 submeshes
        // and 2 materials, the third slot has no source and gets the white texture and cutoff 0.
        var count = Mathf.Max(mesh.subMeshCount, sourceMaterials.Length);
        renderer.sharedMaterials = Enumerable.Repeat(IceMaterial(), count).ToArray();
        for (var i = 0; i < count; i++)
        {
            var material = i < sourceMaterials.Length ? sourceMaterials[i] : null;
            // Only cutout sources pass their main texture and _Cutoff on to the shell slot.
            var cutout = material != null && material.GetTag("RenderType", false) == "TransparentCutout";
            Block.Clear();
            Block.SetTexture(MainTex, cutout && material.mainTexture != null ? material.mainTexture : Texture2D.whiteTexture);
            Block.SetFloat(Cutoff, cutout && material.HasProperty(Cutoff) ? material.GetFloat(Cutoff) : 0f);
            renderer.SetPropertyBlock(Block, i);
        }

        shells[source] = renderer;
    }

    private void AddGround()
    {
        // The radius is the character radius times x scale times 1.5, but never below 0.7. For
        // example, radius 0.6 at scale 1 gives 0.9.
        var radius = Mathf.Max(0.7f, character.GetRadius() * character.transform.localScale.x * CrustFadeSeconds);
        ground = new GameObject("VE_HordeIceGround");
        ground.transform.SetParent(character.transform, false);
        ground.transform.localPosition = new Vector3(0f, 0.02f, 0f);
        // Dividing by the character's x scale on every axis undoes the parent scale, so the radius
        // and shard sizes are in world units; the 0.01 floor keeps the divisor above zero.
        ground.transform.localScale = Vector3.one / Mathf.Max(0.01f, character.transform.localScale.x);

        var random = new System.Random(seed);
        var disc = new GameObject("Disc") { layer = gameObject.layer };
        disc.transform.SetParent(ground.transform, false);
        disc.transform.localScale = new Vector3(radius, 1f, radius);
        // The disc is scaled to the radius in x and z, with bump tiling 1.5/radius; a 0.9 radius
        // gives about 1.67.
        AddGroundRenderer(disc, DiscMesh(), DiscMask(), 0.55f, 0.85f, CrustFadeSeconds / radius);

        for (var i = 0; i < ShardCount; i++)
        {
            // Each shard gets its own quarter of the circle, shifted by up to 0.6 of a slot. With
            // i=1 and a random value of 0.5, the angle is 1.3/4·2π, about 2.04 radians.
            var angle = (i + (float)random.NextDouble() * ThawSeconds) / ShardCount * Mathf.PI * 2f;
            // The random draws happen in a fixed order, so reordering them changes the layout for
            // a given seed. Spread is 50–85% of the radius, size 18–30%, height 2–3.2 times size,
            // and each shard is sunk by 30% of its size.
            var spread = radius * Mathf.Lerp(0.5f, 0.85f, (float)random.NextDouble());
            var size = radius * Mathf.Lerp(0.18f, 0.3f, (float)random.NextDouble());
            var shard = new GameObject("Shard") { layer = gameObject.layer };
            shard.transform.SetParent(ground.transform, false);
            shard.transform.localPosition = new Vector3(Mathf.Cos(angle) * spread, -size * 0.3f, Mathf.Sin(angle) * spread);
            // Yaw follows the shard's angle plus up to 60°, tilt is 15–35° about x, and there is
            // ±10° about z.
            shard.transform.localRotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg + (float)random.NextDouble() * 60f, 0f)
                * Quaternion.Euler((float)random.NextDouble() * 20f + 15f, 0f, (float)random.NextDouble() * 20f - 10f);
            shard.transform.localScale = new Vector3(size, size * Mathf.Lerp(2f, 3.2f, (float)random.NextDouble()), size);
            AddGroundRenderer(shard, ShardMesh(), Texture2D.whiteTexture, 0.45f, 0.3f, CrustFadeSeconds);
        }
    }

    /// <summary>
    /// Every ground piece uses the shared ice material, and its own values go in through the block,
    /// with _Extrude 0 and _Cutoff 0.03.
    /// </summary>
    private void AddGroundRenderer(GameObject holder, Mesh mesh, Texture mask, float opacity, float frost, float tiling)
    {
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = holder.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        renderer.sharedMaterial = IceMaterial();

        Block.Clear();
        Block.SetTexture(MainTex, mask);
        Block.SetFloat(Cutoff, Extrude);
        Block.SetFloat(ExtrudeId, 0f);
        Block.SetFloat(Opacity, opacity);
        Block.SetFloat(Frost, frost);
        Block.SetFloat(BumpTiling, tiling);
        renderer.SetPropertyBlock(Block);
    }

    /// <summary>
    /// One material per look, made lazily from FrozenHordeAssets.Ice and shared by the shells and
    /// ground. Origin and the thaw band are captured from the character's pose at creation; for
    /// example, y 10, height 2 and scale 1 give a top of 12.03.
    /// </summary>
    private Material IceMaterial()
    {
        if (ice != null)
        {
            return ice;
        }

        ice = new Material(FrozenHordeAssets.Ice);
        var centre = character.GetCenterPoint();
        ice.SetVector(Origin, centre);
        ice.SetFloat(ThawBottom, character.transform.position.y);
        ice.SetFloat(ThawTop, character.transform.position.y + Mathf.Max(0.5f, character.GetHeight() * character.transform.localScale.y) + Extrude);
        return ice;
    }

    /// <summary>
    /// thaw is kept even when no material exists yet, so later routines lerp from it.
    /// </summary>
    private void SetThaw(float amount)
    {
        thaw = amount;
        if (ice != null)
        {
            ice.SetFloat(Thaw, amount);
        }
    }

    /// <summary>
    /// Thaw goes from 1 to 0 along a smoothstep over 0.8 seconds, so it is 0.5 at 0.4 seconds.
    /// </summary>
    private IEnumerator GrowRoutine()
    {
        SetThaw(1f);
        PlayEffects("fx_frostcloud");
        for (var elapsed = 0f; elapsed < GrowSeconds; elapsed += Time.deltaTime)
        {
            SetThaw(1f - Mathf.SmoothStep(0f, 1f, elapsed / GrowSeconds));
            yield return null;
        }

        SetThaw(0f);
        // Clearing the handle marks that no routine is running.
        iceRoutine = null;
    }

    /// <summary>
    /// Thaw goes linearly from its current value to 1 over 0.6 seconds, then the shells and ground
    /// are removed while the crust stays.
    /// </summary>
    private IEnumerator BreakRoutine()
    {
        PlayEffects("vfx_frozengd_destroyed", "fx_frostcloud");
        FrozenHordeSounds.Play(FrozenHordeSounds.IceBreakSound, character.GetCenterPoint());

        var start = thaw;
        for (var elapsed = 0f; elapsed < ThawSeconds; elapsed += Time.deltaTime)
        {
            SetThaw(Mathf.Lerp(start, 1f, elapsed / ThawSeconds));
            yield return null;
        }

        RemoveIce();
        iceRoutine = null;
    }

    /// <summary>
    /// Mathf.Lerp clamps, so thaw reaches 1 at 0.6 seconds while the crust fades over 1.5 seconds.
    /// At 0.75 seconds, thaw is 1 and the crust amount is 0.5. Destroy(this) then runs OnDestroy,
    /// which clears the blocks.
    /// </summary>
    private IEnumerator WakeRoutine()
    {
        waking = true;
        if (lod != null)
        {
            // The LOD is released here, so OnDestroy skips it when waking.
            lod.ForceLOD(-1);
        }

        PlayEffects("fx_frostcloud");
        var start = thaw;
        for (var elapsed = 0f; elapsed < CrustFadeSeconds; elapsed += Time.deltaTime)
        {
            SetThaw(Mathf.Lerp(start, 1f, elapsed / ThawSeconds));
            var amount = 1f - Mathf.Clamp01(elapsed / CrustFadeSeconds);
            foreach (var entry in crusted)
            {
                if (entry.Key == null)
                {
                    continue;
                }

                var materials = entry.Key.sharedMaterials;
                // Both bounds are checked in case a renderer's material count has changed since it
                // was crusted.
                for (var i = 0; i < materials.Length && i < entry.Value.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        SetCrust(entry.Key, materials[i], i, entry.Value[i], amount);
                    }
                }
            }

            yield return null;
        }

        // Only the look is removed; the character returns to its ordinary surface.
        Destroy(this);
    }

    /// <summary>
    /// Prefabs are looked up by name in ZNetScene, and missing ones are skipped. The scale is twice
    /// the scaled radius, but at least 0.6.
    /// </summary>
    private void PlayEffects(params string[] names)
    {
        if (ZNetScene.instance == null)
        {
            return;
        }

        var position = character.GetCenterPoint();
        var scale = Mathf.Max(ThawSeconds, character.GetRadius() * character.transform.localScale.x * 2f);
        foreach (var name in names)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                continue;
            }

            var effect = Instantiate(prefab, position, Quaternion.identity);
            effect.transform.localScale *= scale;
        }
    }

    /// <summary>
    /// Destroys the shells and the ground but leaves the crust and the material. A second call
    /// finds nothing left to remove.
    /// </summary>
    private void RemoveIce()
    {
        foreach (var renderer in shells.Values)
        {
            if (renderer != null)
            {
                Destroy(renderer.gameObject);
            }
        }

        shells.Clear();
        if (ground != null)
        {
            Destroy(ground);
        }

        ground = null;
    }

    /// <summary>
    /// Setting the empty block on every recorded slot removes the tint. The LOD is released here
    /// only if the wake routine has not already done so.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var entry in crusted)
        {
            if (entry.Key == null)
            {
                continue;
            }

            for (var i = 0; i < entry.Value.Length; i++)
            {
                entry.Key.SetPropertyBlock(Empty, i);
            }
        }

        crusted.Clear();
        RemoveIce();
        if (ice != null)
        {
            Destroy(ice);
        }

        if (lod != null && !waking)
        {
            lod.ForceLOD(-1);
        }
    }

    /// <summary>
    /// A unit-radius fan of 24 triangles in the XZ plane around a centre vertex with UV (0.5,0.5).
    /// The disc transform scales it to the patch radius.
    /// </summary>
    private static Mesh DiscMesh()
    {
        if (discMesh != null)
        {
            return discMesh;
        }

        const int rim = 24;
        var vertices = new Vector3[rim + 1];
        var normals = new Vector3[rim + 1];
        var uv = new Vector2[rim + 1];
        var triangles = new int[rim * 3];
        vertices[0] = Vector3.zero;
        normals[0] = Vector3.up;
        uv[0] = new Vector2(0.5f, 0.5f);
        for (var i = 0; i < rim; i++)
        {
            var angle = i / (float)rim * Mathf.PI * 2f;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            normals[i + 1] = Vector3.up;
            uv[i + 1] = new Vector2(0.5f + Mathf.Cos(angle) * 0.5f, 0.5f + Mathf.Sin(angle) * 0.5f);
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = (i + 1) % rim + 1;
            triangles[i * 3 + 2] = i + 1;
        }

        discMesh = new Mesh
        {
            name = "VE_HordeIceDisc",
            vertices = vertices,
            normals = normals,
            uv = uv,
            triangles = triangles
        };
        discMesh.RecalculateTangents();
        discMesh.RecalculateBounds();
        return discMesh;
    }

    /// <summary>
    /// A 64×64 alpha mask, opaque out to 0.35 of the radius and fading by smoothstep to clear at
    /// 0.95. A pixel at 0.65 gets t 0.5 and alpha about 128. Clamp wrap keeps the edges from
    /// repeating.
    /// </summary>
    private static Texture2D DiscMask()
    {
        if (discMask != null)
        {
            return discMask;
        }

        const int size = 64;
        discMask = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "VE_HordeIceDiscMask",
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var normalized = new Vector2((x + 0.5f) / size - 0.5f, (y + 0.5f) / size - 0.5f).magnitude * 2f;
                // normalized is distance from the centre as a fraction of the radius, so the
                // corners exceed 1 and clamp to clear.
                var alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, (normalized - 0.35f) / ThawSeconds)) * 255f);
                pixels[y * size + x] = new Color32(255, 255, 255, alpha);
            }
        }

        discMask.SetPixels32(pixels);
        discMask.Apply();
        return discMask;
    }

    /// <summary>
    /// A six-sided prism of radius 1 that narrows to 0.55 at height 0.72, with a pyramid up to an
    /// off-centre tip and no base cap. Each side has its own seven vertices, so RecalculateNormals
    /// gives flat faces. UVs come from x and y.
    /// </summary>
    private static Mesh ShardMesh()
    {
        if (shardMesh != null)
        {
            return shardMesh;
        }

        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var tip = new Vector3(0.15f, 1f, 0.1f);
        for (var i = 0; i < 6; i++)
        {
            var a0 = i / 6f * Mathf.PI * 2f;
            var a1 = (i + 1) / 6f * Mathf.PI * 2f;
            var p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
            var p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
            var s0 = new Vector3(Mathf.Cos(a0) * 0.55f, 0.72f, Mathf.Sin(a0) * 0.55f);
            var s1 = new Vector3(Mathf.Cos(a1) * 0.55f, 0.72f, Mathf.Sin(a1) * 0.55f);
            var index = vertices.Count;
            vertices.AddRange(new[] { p0, p1, s1, s0, s0, s1, tip });
            triangles.AddRange(new[] { index, index + 2, index + 1, index, index + 3, index + 2, index + 4, index + 6, index + 5 });
        }

        shardMesh = new Mesh { name = "VE_HordeIceShard", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        shardMesh.uv = vertices.Select(vertex => new Vector2(vertex.x * 0.5f + 0.5f, vertex.y)).ToArray();
        shardMesh.RecalculateNormals();
        shardMesh.RecalculateTangents();
        shardMesh.RecalculateBounds();
        return shardMesh;
    }
}

/// <summary>
/// A cold screen filter blended over the finished frame while progress is being reported. It
/// fades in towards the reported amount and fades out once the reports stop.
/// </summary>
internal sealed class FrozenHordeOverlay : MonoBehaviour
{
    private const float FadeInSeconds = 0.8f;
    private const float FadeOutSeconds = 1f;
    private const float ReportTimeout = 0.5f;
    private const float MinimumAmount = 0.35f;

    private static readonly int AmountId = Shader.PropertyToID("_Amount");
    private static readonly int PulseId = Shader.PropertyToID("_Pulse");
    /// <summary>
    /// Static state shared through the single instance: the faded target, the time of the last
    /// report and the flash level.
    /// </summary>
    private static FrozenHordeOverlay instance;
    private static float target;
    /// <summary>
    /// Negative infinity means Update sees no recent report until Report is first called.
    /// </summary>
    private static float reportTime = float.NegativeInfinity;
    private static float pulse;

    /// <summary>The whole feature's opt-out.</summary>
    internal static ConfigEntry<bool> Enabled;

    /// <summary>0 is off, 1 is full strength.</summary>
    internal static ConfigEntry<float> Strength;

    private static bool Available => Enabled != null && Enabled.Value && Strength != null
        && FrozenHordeAssets.FrostScreenSupported && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    /// <summary>Called repeatedly while progress is being made.</summary>
    internal static void Report(float progress)
    {
        if (!Available || GameCamera.instance == null)
        {
            return;
        }

        // For example, strength 0.8 and progress 0.5 give 0.8 × 0.675 = 0.54; even zero progress
        // yields 35% of strength.
        target = Mathf.Clamp01(Strength.Value) * Mathf.Lerp(MinimumAmount, 1f, Mathf.Clamp01(progress));
        reportTime = Time.unscaledTime;
        if (instance == null)
        {
            // Added once to the camera object and re-enabled on each report, because Update
            // disables it after it fades out.
            instance = GameCamera.instance.gameObject.AddComponent<FrozenHordeOverlay>();
        }

        instance.enabled = true;
    }

    /// <summary>A short flash while the filter is active.</summary>
    internal static void Pulse()
    {
        // The flash decays at 2.5 per second in Update, so a full pulse lasts 0.4 seconds.
        if (instance != null && instance.enabled)
        {
            pulse = 1f;
        }
    }

    private Material material;
    private float amount;

    private void Update()
    {
        // Unscaled time is used so pausing or changing timescale does not end the filter. A report
        // counts for 0.5 seconds.
        var reporting = Time.unscaledTime - reportTime < ReportTimeout && Available;
        var goal = reporting ? target : 0f;
        // Fading in runs at 1.25 per second, so 0 to 1 takes 0.8 seconds; fading out runs at 1 per
        // second.
        var rate = goal > amount ? 1f / FadeInSeconds : 1f / FadeOutSeconds;
        amount = Mathf.MoveTowards(amount, goal, Time.unscaledDeltaTime * rate);
        pulse = Mathf.MoveTowards(pulse, 0f, Time.unscaledDeltaTime * 2.5f);
        // Once faded and unreported, the component disables itself, which stops both Update and
        // the blit until the next Report.
        if (!reporting && amount <= 0.0005f)
        {
            enabled = false;
        }
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null)
        {
            material = new Material(FrozenHordeAssets.FrostScreen);
        }

        material.SetFloat(AmountId, amount);
        // Scaling the pulse by amount makes the flash fade along with the filter.
        material.SetFloat(PulseId, pulse * amount);
        Graphics.Blit(source, destination, material);
    }

    private void OnDestroy()
    {
        if (material != null)
        {
            Destroy(material);
        }

        // The static reference is cleared only when it points at this instance.
        if (instance == this)
        {
            instance = null;
        }
    }
}
