/*
 * Builds the encounter's hazard and totem prefabs once, then places their instances in the active
 * room and limits whom they can hurt. HazardAssets.Register clones game prefabs and one bundled
 * totem model, strips behaviours that drop loot or allow deconstruction, and tags each clone with
 * a RoomHazard. On the owning peer, RoomHazards.Update retries Ensure every half second, and
 * Ensure places one object per marker slot, recording each slot in the run's hazard data and in
 * the object's ZDO so it is placed only once. The Harmony patches read those ZDO tags to keep
 * hazard damage, ballista shots and traps aimed at participating players, and to shield enemies
 * near a protection totem.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimEndgame;
internal static class HazardAssets {
    /// <summary>
    /// Prefab name for a hazard kind, e.g. "trap" becomes "VE_Hazard_trap"; registration and
    /// placement both look prefabs up through this.
    /// </summary>
    internal static string Name(string kind) => "VE_Hazard_" + kind;

    /// <summary>
    /// Totem effects are registered first, then game prefabs are cloned by name, and finally the
    /// seven totem kinds are cloned from the bundled model.
    /// </summary>
    internal static void Register() {
        TotemEffects.Register();
        Clone("trap", "piece_trap_troll");
        Clone("ballista", "piece_Charred_Balista");
        Clone("tentacle", "staff_greenroots_tentaroot");
        Clone("root", "TentaRoot"); Clone("brood", "SeekerEgg"); Clone("brood_creature", "SeekerBrood");
        Clone("fire", "DvergerStaffFire_fire_aoe"); Clone("frost_pulse", "FenringIceNova_aoe");
        // The embedded bundle is copied into a byte array because AssetBundle.LoadFromMemory takes
        // bytes rather than a stream.
        using var stream = typeof(HazardAssets).Assembly.GetManifestResourceStream("ValheimEndgame.totems") ?? throw new InvalidOperationException("Totem bundle resource missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bundle = AssetBundle.LoadFromMemory(memory.ToArray());
        if (bundle == null) throw new InvalidOperationException("Cannot load the totem bundle.");
        // Unload(false) in the finally block releases the bundle but keeps assets already loaded
        // from it, so the cloned totems remain usable.
        try {
            var totem = bundle.LoadAsset<GameObject>("VE_MarbleTotem");
            if (totem == null) throw new InvalidOperationException("Marble totem prefab missing.");
            // Every totem kind shares the same model; the true flag strips extra behaviours and
            // adds health, visuals and an area.
            foreach (string kind in new[] { "movement", "attack", "eitr", "health", "protection", "frost", "mist" }) Clone(kind, totem, true);
        }
        finally { bundle.Unload(false); }
    }

    /// <summary>
    /// Fails fast when a source prefab is absent, so registration errors surface instead of leaving
    /// a kind without a prefab.
    /// </summary>
    private static void Clone(string kind, string source) {
        var original = PrefabManager.Instance.GetPrefab(source);
        if (original == null) throw new InvalidOperationException("Room hazard source unavailable: " + source);
        Clone(kind, original, false);
    }

    private static void Clone(string kind, GameObject original, bool totem) {
        // An existing prefab with this name makes the call a no-op, so calling Register again does
        // not create duplicates.
        if (PrefabManager.Instance.GetPrefab(Name(kind)) != null) return;
        var clone = PrefabManager.Instance.CreateClonedPrefab(Name(kind), original);
        // Remove world drops and container/brood behavior but retain creature and
        // damage-response scripts necessary for these ordinary combat actors.
        foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is DropOnDestroyed or CharacterDrop or ItemDrop or Container or EggHatch or EggGrow or Tameable or TimedDestruction or CharacterTimedDestruction or PrivateArea or SnapToGround ||
                (totem && behaviour is not ZNetView and not ZSyncTransform and not Destructible and not LightFlicker and not EffectArea))
                UnityEngine.Object.DestroyImmediate(behaviour);
        // Pieces on the clone cannot be deconstructed and yield no resources.
        foreach (var piece in clone.GetComponentsInChildren<Piece>(true)) { piece.m_canBeRemoved = false; piece.m_resources = Array.Empty<Piece.Requirement>(); }
        // WearNTear is removed from every clone, so for the kinds given a Destructible below,
        // health comes only from that component.
        foreach (var sync in clone.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(sync);
        if (totem) {
            TotemVisuals.Configure(clone, kind);
        }
        // A persistent ZNetView keeps placed instances in the world's saved data, which the slot
        // lookups in Place rely on.
        var view = clone.GetComponent<ZNetView>() ?? clone.AddComponent<ZNetView>();
        view.m_persistent = true;
        // Totems, brood pods, ballistae and traps are made destructible; tentacles, roots and fire
        // get no Destructible here.
        if (totem || kind == "brood" || kind == "ballista" || kind == "trap") {
            var dest = clone.GetComponent<Destructible>() ?? clone.AddComponent<Destructible>();
            // Totems get 900 health and the others 500; HasTotem uses 900 as its fallback when the
            // ZDO has no stored health.
            dest.m_health = totem ? 900 : 500;
            dest.m_ttl = 0f; dest.m_minToolTier = 0; dest.m_spawnWhenDestroyed = null; dest.m_spawnWhenDamaged = null; dest.m_autoCreateFragments = false;
            // Totems have their damage modifiers reset to the struct default.
            if (totem) dest.m_damages = default;
        }
        var trap = clone.GetComponent<Trap>(); if (trap != null) { trap.m_startsArmed = true; trap.m_triggeredByPlayers = true; trap.m_triggeredByEnemies = false; }
        var turret = clone.GetComponent<Turret>(); if (turret != null) { turret.m_targetPlayers = true; turret.m_targetEnemies = false; turret.m_targetTamed = false; turret.m_maxAmmo = 0; turret.m_returnAmmoOnDestroy = false; }
        // Areas hit both sides but not props or terrain; fire also has its lifetime fields zeroed,
        // matching the looped particles below.
        foreach (var aoe in clone.GetComponentsInChildren<Aoe>(true)) { aoe.m_hitProps = false; aoe.m_hitTerrain = false; aoe.m_hitFriendly = true; aoe.m_hitEnemy = true; if (kind == "fire") { aoe.m_ttl = 0f; aoe.m_ttlMax = 0f; } }
        if (kind == "fire") {
            // The sound child of the fire-hit effect is copied under the fire clone, and awake
            // playback is then switched off for all of its sounds.
            UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("fx_DvergerMage_Fire_hit").transform.Find("sfx").gameObject, clone.transform);
            foreach (var sound in clone.GetComponentsInChildren<ZSFX>(true)) sound.m_playOnAwake = false;
            foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true)) audio.playOnAwake = false;
            foreach (var smoke in clone.GetComponentsInChildren<SmokeSpawner>(true)) UnityEngine.Object.DestroyImmediate(smoke);
            foreach (var particles in clone.GetComponentsInChildren<ParticleSystem>(true)) {
                var main = particles.main; main.loop = true;
            }
        }
        // Boss faction is set on the prefab and again on each placed instance in
        // ConfigureCreature.
        var character = clone.GetComponent<Character>(); if (character != null) character.m_faction = Character.Faction.Boss;
        var ai = clone.GetComponent<MonsterAI>(); if (ai != null) ai.m_attackPlayerObjects = false;
        // RoomHazard carries Kind and IsTotem, which HasTotem, the counters and the patches read.
        var hazard = clone.AddComponent<RoomHazard>(); hazard.Kind = kind; hazard.IsTotem = totem;
        if (totem) TotemArea.AddToPrefab(clone, kind);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
    }
}

// Places the encounter's hazards and totems on the owning peer.
internal sealed class RoomHazards : MonoBehaviour {
    /// <summary>
    /// Run and effects are assigned by Configure or Ensure; nextUpdate throttles Update to one
    /// placement pass every 0.5 seconds.
    /// </summary>
    internal RoomRun Run; private TabletEffects effects; private float nextUpdate;
    public string PlacementError { get; private set; } = "";
    /// <summary>
    /// Fire rotates through four quadrants every 12 seconds of network time, e.g. 30 s gives 30/12
    /// = 2.5, truncated to 2, and 2 % 4 = 2; 50 s gives 4 % 4 = 0.
    /// </summary>
    public int CurrentFireQuadrant => ZNet.instance == null ? -1 : (int)(ZNet.instance.GetTimeSeconds() / 12.0) % 4;
    /// <summary>
    /// Counts loaded hazards whose ZDO carries this run's id; LoadedTotems below narrows the same
    /// count to totems.
    /// </summary>
    public int LoadedHazards => Run == null ? 0 : RoomHazard.Loaded.Count(h => h != null && h.Record?.GetString("VE_Encounter", "") == Run.RunId);
    public int LoadedTotems => Run == null ? 0 : RoomHazard.Loaded.Count(h => h != null && h.IsTotem && h.Record?.GetString("VE_Encounter", "") == Run.RunId);

    /// <summary>
    /// Marker preparation runs before any placement so Place can read markers through
    /// RoomPlacements.
    /// </summary>
    internal void Configure(RoomRun run, GameObject geometry, TabletEffects configuration) { Run = run; effects = configuration; RoomPlacements.PrepareHazards(geometry, effects); }

    private void Update() {
        if (Run == null || effects == null || Time.time < nextUpdate) return;
        nextUpdate = Time.time + 0.5f;
        // Once placement has failed, Update stops retrying; the error is kept in PlacementError
        // and passed to the run.
        if (PlacementError.Length > 0) return;
        try { Ensure(Run, gameObject, effects); } catch (Exception ex) { PlacementError = ex.Message; Debug.LogError("[Valheim Endgame] Hazard placement stopped: " + ex); Run.FailHazards(PlacementError); }
    }

    // Checks that every enabled hazard has a prefab and a floor below each of its markers.
    internal static void Validate(GameObject geometry, TabletEffects effects) {
        RoomPlacements.PrepareHazards(geometry, effects);
        // Each entry pairs an effect toggle with its hazard kind and marker path, matching the
        // order Ensure places them in.
        var requested = new List<(bool Enabled, string Kind, string Path)> {
            (effects.BearTraps,"trap","HazardPositions/BearTraps"), (effects.Ballistae,"ballista","HazardPositions/Ballistae"),
            (effects.Tentacles,"tentacle","HazardPositions/Tentacles"), (effects.BroodPods,"brood","HazardPositions/BroodPods"),
            (effects.Roots,"root","HazardPositions/Roots"), (effects.BurningGround,"fire","HazardPositions/BurningGround"),
            (effects.SlowTotems,"movement","TotemPositions/Movement"), (effects.AttackSlowTotems,"attack","TotemPositions/Attack"),
            (effects.EitrTotems,"eitr","TotemPositions/Eitr"), (effects.HealthTotems,"health","TotemPositions/Health"),
            (effects.ProtectionTotems,"protection","TotemPositions/Protection"), (effects.FrostTotems,"frost","TotemPositions/Frost"),
            (effects.MistTotems,"mist","TotemPositions/Mist") };
        // Fire quadrants add four always-enabled fire entries, one per quadrant marker group 0 to
        // 3.
        if (effects.FireQuadrants) for (int q=0;q<4;q++) requested.Add((true,"fire","FireQuadrants/"+q));
        // Floor raycasts hit only these layers, so markers above other geometry fail validation.
        int floor = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");
        foreach (var item in requested.Where(r=>r.Enabled)) {
            if (PrefabManager.Instance.GetPrefab(HazardAssets.Name(item.Kind)) == null) throw new InvalidOperationException("Hazard prefab unavailable: "+item.Kind);
            foreach (var marker in geometry.GetComponent<RoomPlacements>().Get(item.Path)) {
                // The ray starts 3 m above the marker and runs 6 m down, so floor must lie within
                // 3 m either way; a normal with y below 0.6 is steeper than about 53 degrees and
                // rejected.
                if (!Physics.Raycast(marker.position + Vector3.up * 3f, Vector3.down, out var hit, 6f, floor, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f)
                    throw new InvalidOperationException("No room floor below hazard marker "+item.Path+"/"+marker.name);
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly: each slot is skipped once recorded, so only missing hazards are
    /// placed.
    /// </summary>
    internal static void Ensure(RoomRun run, GameObject geometry, TabletEffects effects) {
        var manager = geometry.GetComponent<RoomHazards>() ?? geometry.AddComponent<RoomHazards>();
        manager.Run = run; manager.effects = effects;
        // Placement happens only on the owner, for the run's own geometry, after a wave has
        // started, and only when the current wave belongs to this uncleared room while fighting or
        // in transition.
        if (!run.IsOwner || run.Geometry != geometry || run.CurrentRoomCleared || run.CurrentGroup < 1 || run.RoomForWave(run.CurrentGroup-1) != run.RoomIndex || run.State is not (RoomState.Fighting or RoomState.Transition)) return;
        manager.Place(effects.BearTraps, "trap", "HazardPositions/BearTraps");
        manager.Place(effects.Ballistae, "ballista", "HazardPositions/Ballistae");
        manager.Place(effects.Tentacles, "tentacle", "HazardPositions/Tentacles");
        manager.Place(effects.BroodPods, "brood", "HazardPositions/BroodPods");
        manager.Place(effects.Roots, "root", "HazardPositions/Roots");
        manager.Place(effects.BurningGround, "fire", "HazardPositions/BurningGround");
        manager.PlaceTotem(effects.SlowTotems, "movement", "TotemPositions/Movement");
        manager.PlaceTotem(effects.AttackSlowTotems, "attack", "TotemPositions/Attack");
        manager.PlaceTotem(effects.EitrTotems, "eitr", "TotemPositions/Eitr");
        manager.PlaceTotem(effects.HealthTotems, "health", "TotemPositions/Health");
        manager.PlaceTotem(effects.ProtectionTotems, "protection", "TotemPositions/Protection");
        manager.PlaceTotem(effects.FrostTotems, "frost", "TotemPositions/Frost");
        manager.PlaceTotem(effects.MistTotems, "mist", "TotemPositions/Mist");
        // The quadrant index is stored on each fire instance so it can be matched against
        // CurrentFireQuadrant.
        if (effects.FireQuadrants) for (int q=0;q<4;q++) manager.Place(true, "fire", "FireQuadrants/"+q, q);
    }

    // Totems belong to one wave: totems left from other waves are removed first,
    // and a single totem for the current wave is placed once they are gone.
    private void PlaceTotem(bool enabled, string kind, string path) {
        // No totem is placed before the first wave.
        if (!enabled || Run.CurrentGroup < 1) return;
        string prefix = path + "/", waveSuffix = "/Wave/" + Run.CurrentGroup;
        // Finds this run's totems under the same path whose slot ends with a different wave, e.g.
        // "/Wave/2" while the current suffix is "/Wave/3".
        var existing = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString("VE_Encounter", "") == Run.RunId && z.GetString("VE_HazardSlot", "").StartsWith(prefix, StringComparison.Ordinal) && !z.GetString("VE_HazardSlot", "").EndsWith(waveSuffix, StringComparison.Ordinal)).ToList();
        foreach (var stale in existing) RoomCleanup.Remove(stale);
        // When stale totems were removed this pass, placement waits for a later pass, 0.5 seconds
        // later through Update.
        if (existing.Count > 0) return;
        Place(true, kind, path, -1, 1, waveSuffix);
    }

    /// <summary>
    /// A limit of 1 places only the first marker; quadrant -1 marks hazards that are not fire
    /// quadrants.
    /// </summary>
    private void Place(bool enabled, string kind, string path, int quadrant = -1, int limit = int.MaxValue, string suffix = "") {
        if (!enabled) return; var markers = GetComponent<RoomPlacements>().Get(path);
        for (int index=0;index<Math.Min(markers.Length, limit);index++) {
            // Slot example: path "TotemPositions/Frost", index 0, room 2 and suffix "/Wave/3" give
            // "TotemPositions/Frost/0/Room/2/Wave/3".
            string slot = path+"/"+index+"/Room/"+Run.RoomIndex+suffix;
            string key = "VE_Hazard_"+slot;
            // The run's hazard data remembers placed slots, so most passes skip without scanning
            // every ZDO.
            if (Run.HazardData.GetString(key, "") == Run.RunId) continue;
            // An object already tagged with this slot, e.g. after a reload, only has its slot
            // recorded and is not placed again.
            if (ZDOMan.instance.m_objectsByID.Values.Any(z=>z.GetString("VE_Encounter","")==Run.RunId && z.GetString("VE_HazardSlot","")==slot)) {
                Run.HazardData.Set(key, Run.RunId); continue;
            }
            var marker = markers[index];
            int floor = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");
            // Same floor test as Validate; a failure throws, which Update turns into
            // PlacementError.
            if (!Physics.Raycast(marker.position + Vector3.up * 3f, Vector3.down, out var hit, 6f, floor, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f)
                throw new InvalidOperationException("No room floor below hazard marker "+path+"/"+marker.name);
            // The hazard spawns 0.1 m above the floor hit, using the marker's rotation.
            var instance = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(HazardAssets.Name(kind)), hit.point + Vector3.up * 0.1f, marker.rotation);
            var data = instance.GetComponent<ZNetView>().GetZDO();
            Tag(data, Run, slot);
            ConfigureCreature(instance, Run);
            // The tags are written right after spawning so later passes and the patches can
            // identify the instance.
            data.Set("VE_HazardQuadrant", quadrant);
            Run.HazardData.Set(key, Run.RunId);
        }
    }
    /// <summary>
    /// Writes the run id, owner network id and slot; the ballista patches reuse this with the slot
    /// "ballista-shot".
    /// </summary>
    internal static void Tag(ZDO data, RoomRun run, string slot) { data.Set("VE_Encounter", run.RunId); data.Set("VE_EncounterOwner", run.NetworkId); data.Set("VE_HazardSlot", slot); }

    /// <summary>
    /// Only instances with a Character are configured; they get one zero-star entry applied, Boss
    /// faction, and players as hunt targets.
    /// </summary>
    internal static void ConfigureCreature(GameObject instance, RoomRun run) {
        var creature = instance.GetComponent<Character>(); if (creature == null) return;
        SlsIntegration.Apply(creature, new CreatureEntry { Prefab = instance.name, Stars = 0, Amount = 1 }, run.Effects, null);
        creature.m_faction = Character.Faction.Boss;
        var ai = creature.GetComponent<MonsterAI>(); if (ai != null) { ai.m_attackPlayerObjects = false; ai.SetHuntPlayer(true); }
        if (run.Effects.ShamanShields) EncounterShield.Give(creature);
    }

    /// <summary>
    /// True only during fighting or transition, for a loaded totem of this kind and run within
    /// TotemRadius that still has health above zero.
    /// </summary>
    internal static bool HasTotem(RoomRun run, string kind, Vector3 position) {
        if (run.State is not RoomState.Fighting and not RoomState.Transition) return false;
        float radius = run.Effects.TotemRadius;
        return RoomHazard.Loaded.Any(h=>h!=null && h.Kind==kind && h.IsTotem && h.Record?.GetString("VE_Encounter","")==run.RunId && Vector3.Distance(h.transform.position,position)<=radius && h.Record.GetFloat(ZDOVars.s_health, 900f) > 0f);
    }

    /// <summary>
    /// Returning false skips the original damage; players are never shielded, and enemies without a
    /// ZDO or a loaded owning run take damage normally.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPrefix] private static bool ProtectEnemy(Character __instance, HitData hit) {
        if (__instance.IsPlayer()) return true;
        var data = __instance.GetComponent<ZNetView>()?.GetZDO(); if (data == null) return true;
        var run = EncounterIdentity.LoadedOwner(data);
        return run == null || !HasTotem(run,"protection",__instance.transform.position);
    }
    // Protection totems also block damage applied over time.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage)), HarmonyPrefix] private static bool ProtectEnemyFromOngoingDamage(Character __instance, HitData hit) => ProtectEnemy(__instance, hit);

    // Only currently participating players may be affected.
    [HarmonyPatch(typeof(Aoe), "OnHit"), HarmonyPrefix] private static bool HazardOnlyHitsPlayers(Aoe __instance, Collider collider, ref bool __result) {
        // Areas that do not belong to a room hazard run unchanged.
        var hazard = __instance.GetComponentInParent<RoomHazard>(); if (hazard == null) return true;
        var player = collider.GetComponentInParent<Player>(); var run = hazard.Owner;
        // Only participants of the owning run who stand inside the room are hit, and only while
        // fighting or in transition; everyone else gets a false result and the original is
        // skipped.
        if (player != null && run != null && run.State is RoomState.Fighting or RoomState.Transition && run.IsParticipant(player.GetPlayerID()) && run.Contains(player.transform.position)) return true;
        __result = false; return false;
    }
    /// <summary>
    /// Runs after a shot so the projectile just fired can be tagged for TurretOnlyHitsPlayers.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile)), HarmonyPostfix] private static void TagTurretShot(Turret __instance) {
        var run = __instance.GetComponent<RoomHazard>()?.Owner; if (run == null) return;
        // The last projectile is read from a private Turret field through reflection.
        var projectile = (GameObject)AccessTools.Field(typeof(Turret), "m_lastProjectile").GetValue(__instance);
        var data = projectile?.GetComponent<ZNetView>()?.GetZDO(); if (data != null) Tag(data, run, "ballista-shot");
        // The shot leaves no item behind when it hits.
        if (projectile?.GetComponent<Projectile>() is { } shot) shot.m_respawnItemOnHit = false;
    }
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit)), HarmonyPrefix] private static bool TurretOnlyHitsPlayers(Projectile __instance, Collider collider) {
        // Projectiles other than ballista shots, or calls without a collider, run unchanged.
        var data = __instance.GetComponent<ZNetView>()?.GetZDO(); if (data == null || data.GetString("VE_HazardSlot", "") != "ballista-shot" || collider == null) return true;
        // Hits on objects without a Character, such as walls, run unchanged.
        var hit = collider.GetComponentInParent<Character>(); if (hit == null) return true;
        var run = EncounterIdentity.LoadedOwner(data);
        // A ballista shot hits only participating players inside the room during fighting or
        // transition; other characters are passed over.
        return hit is Player player && run != null && run.State is RoomState.Fighting or RoomState.Transition && run.IsParticipant(player.GetPlayerID()) && run.Contains(player.transform.position);
    }
    /// <summary>
    /// Room ballistae cannot be configured; UseItem below reuses this so ammo cannot be changed
    /// either.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.Interact)), HarmonyPrefix] private static bool PreventTurretConfiguration(Turret __instance, ref bool __result) {
        if (__instance.GetComponent<RoomHazard>() == null) return true;
        __result = false; return false;
    }
    [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem)), HarmonyPrefix] private static bool PreventTurretAmmoChanges(Turret __instance, ref bool __result)
        => PreventTurretConfiguration(__instance, ref __result);
    /// <summary>
    /// Room traps fire only for participants of the owning run, and only during fighting or
    /// transition; other colliders never trigger them.
    /// </summary>
    [HarmonyPatch(typeof(Trap), "OnTriggerEnter"), HarmonyPrefix] private static bool TrapOnlyTriggersForParticipant(Trap __instance, Collider collider) {
        var hazard = __instance.GetComponent<RoomHazard>(); if (hazard == null) return true;
        var run = hazard.Owner; var player = collider.GetComponentInParent<Player>();
        return run != null && run.State is RoomState.Fighting or RoomState.Transition && player != null && run.IsParticipant(player.GetPlayerID());
    }
}
