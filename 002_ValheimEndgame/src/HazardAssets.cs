/*
 * Builds the room hazard prefabs by cloning vanilla prefabs, plus ten totem kinds cloned from a
 * marble totem in an embedded asset bundle. Each clone has loot, taming, timed-destruction and
 * building behaviours stripped. It is then made persistent, tuned so traps, turrets and area
 * attacks aim at players, tagged with RoomHazard and registered with Jotunn. Fire and frost pulse
 * effects are cloned separately and scaled so their visuals match the pulse radius. Every clone
 * returns early when a prefab of that name already exists, so repeated registration leaves earlier
 * prefabs in place.
 */
namespace ValheimEndgame;

using System;
using System.IO;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

/// <summary>Creates hazard custom prefabs with a persistent ZNetView.</summary>
internal static class HazardAssets
{
    /// <summary>
    /// Used both as the radius of pulse area attacks and as the target size when scaling the pulse
    /// visuals.
    /// </summary>
    internal const float PulseRadius = 12f;
    internal const int PulseIntervalSeconds = 4;

    internal static string Name(string kind) => "VE_Hazard_" + kind;
    /// <summary>
    /// Only "flame" maps to the fire pulse; every other totem kind gets the frost pulse.
    /// </summary>
    internal static string PulseName(string totemKind) => Name(totemKind == "flame" ? "fire_pulse" : "frost_pulse");
    internal static string PulseEffectName(string totemKind) => Name(totemKind == "flame" ? "fire_pulse_fx" : "frost_pulse_fx");

    internal static void Register()
    {
        TotemEffects.Register();
        OrbitTotem.RegisterVisuals();
        Clone("trap", "piece_trap_troll");
        Clone("ballista", "piece_Charred_Balista");
        Clone("tentacle", "staff_greenroots_tentaroot");
        Clone("root", "TentaRoot");
        Clone("brood", "SeekerEgg");
        Clone("brood_creature", "SeekerBrood");
        Clone("fire_pulse", "skeleton_firenova_aoe");
        Clone("frost_pulse", "FenringIceNova_aoe");
        RegisterPulseEffects();
        using System.IO.Stream stream = typeof(HazardAssets).Assembly.GetManifestResourceStream("ValheimEndgame.totems")
            ?? throw new System.InvalidOperationException("Totem bundle resource missing.");
        using MemoryStream buffer = new MemoryStream();
        // The resource stream is copied into a byte array because AssetBundle.LoadFromMemory takes
        // bytes rather than a stream.
        stream.CopyTo(buffer);
        AssetBundle bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
        if (bundle == null) throw new System.InvalidOperationException("Cannot load the totem bundle.");
        // The finally block unloads the bundle with false, which frees the bundle but keeps
        // already-loaded assets such as the marble prefab alive for the clones.
        try
        {
            GameObject marble = bundle.LoadAsset<GameObject>("VE_MarbleTotem");
            if (marble == null) throw new System.InvalidOperationException("Marble totem prefab missing.");
            // All ten kinds share the marble model; TotemVisuals and TotemArea are what
            // distinguish them afterwards.
            foreach (string kind in new[] { "movement", "attack", "eitr", "health", "protection", "frost", "flame", "fireball", "iceshard", "mistile" })
                Clone(kind, marble, true);
        }
        finally { bundle.Unload(false); }
    }

    private static void RegisterPulseEffects()
    {
        GameObject firebolt = PrefabManager.Instance.GetPrefab("fx_DvergerMage_Fire_hit");
        // Throws if either the source prefab or its "sfx" child is missing, since the fire pulse
        // borrows that sound.
        GameObject fireboltSound = firebolt?.transform.Find("sfx")?.gameObject
            ?? throw new InvalidOperationException("Fire pulse sound source unavailable: fx_DvergerMage_Fire_hit/sfx");
        RegisterPulseEffect("fire_pulse_fx", "fx_fireskeleton_nova", "skeleton_firenova_aoe", fireboltSound);
        RegisterPulseEffect("frost_pulse_fx", "fx_fenring_icenova", "FenringIceNova_aoe", null);
    }

    private static void RegisterPulseEffect(string kind, string effectSource, string attackSource, GameObject sound)
    {
        // Skips work when the effect prefab is already registered.
        if (PrefabManager.Instance.GetPrefab(Name(kind)) != null) return;
        GameObject original = PrefabManager.Instance.GetPrefab(effectSource)
            ?? throw new InvalidOperationException("Pulse effect source unavailable: " + effectSource);
        Aoe attack = PrefabManager.Instance.GetPrefab(attackSource)?.GetComponentInChildren<Aoe>(true)
            ?? throw new InvalidOperationException("Pulse attack source unavailable: " + attackSource);
        GameObject effect = PrefabManager.Instance.CreateClonedPrefab(Name(kind), original);
        // Frost passes no sound, so only the fire effect gets a copied child named "sfx".
        if (sound != null) UnityEngine.Object.Instantiate(sound, effect.transform).name = "sfx";
        // The factor is the pulse radius over the source attack's radius: a source radius of 4
        // gives 12 / 4 = 3.
        ScaleEffect(effect, PulseRadius / attack.m_radius);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(effect, false));
    }

    private static void ScaleEffect(GameObject effect, float factor)
    {
        // Non-shockwave particles grow in size by the square root of the factor (3 gives about
        // 1.73) but scale speed, shape radius and velocities by the full factor. This lets them
        // travel to the wider edge without becoming oversized.
        float surface = Mathf.Sqrt(factor);
        foreach (ParticleSystem particle in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            bool shockwave = particle.name.StartsWith("shockwave", StringComparison.Ordinal);
            // Particles named with a "shockwave" prefix only scale their size, linearly, so the
            // ring itself spans the new radius.
            main.startSizeMultiplier *= shockwave ? factor : surface;
            if (shockwave) continue;
            main.startSpeedMultiplier *= factor;
            ParticleSystem.ShapeModule shape = particle.shape;
            shape.radius *= factor;
            ParticleSystem.LimitVelocityOverLifetimeModule limit = particle.limitVelocityOverLifetime;
            limit.limitMultiplier *= factor;
            ParticleSystem.VelocityOverLifetimeModule velocity = particle.velocityOverLifetime;
            velocity.xMultiplier *= factor; velocity.yMultiplier *= factor;
            velocity.zMultiplier *= factor; velocity.radialMultiplier *= factor;
        }
        // Light range grows linearly so the glow covers the scaled area.
        foreach (Light light in effect.GetComponentsInChildren<Light>(true)) light.range *= factor;
    }

    private static void Clone(string kind, string source)
    {
        GameObject original = PrefabManager.Instance.GetPrefab(source);
        // A missing vanilla source stops registration with an exception rather than leaving a
        // hazard unregistered.
        if (original == null) throw new InvalidOperationException("Room hazard source unavailable: " + source);
        Clone(kind, original, false);
    }

    private static void Clone(string kind, GameObject original, bool totem)
    {
        if (PrefabManager.Instance.GetPrefab(Name(kind)) != null) return;
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Name(kind), original);
        // Totems keep only ZNetView, ZSyncTransform, Destructible and LightFlicker among their
        // behaviours; other hazards lose only the listed drop, taming, lifetime, ward and
        // ground-snap behaviours.
        foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is DropOnDestroyed || behaviour is CharacterDrop || behaviour is ItemDrop || behaviour is Container
                || behaviour is EggHatch || behaviour is EggGrow || behaviour is Tameable || behaviour is TimedDestruction
                || behaviour is CharacterTimedDestruction || behaviour is PrivateArea || behaviour is SnapToGround
                || (totem && behaviour is not ZNetView && behaviour is not ZSyncTransform && behaviour is not Destructible && behaviour is not LightFlicker))
                UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (Piece piece in clone.GetComponentsInChildren<Piece>(true))
        {
            // Pieces cannot be deconstructed and return no resources.
            piece.m_canBeRemoved = false;
            piece.m_resources = Array.Empty<Piece.Requirement>();
        }
        foreach (WearNTear wear in clone.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(wear);
        if (totem) TotemVisuals.Configure(clone, kind);
        ZNetView view = clone.GetComponent<ZNetView>() ?? clone.AddComponent<ZNetView>();
        view.m_persistent = true;
        // Totems get 900 health and brood, ballista and trap 500, with no lifetime, no tool-tier
        // requirement and no spawned fragments.
        if (totem || kind == "brood" || kind == "ballista" || kind == "trap")
        {
            Destructible destructible = clone.GetComponent<Destructible>() ?? clone.AddComponent<Destructible>();
            destructible.m_health = totem ? 900f : 500f;
            destructible.m_ttl = 0f;
            destructible.m_minToolTier = 0;
            destructible.m_spawnWhenDestroyed = null;
            destructible.m_spawnWhenDamaged = null;
            destructible.m_autoCreateFragments = false;
            // Clearing m_damages removes the damage modifiers from the totem's Destructible.
            if (totem) destructible.m_damages = default;
        }
        Trap trap = clone.GetComponent<Trap>();
        // Traps start armed and fire for players only.
        if (trap != null) { trap.m_startsArmed = true; trap.m_triggeredByPlayers = true; trap.m_triggeredByEnemies = false; }
        Turret turret = clone.GetComponent<Turret>();
        if (turret != null)
        {
            // Turrets aim only at players and hold no ammo to return when destroyed.
            turret.m_targetPlayers = true; turret.m_targetEnemies = false; turret.m_targetTamed = false;
            turret.m_maxAmmo = 0; turret.m_returnAmmoOnDestroy = false;
        }
        foreach (Aoe area in clone.GetComponentsInChildren<Aoe>(true))
        {
            // Area attacks hit characters of both sides but not props or terrain; pulse areas are
            // also widened to PulseRadius.
            area.m_hitProps = false; area.m_hitTerrain = false; area.m_hitFriendly = true; area.m_hitEnemy = true;
            if (kind == "fire_pulse" || kind == "frost_pulse") area.m_radius = PulseRadius;
        }
        Character character = clone.GetComponent<Character>();
        // Setting the faction to Boss makes spawned characters, such as brood creatures, hostile
        // to players.
        if (character != null) character.m_faction = Character.Faction.Boss;
        MonsterAI monster = clone.GetComponent<MonsterAI>();
        if (monster != null) monster.m_attackPlayerObjects = false;
        // The RoomHazard tag carries the kind and totem flag on every registered hazard.
        RoomHazard tag = clone.AddComponent<RoomHazard>();
        tag.Kind = kind;
        tag.IsTotem = totem;
        if (totem) TotemArea.AddToPrefab(clone, kind);
        if (OrbitTotem.IsOrbitKind(kind)) clone.AddComponent<OrbitTotem>().Kind = kind;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
    }
}
