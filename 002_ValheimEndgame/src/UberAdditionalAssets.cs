/*
 * Builds and registers the extra network prefabs for the uber boss fights. Creature clones three
 * summoned creatures, and Heldyr also gets its own ragdoll. A smaller, tinted detonation effect is
 * added. Three hazard objects lose the lifetime, damage or mining components they inherited, so
 * UberStormCloud, UberRisingRock and UberGroundFire drive them from ZDO values. Register does all
 * of this in one pass. It ends by attaching UberAdditionalAttacks to five boss prefabs, so those
 * prefabs must already be registered when it runs.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace ValheimEndgame;

/// Clones the prefabs for Heldyr, Lightning Neck, Wyvern, storm cloud, rising rock and ground fire.
internal static class UberAdditionalAssets
{
    internal const string Heldyr = "VE_Eikthyr_Heldyr";
    internal const string Neck = "VE_Eikthyr_LightningNeck";
    internal const string RunnerDetonation = "VE_fx_LightningNeckDetonation";
    internal const string Wyvern = "VE_Moder_Wyvern";
    internal const string Cloud = "VE_Eikthyr_StormCloud";
    internal const string Rock = "VE_Uber_RisingRock";
    internal const string Fire = "VE_Moder_GroundFire";
    /// <summary>
    /// The greatest height of any rising-rock renderer's top above the prefab's origin. Register
    /// fills it in, and because it starts at zero and only grows through Mathf.Max, it never drops
    /// below zero.
    /// </summary>
    internal static float RockTop;
    internal static void Register()
    {
        var heldyr = Creature(Heldyr, "Eikthyr", "Heldyr", 50000, .5f);
        // The ragdoll is reset to unit scale. Syncing the initial scale, plus a ZSyncTransform
        // that syncs only scale, carries its spawned size to other clients, while position and
        // rotation are not synced.
        var ragdoll = PrefabManager.Instance.CreateClonedPrefab(Heldyr + "_Ragdoll", "eikthyr_ragdoll");
        ragdoll.transform.localScale = Vector3.one;
        ragdoll.GetComponent<ZNetView>().m_syncInitialScale = true;
        ragdoll.GetComponent<Ragdoll>().m_dropItems = false;
        var heldyrRagdollTransform = ragdoll.AddComponent<ZSyncTransform>();
        heldyrRagdollTransform.m_syncPosition = false; heldyrRagdollTransform.m_syncRotation = false; heldyrRagdollTransform.m_syncScale = true;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(ragdoll, false));
        // Each death effect that spawns a ragdoll is redirected to the new clone and inherits the
        // dying creature's scale, so the body matches Heldyr's half size.
        foreach (var effect in heldyr.GetComponent<Character>().m_deathEffects.m_effectPrefabs)
            if (effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
            { effect.m_prefab = ragdoll; effect.m_inheritParentScale = true; effect.m_multiplyParentVisualScale = false; }
        heldyr.GetComponent<Humanoid>().m_defaultItems = new[] { UberBossAssets.Weapon("VE_Heldyr_Antler", PrefabManager.Instance.GetPrefab("Eikthyr_antler")) };
        // A new DamageTypes replaces the antler's damage outright, so only 10 blunt and 15
        // lightning remain.
        heldyr.GetComponent<Humanoid>().m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = 10, m_lightning = 15 };
        var neck = Creature(Neck, "Neck", "Lightning Neck", 10_000, 1);
        neck.GetComponent<Humanoid>().m_defaultItems = System.Array.Empty<GameObject>(); neck.GetComponent<Character>().m_runSpeed = 9; neck.AddComponent<LightningRunner>();
        RegisterRunnerDetonation();

        var wyvern = Creature(Wyvern, "Dragon", "Wyvern", 5_000, .5f);
        wyvern.GetComponent<MonsterAI>().m_chanceToLand = 0;
        var breath = UberBossAssets.Weapon("VE_Wyvern_Breath", PrefabManager.Instance.GetPrefab("dragon_spit_shotgun"));
        var shared = breath.GetComponent<ItemDrop>().m_itemData.m_shared;
        // The breath item's damage is replaced with 150 frost plus 50 blunt. It fires 5 projectile
        // bursts, and the AI attack interval is 8.
        shared.m_damages = new HitData.DamageTypes { m_frost = 150, m_blunt = 50};
        shared.m_attack.m_projectileBursts = 5; shared.m_aiAttackInterval = 8;
        wyvern.GetComponent<Humanoid>().m_defaultItems = new[] { breath };

        var cloud = PrefabManager.Instance.CreateClonedPrefab(Cloud, "vfx_mistlands_mist");
        cloud.transform.localScale = new Vector3(.3f, .2f, .3f); EnsureNetwork(cloud);
        // Only position is synced, because UberStormCloud moves the cloud on the owning client and
        // the other clients follow through this transform.
        var cloudTransform = cloud.GetComponent<ZSyncTransform>() ?? cloud.AddComponent<ZSyncTransform>();
        cloudTransform.m_syncPosition = true; cloudTransform.m_syncRotation = false;
        // With TimedDestruction removed, expiry is left to UberStormCloud's VE_AbilityExpires
        // check.
        foreach (var lifetime in cloud.GetComponents<TimedDestruction>()) Object.DestroyImmediate(lifetime);
        foreach (var system in cloud.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            main.startColor = Color.gray;
            main.startLifetime = 3;
            main.startSize = 25;
            main.maxParticles = 25;
            // Local simulation keeps live particles with the moving cloud, and hierarchy scaling
            // applies the shrunken transform scale to them.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        cloud.AddComponent<UberBossOwnedObject>().Kind = "summon"; cloud.AddComponent<UberStormCloud>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(cloud, false));

        var rock = PrefabManager.Instance.CreateClonedPrefab(Rock, "Rock_3");
        // Stripping Destructible and both MineRock variants leaves a plain networked rock with no
        // health or mining behaviour, which UberRisingRock can move.
        foreach (var destructible in rock.GetComponentsInChildren<Destructible>(true)) Object.DestroyImmediate(destructible);
        foreach (var mineable in rock.GetComponentsInChildren<MineRock>(true)) Object.DestroyImmediate(mineable);
        foreach (var mineable in rock.GetComponentsInChildren<MineRock5>(true)) Object.DestroyImmediate(mineable);
        // Bounds are measured from the prefab's own position. For example, a renderer top at y 4.2
        // with the prefab at y 1 gives a RockTop of 3.2, unless another renderer reaches higher.
        foreach (var renderer in rock.GetComponentsInChildren<Renderer>(true)) RockTop = Mathf.Max(RockTop, renderer.bounds.max.y - rock.transform.position.y);
        EnsureNetwork(rock); rock.AddComponent<UberBossOwnedObject>().Kind = "summon"; rock.AddComponent<UberRisingRock>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(rock, false));

        var fire = PrefabManager.Instance.CreateClonedPrefab(Fire, "DvergerStaffFire_clusterbomb_aoe");
        // With Aoe and TimedDestruction gone, damage and lifetime come only from UberGroundFire.
        foreach (var aoe in fire.GetComponentsInChildren<Aoe>(true)) Object.DestroyImmediate(aoe);
        foreach (var lifetime in fire.GetComponentsInChildren<TimedDestruction>(true)) Object.DestroyImmediate(lifetime);
        EnsureNetwork(fire); fire.AddComponent<UberBossOwnedObject>().Kind = "summon"; fire.AddComponent<UberGroundFire>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(fire, false));
        foreach (var boss in new[] { "VE_UberEikthyr", "VE_UberElder", "VE_UberBonemass", "VE_UberModer", "VE_UberYagluth" })
            PrefabManager.Instance.GetPrefab(boss).AddComponent<UberAdditionalAttacks>();
    }

    /// <summary>
    /// Clones the stomp effect at 30 percent scale, cuts light range to match, and shifts every
    /// particle start colour and light colour 40 percent toward the tint.
    /// </summary>
    private static void RegisterRunnerDetonation()
    {
        var detonation = PrefabManager.Instance.CreateClonedPrefab(RunnerDetonation, "fx_eikthyr_stomp");
        detonation.transform.localScale *= .3f;
        var tint = new Color(.75f, .55f, 1f);
        foreach (var system in detonation.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var color = main.startColor;
            // Each start-colour mode keeps its colours in different fields, so each is tinted
            // where it lives; any other mode goes through the single gradient.
            switch (color.mode)
            {
                case ParticleSystemGradientMode.Color: color.color = Tint(color.color, tint); break;
                case ParticleSystemGradientMode.TwoColors: color.colorMin = Tint(color.colorMin, tint); color.colorMax = Tint(color.colorMax, tint); break;
                case ParticleSystemGradientMode.TwoGradients: color.gradientMin = Tint(color.gradientMin, tint); color.gradientMax = Tint(color.gradientMax, tint); break;
                default: color.gradient = Tint(color.gradient, tint); break;
            }
            // startColor is a struct copy, so the tinted value has to be assigned back.
            main.startColor = color;
        }
        foreach (var light in detonation.GetComponentsInChildren<Light>(true))
        {
            light.range *= .3f; light.color = Tint(light.color, tint);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(detonation, false));
    }
    /// <summary>
    /// Moves a colour 40 percent of the way toward the tint and keeps its alpha. For example, white
    /// with tint (0.75, 0.55, 1) becomes (0.9, 0.82, 1).
    /// </summary>
    private static Color Tint(Color colour, Color tint) { var tinted = Color.Lerp(colour, tint, .4f); tinted.a = colour.a; return tinted; }
    private static Gradient Tint(Gradient gradient, Color tint)
    {
        // colorKeys returns a copy, so the tinted keys go into a fresh gradient that keeps the
        // original mode and alpha keys.
        var keys = gradient.colorKeys; for (int i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color, tint);
        var tinted = new Gradient { mode = gradient.mode }; tinted.SetKeys(keys, gradient.alphaKeys); return tinted;
    }

    /// <summary>
    /// Shared summon setup: it clones through UberBossAssets.RegisterSummon, renames the creature,
    /// sets its health, clears the boss flag, applies a uniform scale, makes the AI hunt players
    /// with no wake-up delay, and attaches UberSummonLifetime.
    /// </summary>
    private static GameObject Creature(string name, string source, string display, float health, float scale)
    {
        var prefab = UberBossAssets.RegisterSummon(name, source); var ch = prefab.GetComponent<Character>(); ch.m_name = display; ch.m_health = health; ch.m_boss = false; ch.m_defeatSetGlobalKey = "";
        prefab.transform.localScale = Vector3.one * scale; var ai = prefab.GetComponent<MonsterAI>(); ai.m_deathMessage = ""; ai.m_enableHuntPlayer = true;
        ai.m_wakeUpDelayMin = 0; ai.m_wakeUpDelayMax = 0;
        prefab.AddComponent<UberSummonLifetime>();
        return prefab;
    }
    private static void EnsureNetwork(GameObject prefab)
    {
        // Reuses any existing ZNetView. The object is then made non-persistent and syncs its
        // initial scale.
        var view = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
        view.m_persistent = false;
        view.m_syncInitialScale = true;
    }
}
