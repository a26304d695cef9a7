using System.Collections.Generic;
using UnityEngine;

namespace DraviFen.EpicLootFeature;

/// <summary>
/// Drives a single wisp ball for the local player. It hovers over the locked target, otherwise over
/// the aimed one, and flies home when there is neither.
/// </summary>
internal static class HomingWisp
{
    /// <summary>
    /// Looked up in FindSourcePrefab, the item prefab first and the scene prefab second.
    /// </summary>
    private const string WisplightItem = "Demister";
    private const string BallPrefab = "demister_ball";
    private const float SearchInterval = 0.1f;

    private static readonly Color PreviewColor = new(1f, 0.55f, 0.15f);
    private static readonly Color LockColor = new(1f, 0.18f, 0.08f);

    private static GameObject? _holder;
    private static GameObject? _template;
    private static HomingWispBall? _ball;
    private static Character? _marked;
    private static float _searchTimer;

    /// <summary>The wisp's pick while it is out, so the arrow locks the enemy the wisp chose rather than
    /// whichever one is nearest on the arrow's own ray.</summary>
    internal static Character? MarkedTarget => HomingMissile.IsValidTarget(Player.m_localPlayer, _marked!) ? _marked : null;

    internal static void Update(Player player)
    {
        // Already firing at someone, so hang on to that enemy instead of dropping in front of the first one
        // that drifts past.
        var locked = HomingMissile.LockedTarget();

        Character? aimed = null;
        // Dead, or no homing weapon, leaves aimed null, and the mark is cleared below.
        if (!player.IsDead() && HomingMissile.IsHomingWeapon(player.GetCurrentWeapon()))
        {
            // While attacking, the mark is held from the draw through the shot instead of being re-picked.
            if (player.InAttack() && HomingMissile.IsValidTarget(player, _marked!))
            {
                aimed = _marked;
            }
            else
            {
                _searchTimer -= Time.deltaTime;
                // Between searches the mark is kept. An invalid mark forces a search on this
                // frame.
                if (_searchTimer > 0f && HomingMissile.IsValidTarget(player, _marked!))
                {
                    aimed = _marked;
                }
                else
                {
                    _searchTimer = SearchInterval;
                    var eye = player.GetEyePoint();
                    aimed = HomingMissile.FindTarget(
                        player, eye, player.GetAimDir(eye),
                        HomingMissile.AcquireAngle, HomingMissile.RangeOf(player.GetCurrentWeapon()));
                }
            }
        }

        _marked = aimed;

        var goal = locked ?? aimed;
        if (goal != null)
        {
            if (_ball == null)
            {
                // Spawn returns null while no source prefab exists. The ?. below covers that, and
                // the next frame retries.
                _ball = Spawn(player.GetCenterPoint());
            }

            _ball?.SetGoal(goal, locked != null ? LockColor : PreviewColor);
        }
        else if (_ball != null)
        {
            // The ball destroys itself once it reaches the player.
            _ball.ReturnHome(player);
        }
    }

    private static HomingWispBall? Spawn(Vector3 position)
    {
        var template = GetTemplate();
        if (template == null)
        {
            return null;
        }

        var instance = Object.Instantiate(template, position, Quaternion.identity);
        instance.name = template.name;
        return instance.GetComponent<HomingWispBall>();
    }

    private static GameObject? GetTemplate()
    {
        if (_template != null)
        {
            return _template;
        }

        var source = FindSourcePrefab();
        if (source == null)
        {
            return null;
        }

        if (_holder == null)
        {
            // The holder is inactive, so the template never runs or renders. Clones made without a
            // parent come out active.
            _holder = new GameObject("Braterel_HomingWispTemplate");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }

        _template = Object.Instantiate(source, _holder.transform, false);
        _template.name = "Braterel_HomingWisp";

        // Strips the prefab's own behaviour, sound and physics so the clone is only a visual.
        foreach (var rend in _template.GetComponents<ParticleSystemRenderer>())
        {
            Object.DestroyImmediate(rend);
        }

        foreach (var particles in _template.GetComponents<ParticleSystem>())
        {
            Object.DestroyImmediate(particles);
        }

        foreach (var lod in _template.GetComponentsInChildren<LODGroup>(true))
        {
            Object.DestroyImmediate(lod);
        }

        // This strips every behaviour before HomingWispBall is added below, so the new one
        // survives.
        foreach (var behaviour in _template.GetComponentsInChildren<MonoBehaviour>(true))
        {
            Object.DestroyImmediate(behaviour);
        }

        foreach (var field in _template.GetComponentsInChildren<ParticleSystemForceField>(true))
        {
            Object.DestroyImmediate(field);
        }

        foreach (var audio in _template.GetComponentsInChildren<AudioSource>(true))
        {
            Object.DestroyImmediate(audio);
        }

        foreach (var collider in _template.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(collider);
        }

        foreach (var body in _template.GetComponentsInChildren<Rigidbody>(true))
        {
            Object.DestroyImmediate(body);
        }

        // Added on an inactive object, so Awake runs only in each clone.
        _template.AddComponent<HomingWispBall>();
        return _template;
    }

    private static GameObject? FindSourcePrefab()
    {
        // Both lookups can be null before the game's databases exist. _template then stays null,
        // and a later spawn retries.
        var wisplight = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(WisplightItem) : null;
        if (wisplight != null)
        {
            return wisplight;
        }

        return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BallPrefab) : null;
    }
}

/// <summary>
/// A stripped copy of the wispwalker ball that follows a homing arrow.
/// </summary>
internal sealed class HomingWispBall : MonoBehaviour
{
    // These parts would show through the glow, so they are hidden on the clone.
    private static readonly string[] HiddenParts =
    {
        "effects/flame/energy (1)",
        "effects/flame/embers",
    };

    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int BaseColor = Shader.PropertyToID("_Color");

    private const float FlySpeed = 30f;

    /// <summary>Metres per second added per metre of remaining gap, so a far target isn't outrun.</summary>
    private const float FlySnap = 6f;
    private const float HoverHeight = 0.8f;
    private const float BobAmplitude = 0.15f;
    private const float BobRate = 2.5f;
    private const float HomeRadius = 0.4f;

    private Character? _target;
    private Player? _home;
    private bool _returning;
    private Color _color;
    private float _bobPhase;

    private ParticleSystem[] _systems = System.Array.Empty<ParticleSystem>();
    private Light[] _lights = System.Array.Empty<Light>();
    private readonly Dictionary<ParticleSystem, float> _alphas = new();
    private readonly Dictionary<Material, float> _emissions = new();
    private readonly HashSet<Material> _tintable = new();

    private void Awake()
    {
        foreach (var path in HiddenParts)
        {
            var part = transform.Find(path);
            if (part != null)
            {
                part.gameObject.SetActive(false);
            }
        }

        _systems = GetComponentsInChildren<ParticleSystem>(true);
        _lights = GetComponentsInChildren<Light>(true);
        // A random phase is picked per spawned ball.
        _bobPhase = Random.Range(0f, Mathf.PI * 2f);

        foreach (var system in _systems)
        {
            var startColor = system.main.startColor;
            // The authored alpha is kept so tinting changes hue but not transparency. Two-colour
            // gradients keep their max alpha.
            _alphas[system] = startColor.mode == ParticleSystemGradientMode.TwoColors
                ? startColor.colorMax.a
                : startColor.color.a;
        }

        // The ball's brightness lives in HDR emission, not in the hued sprites, so hue and brightness need two
        // different channels.
        foreach (var render in GetComponentsInChildren<Renderer>(true))
        {
            // Renderer.materials hands back per-renderer copies, so tinting leaves the shared
            // prefab materials alone.
            foreach (var material in render.materials)
            {
                if (material.HasProperty(EmissionColor))
                {
                    var emission = material.GetColor(EmissionColor);
                    // The brightest channel is kept as intensity for Tint. Example: emission (2,
                    // 4, 1) stores 4, and a tint of (1, 0.18, 0.08) becomes (4, 0.72, 0.32).
                    _emissions[material] = Mathf.Max(emission.r, emission.g, emission.b);
                }

                // Non-particle meshes render their tint through the base color; particle renderers are
                // recolored per particle instead.
                if (render is not ParticleSystemRenderer && material.HasProperty(BaseColor))
                {
                    _tintable.Add(material);
                }
            }
        }
    }

    internal void SetGoal(Character target, Color color)
    {
        _target = target;
        _returning = false;

        // _color starts as all zero, so the first SetGoal with a real colour always tints.
        if (color != _color)
        {
            _color = color;
            Tint(color);
        }
    }

    internal void ReturnHome(Player home)
    {
        _target = null;
        _home = home;
        _returning = true;
    }

    private void Update()
    {
        Vector3 goal;
        if (_target != null && !_target.IsDead())
        {
            var bob = BobAmplitude * Mathf.Sin(Time.time * BobRate + _bobPhase);
            goal = HomingMissile.TopPoint(_target) + Vector3.up * (HoverHeight + bob);
        }
        else if (_returning && _home != null)
        {
            goal = _home.GetCenterPoint();
        }
        else
        {
            // With neither a live target nor a home to return to, the ball is removed. HomingWisp
            // then spawns a fresh one when a goal appears.
            Destroy(gameObject);
            return;
        }

        // Growing with the distance left is what catches a target that walks away mid-flight.
        var gap = Vector3.Distance(transform.position, goal);
        // Example: a 5 m gap gives 30 + 30 = 60 m/s.
        var step = (FlySpeed + (gap * FlySnap)) * Time.deltaTime;

        transform.position = Vector3.MoveTowards(transform.position, goal, step);

        // The gap is measured before this frame's move.
        if (_returning && gap < HomeRadius)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Recolors the particles with the chosen hue fading toward white, and the lights, emission and tintable
    /// materials to match.
    /// </summary>
    private void Tint(Color color)
    {
        var glow = Color.Lerp(color, Color.white, 0.35f);

        foreach (var system in _systems)
        {
            var alpha = _alphas.TryGetValue(system, out var authored) ? authored : 1f;
            var from = color;
            var to = glow;
            from.a = alpha;
            to.a = alpha;

            var main = system.main;
            // New particles pick a colour between the hue and the whitened glow.
            main.startColor = new ParticleSystem.MinMaxGradient(from, to);
            RecolorLiveParticles(system, from);
        }

        foreach (var light in _lights)
        {
            light.color = color;
        }

        foreach (var pair in _emissions)
        {
            pair.Key.SetColor(EmissionColor, color * pair.Value);
        }

        foreach (var material in _tintable)
        {
            material.SetColor(BaseColor, color);
        }
    }

    /// <summary>
    /// Recolors the particles already alive: the main module only recolors newly emitted ones.
    /// </summary>
    private static void RecolorLiveParticles(ParticleSystem system, Color tint)
    {
        var count = system.particleCount;
        if (count == 0)
        {
            return;
        }

        // This allocates per call, but Tint only runs when the colour changes.
        var particles = new ParticleSystem.Particle[count];
        var alive = system.GetParticles(particles);
        for (var i = 0; i < alive; i++)
        {
            particles[i].startColor = tint;
        }

        system.SetParticles(particles, alive);
    }
}
