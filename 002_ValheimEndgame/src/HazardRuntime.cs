/*
 * Places encounter hazards and totems into a room's geometry for the current wave, and limits what
 * they can hit. RoomHazards sits on the room geometry. Its Update runs every half second and calls
 * Ensure, which places objects only for the run's owner, then EncounterEvents.BuildStage; the
 * first exception stops it for good. Every spawned object's ZDO is tagged with the run id, the
 * owner's network id and a slot string. The placement loops, RoomHazard.Owner and the Harmony
 * prefixes use those tags to find the run again. RoomHazard runs on each spawned object and turns
 * its damaging parts on only while its run is Starting or Active and it lies in the active room.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class RoomHazards : MonoBehaviour
    {
        /// <summary>
        /// Set by Configure or by Ensure. While it is null, Update does nothing and both counters
        /// report zero.
        /// </summary>
        internal RoomRun Run;
        private TabletEffects effects;
        private float nextUpdate;
        /// <summary>
        /// Counts the entries in RoomHazard.Loaded, the enabled hazard components on this client,
        /// whose ZDO carries this run's id. Totems are counted here too, so LoadedTotems is always
        /// at most this number.
        /// </summary>
        public int LoadedHazards => Run == null ? 0 : RoomHazard.Loaded.Count(h => h != null && h.Record?.GetString("VE_Encounter", "") == Run.RunId);
        public int LoadedTotems => Run == null ? 0 : RoomHazard.Loaded.Count(h => h != null && h.IsTotem && h.Record?.GetString("VE_Encounter", "") == Run.RunId);
        /// <summary>
        /// Binds the run and its effect settings, then runs RoomPlacements.PrepareHazards on the
        /// geometry before the first Update looks up marker paths.
        /// </summary>
        internal void Configure(RoomRun run, GameObject geometry, TabletEffects configuration)
        {
            Run = run; effects = configuration;
            RoomPlacements.PrepareHazards(geometry, effects);
        }
        private void Update()
        {
            // nextUpdate starts at 0, so the first frame with a run and effects works at once;
            // after that, work runs at most every 0.5 s of game time.
            if (Run == null || effects == null || Time.time < nextUpdate) return;
            nextUpdate = Time.time + .5f;
            // Once an error has been recorded, placement stays stopped for the life of this
            // component, because nothing here clears PlacementError.
            if (PlacementError.Length > 0) return;
            try { Ensure(Run, gameObject, effects); EncounterEvents.BuildStage(Run, gameObject); }
            catch (Exception exception)
            {
                // A thrown placement failure, such as a marker with no floor below it, is kept as
                // the message and passed to Run.FailHazards.
                PlacementError = exception.Message;
                Debug.LogError("[Valheim Endgame] Hazard placement stopped: " + exception);
                Run.FailHazards(PlacementError);
            }
        }
        public string PlacementError { get; private set; } = "";
        /// <summary>
        /// Checks a room without spawning anything. For each enabled group, the prefab must be
        /// registered and every marker under the group's path must have a floor. The ray starts 3 m
        /// above the marker and reaches 6 m down, so a surface from 3 m above to 3 m below the
        /// marker counts. A hit whose normal.y is under 0.6, steeper than about 53 degrees, is
        /// rejected.
        /// </summary>
        internal static void Validate(GameObject geometry, TabletEffects effects)
        {
            RoomPlacements.PrepareHazards(geometry, effects);
            // These kinds and paths are the same ones Ensure places from, so a room that passes
            // here has a floor under every marker that placement will use.
            var groups = new List<(bool enable,string kind,string path)>{
                (effects.BearTraps,"trap","HazardPositions/BearTraps"), (effects.Ballistae,"ballista","HazardPositions/Ballistae"),
                (effects.Tentacles,"tentacle","HazardPositions/Tentacles"), (effects.BroodPods,"brood","HazardPositions/BroodPods"),
                (effects.Roots,"root","HazardPositions/Roots"), (effects.SlowTotems,"movement","TotemPositions/Movement"), (effects.AttackSlowTotems,"attack","TotemPositions/Attack"),
                (effects.EitrTotems,"eitr","TotemPositions/Eitr"), (effects.HealthTotems,"health","TotemPositions/Health"),
                (effects.ProtectionTotems,"protection","TotemPositions/Protection"), (effects.FrostTotems,"frost","TotemPositions/Frost"), (effects.FireTotems,"flame","TotemPositions/Fire"),
                (effects.FireballTotems,"fireball","TotemPositions/Fireball"), (effects.IceShardTotems,"iceshard","TotemPositions/IceShard"), (effects.MistileTotems,"mistile","TotemPositions/Mistile")};
            // Layers that count as floor. Place builds the same mask for its own ray.
            int floor = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");
            foreach (var group in groups) if (group.enable)
            {
                if (PrefabManager.Instance.GetPrefab(HazardAssets.Name(group.kind)) == null) throw new InvalidOperationException("Hazard prefab unavailable: " + group.kind);
                foreach (Transform marker in geometry.GetComponent<RoomPlacements>().Get(group.path))
                    if (!Physics.Raycast(marker.position+Vector3.up*3,Vector3.down,out RaycastHit surface,6f,floor,QueryTriggerInteraction.Ignore) || surface.normal.y < .6f)
                        throw new InvalidOperationException("No room floor below hazard marker " + group.path + "/" + marker.name);
            }
        }
        /// <summary>
        /// Reuses the RoomHazards component on the geometry or adds one, and refreshes its run and
        /// effects. An added component then also starts its own half-second Update loop.
        /// </summary>
        internal static void Ensure(RoomRun run, GameObject geometry, TabletEffects effects)
        {
            RoomHazards manager = geometry.GetComponent<RoomHazards>() ?? geometry.AddComponent<RoomHazards>();
            manager.Run = run; manager.effects = effects;
            // Only the run's owner places hazards. It places them only in this run's geometry,
            // only while the room is uncleared and is the room for the current wave, and only
            // during Starting or Active.
            if (!run.IsOwner || run.Geometry != geometry || run.CurrentRoomCleared || run.CurrentGroup < 1 || run.RoomForWave(run.CurrentGroup - 1) != run.RoomIndex || run.State is not (RoomState.Starting or RoomState.Active))
                return;
            // Plain hazards use every marker in their path, because the limit defaults to
            // int.MaxValue, and they carry no wave suffix. Their slots therefore stay the same
            // across waves, and each is placed once per room.
            manager.Place(effects.BearTraps, "trap", "HazardPositions/BearTraps");
            manager.Place(effects.Ballistae, "ballista", "HazardPositions/Ballistae");
            manager.Place(effects.Tentacles, "tentacle", "HazardPositions/Tentacles");
            manager.Place(effects.BroodPods, "brood", "HazardPositions/BroodPods");
            manager.Place(effects.Roots, "root", "HazardPositions/Roots");
            // Totems are renewed wave by wave through PlaceTotem.
            manager.PlaceTotem(effects.SlowTotems, "movement", "TotemPositions/Movement");
            manager.PlaceTotem(effects.AttackSlowTotems, "attack", "TotemPositions/Attack");
            manager.PlaceTotem(effects.EitrTotems, "eitr", "TotemPositions/Eitr");
            manager.PlaceTotem(effects.HealthTotems, "health", "TotemPositions/Health");
            manager.PlaceTotem(effects.ProtectionTotems, "protection", "TotemPositions/Protection");
            manager.PlaceTotem(effects.FrostTotems, "frost", "TotemPositions/Frost");
            manager.PlaceTotem(effects.FireTotems, "flame", "TotemPositions/Fire");
            manager.PlaceTotem(effects.FireballTotems, "fireball", "TotemPositions/Fireball");
            manager.PlaceTotem(effects.IceShardTotems, "iceshard", "TotemPositions/IceShard");
            manager.PlaceTotem(effects.MistileTotems, "mistile", "TotemPositions/Mistile");
        }
        /// <summary>
        /// Records of this run whose slot lies under this path but does not end in the current wave
        /// suffix are removed. If any were found, this call places nothing, and a later pass that
        /// finds none places the new set, up to TotemCount for the kind. Example: in group 3, slots
        /// ending /Wave/2 are removed, and the following pass places slots ending /Wave/3.
        /// </summary>
        private void PlaceTotem(bool enabled, string kind, string path)
        {
            if (!enabled || Run.CurrentGroup < 1) return;
            // The trailing slash keeps TotemPositions/Fire/ from matching slots under
            // TotemPositions/Fireball/.
            string pathPrefix = path + "/", currentSuffix = "/Wave/" + Run.CurrentGroup;
            List<ZDO> placedFromEarlierWave = Run.ActiveRoomRecords()
                .Where(z => z.GetString("VE_Encounter", "") == Run.RunId
                    && z.GetString("VE_HazardSlot", "").StartsWith(pathPrefix, StringComparison.Ordinal)
                    && !z.GetString("VE_HazardSlot", "").EndsWith(currentSuffix, StringComparison.Ordinal))
                .ToList();
            foreach (ZDO record in placedFromEarlierWave) RoomCleanup.Remove(record);
            if (placedFromEarlierWave.Count > 0) return;
            Place(true, kind, path, effects.TotemCount(true, kind), currentSuffix);
        }
        /// <summary>
        /// Spawns one prefab per marker, up to the limit, and each slot is placed once per run. The
        /// slot joins path, marker index, room index and the optional wave suffix. Example: the
        /// third root marker in room 1 becomes HazardPositions/Roots/2/Room/1.
        /// </summary>
        private void Place(bool enabled,string kind,string path,int limit=int.MaxValue,string suffix="")
        {
            if (!enabled) return;
            Transform[] points = GetComponent<RoomPlacements>().Get(path);
            for (int index = 0; index < Math.Min(points.Length, limit); index++)
            {
                string slot = path + "/" + index + "/Room/" + Run.RoomIndex + suffix;
                string marker = "VE_Hazard_" + slot;
                // Only an entry holding this run's id counts as placed. A value left by another
                // run is ignored, and the slot is placed again.
                if (Run.HazardData.GetString(marker, "") == Run.RunId) continue;
                // A loaded record already tagged with this run and slot also counts as placed. The
                // marker is written so that later passes skip this record search.
                if (Run.ActiveRoomRecords().Any(z => z.GetString("VE_Encounter", "") == Run.RunId && z.GetString("VE_HazardSlot", "") == slot)) { Run.HazardData.Set(marker,Run.RunId); continue; }
                Transform point = points[index];
                int floor = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");
                // A missing or steep floor throws instead of spawning in the air. Update then
                // records the error and stops placement.
                if (!Physics.Raycast(point.position+Vector3.up*3,Vector3.down,out RaycastHit surface,6f,floor,QueryTriggerInteraction.Ignore) || surface.normal.y < .6f)
                    throw new InvalidOperationException("No room floor below hazard marker " + path + "/" + point.name);
                // Spawned 0.1 m above the floor hit point, with the marker's rotation.
                GameObject instance = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(HazardAssets.Name(kind)), surface.point + Vector3.up*.1f, point.rotation);
                Tag(instance.GetComponent<ZNetView>().GetZDO(), Run, slot);
                ConfigureCreature(instance, Run);
                Run.HazardData.Set(marker,Run.RunId);
            }
        }
        /// <summary>
        /// These three keys are how the other code finds a hazard's run. VE_Encounter holds the run
        /// id, VE_EncounterOwner the owner's network id, and VE_HazardSlot either the placement
        /// slot or a fixed label such as ballista-shot or pulse.
        /// </summary>
        internal static void Tag(ZDO data, RoomRun run, string slot)
        {
            data.Set("VE_Encounter", run.RunId); data.Set("VE_EncounterOwner", run.NetworkId); data.Set("VE_HazardSlot", slot);
        }

        /// <summary>
        /// Returns at once for objects without a Character; a creature is expected to carry a
        /// RoomHazard for its kind. The creature gets stats from the hazard catalog entry for its
        /// kind and the run's tier, plus the Boss faction. Its AI hunts players but ignores
        /// player-built objects, and the shaman-shields effect adds an encounter shield.
        /// </summary>
        internal static void ConfigureCreature(GameObject instance, RoomRun run)
        {
            Character creature = instance.GetComponent<Character>();
            if (creature == null) return;
            string kind = instance.GetComponent<RoomHazard>().Kind;
            MonsterCatalog monsters = Plugin.Instance.Catalog.Monsters
                ?? throw new InvalidOperationException("Missing hazard creature catalog.");
            SlsIntegration.Apply(creature, monsters.HazardEntry(kind, run.Tier), run.Effects);
            creature.m_faction = Character.Faction.Boss;
            MonsterAI ai = creature.GetComponent<MonsterAI>();
            if (ai != null) { ai.m_attackPlayerObjects = false; ai.SetHuntPlayer(true); }
            if (run.Effects.ShamanShields) EncounterShield.Give(creature);
        }

        /// <summary>
        /// Prefix on Aoe.OnHit. Returning false skips the game's own hit, and __result becomes that
        /// method's return value. Aoe objects that are not under a RoomHazard run as usual.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        [HarmonyPrefix]
        private static bool HazardOnlyHitsPlayers(Aoe __instance, Collider collider, ref bool __result)
        {
            RoomHazard hazard = __instance.GetComponentInParent<RoomHazard>();
            if (hazard == null) return true;
            Player player = collider.GetComponentInParent<Player>();
            RoomRun run = hazard.Owner;
            // An area hazard damages only run participants standing inside the run during Starting
            // or Active. Any other collider gets no hit and a false result.
            if (player != null && run != null && run.State is RoomState.Starting or RoomState.Active && run.IsParticipant(player.GetPlayerID()) && run.Contains(player.transform.position))
            {
                // HazardDamage.Configure receives the kind and run just before the game's own hit
                // logic runs.
                HazardDamage.Configure(__instance, hazard.Kind, run);
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Postfix on Turret.ShootProjectile. It reads the private m_lastProjectile field by
        /// reflection and tags that projectile with the fixed slot ballista-shot, which
        /// TurretOnlyHitsPlayers checks for. Turrets without a RoomHazard, or whose run is not
        /// found, are left alone.
        /// </summary>
        [HarmonyPatch(typeof(Turret), "ShootProjectile")]
        [HarmonyPostfix]
        private static void TagTurretShot(Turret __instance)
        {
            RoomRun run = __instance.GetComponent<RoomHazard>()?.Owner;
            if (run == null) return;
            GameObject projectile = (GameObject)AccessTools.Field(typeof(Turret), "m_lastProjectile").GetValue(__instance);
            ZDO record = projectile?.GetComponent<ZNetView>()?.GetZDO();
            if (record != null) Tag(record, run, "ballista-shot");
            if (projectile?.GetComponent<Projectile>() is { } item) item.m_respawnItemOnHit = false;
        }

        /// <summary>
        /// Filters only projectiles tagged ballista-shot, and only when they hit a Character; other
        /// hits go through as usual. A hit on a non-player character, or on a player outside the
        /// run's rules, returns false, so the game skips the hit. The run is found from the
        /// projectile's own ZDO tags.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        private static bool TurretOnlyHitsPlayers(Projectile __instance, Collider collider)
        {
            ZDO record = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (record == null || record.GetString("VE_HazardSlot", "") != "ballista-shot" || collider == null) return true;
            Character target = collider.GetComponentInParent<Character>();
            if (target == null) return true;
            RoomRun run = EncounterIdentity.LoadedOwner(record);
            return target is Player player && run != null && run.State is RoomState.Starting or RoomState.Active
                && run.IsParticipant(player.GetPlayerID()) && run.Contains(player.transform.position);
        }

        /// <summary>
        /// Blocks interaction with encounter turrets and reports it as not handled. UseItem reuses
        /// this check, so items cannot be used on them either.
        /// </summary>
        [HarmonyPatch(typeof(Turret), "Interact")]
        [HarmonyPrefix]
        private static bool PreventTurretConfiguration(Turret __instance, ref bool __result)
        {
            if (__instance.GetComponent<RoomHazard>() == null) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Turret), "UseItem")]
        [HarmonyPrefix]
        private static bool PreventTurretAmmoChanges(Turret __instance, ref bool __result) { return PreventTurretConfiguration(__instance, ref __result); }

        /// <summary>
        /// A trap without a RoomHazard behaves as usual.
        /// </summary>
        [HarmonyPatch(typeof(Trap), "OnTriggerEnter")]
        [HarmonyPrefix]
        private static bool TrapOnlyTriggersForParticipant(Trap __instance, Collider collider)
        {
            RoomHazard hazard = __instance.GetComponent<RoomHazard>();
            if (hazard == null) return true;
            RoomRun run = hazard.Owner;
            Player player = collider.GetComponentInParent<Player>();
            // Any participant triggers the trap during Starting or Active. Unlike the area and
            // turret checks, there is no position test.
            return run != null && player != null && run.State is RoomState.Starting or RoomState.Active && run.IsParticipant(player.GetPlayerID());
        }
    }
    /// <summary>
    /// Runtime for each spawned hazard. Its ZDO holds the run tags and health, plus hatch and pulse
    /// state for some kinds, and all clients read the same values.
    /// </summary>
    internal sealed class RoomHazard : MonoBehaviour,Hoverable
    {
        /// <summary>
        /// Holds every enabled RoomHazard on this client. OnEnable and OnDisable keep it in step,
        /// and RoomHazards counts from it.
        /// </summary>
        internal static readonly HashSet<RoomHazard> Loaded = new HashSet<RoomHazard>();
        public string Kind = "";
        public bool IsTotem;
        public bool HazardActive { get; private set; } = false;
        public string EncounterId { get { return Record?.GetString("VE_Encounter","") ?? ""; } }
        /// <summary>
        /// When the ZDO has no health value, totems read 900 and other hazards 500. With no ZDO the
        /// value is 0, which keeps totem effects and the range display off.
        /// </summary>
        public float Health { get { return Record?.GetFloat(ZDOVars.s_health,IsTotem ? 900 : 500) ?? 0; } }
        public string Slot { get { return Record?.GetString("VE_HazardSlot","") ?? ""; } }
        /// <summary>
        /// Uses the view cached in Awake when present, and otherwise looks the ZNetView up
        /// directly, so these properties also work before Awake.
        /// </summary>
        internal ZDO Record { get { return view != null ? view.GetZDO() : GetComponent<ZNetView>()?.GetZDO(); } }
        internal RoomRun Owner { get { return Record == null ? null : EncounterIdentity.LoadedOwner(Record); } }
        private float nextTick;
        private ZNetView view; private Aoe[] areas = Array.Empty<Aoe>();
        private Turret turret; private BaseAI ai; private TotemArea totemArea; private CircleProjector rangeMarker;
        private void OnEnable(){Loaded.Add(this);}
        private void OnDisable(){Loaded.Remove(this);}
        private void Awake(){
            view=GetComponent<ZNetView>(); areas=GetComponentsInChildren<Aoe>(true);
            turret=GetComponent<Turret>(); ai=GetComponent<BaseAI>(); totemArea = GetComponent<TotemArea>();
            // IsTotem must already be set on the prefab when Awake runs, or the VE_TotemRange
            // projector is never found.
            Transform marker = IsTotem ? transform.Find("VE_TotemRange") : null;
            rangeMarker = marker != null ? marker.GetComponent<CircleProjector>() : null;
        }
        private void ShowRange(bool visible)
        {
            if (rangeMarker == null) return;
            if (rangeMarker.gameObject.activeSelf != visible) rangeMarker.gameObject.SetActive(visible);
            // The projector is resized only while shown, only for a positive radius and only when
            // the radius has changed, so segments are rebuilt only on a change.
            if (!visible || totemArea == null || !(totemArea.Radius > 0f) || Mathf.Approximately(rangeMarker.m_radius, totemArea.Radius)) return;
            rangeMarker.m_radius = totemArea.Radius;
            rangeMarker.m_nrOfSegments = TotemVisuals.RangeSegments(totemArea.Radius);
        }
        /// <summary>
        /// Three kinds get their own display names; every other kind shows its raw kind string.
        /// </summary>
        public string GetHoverName() { return IsTotem ? (Kind=="fireball" ? "Fireball" : Kind=="iceshard" ? "Ice Shard" : Kind=="mistile" ? "Mistile" : Kind)+" totem" : "Encounter "+Kind; }
        public string GetHoverText() { return IsTotem ? GetHoverName()+"\nUse chop or pickaxe damage to destroy it and remove its effect" : GetHoverName(); }
        public float GetHoverOffset() { return 0; }
        /// <summary>
        /// Prefix on Destructible.RPC_Damage. For totems, it rebuilds the damage keeping only chop
        /// and pickaxe, so every other type becomes zero. Example: a hit of 40 slash and 20 pickaxe
        /// reaches the totem as 20 pickaxe.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        [HarmonyPrefix]
        private static void RestrictTotemDamage(Destructible __instance, HitData hit)
        {
            RoomHazard marker = __instance.GetComponent<RoomHazard>();
            if (marker == null || !marker.IsTotem) return;
            hit.m_damage = new HitData.DamageTypes { m_chop = hit.m_damage.m_chop, m_pickaxe = hit.m_damage.m_pickaxe };
        }
        private void Update(){
            RoomRun run=Owner;
            // Without a loaded owner run, every damaging part, the totem effect and the range
            // display are switched off.
            if(run==null){HazardActive=false; totemArea?.Configure(null,false); ShowRange(false); foreach(Aoe area in areas)area.enabled=false; if(turret!=null)turret.enabled=false; if(ai!=null)ai.enabled=false; return;}
            // Only hazards inside the active room of an uncleared Starting or Active run are live;
            // hazards in other rooms stay dormant.
            bool active = run.State is RoomState.Starting or RoomState.Active && !run.CurrentRoomCleared && run.ContainsActiveRoom(transform.position);
            HazardActive=active;
            // Totem effects and the range display also need health above 0.
            totemArea?.Configure(run, active && Health > 0f);
            ShowRange(active && Health > 0f);
            foreach(Aoe area in areas)area.enabled=active;
            if(turret!=null)turret.enabled=active;
            if(ai!=null)ai.enabled=active;
            // Switching parts on and off happens every frame; the work below runs at most once per
            // second.
            if(!active || Time.time<nextTick)return;
            nextTick=Time.time+1f;
            Character character=GetComponent<Character>(); if(character!=null)character.m_faction=Character.Faction.Boss;
            // Only the ZDO owner changes shared state or spawns objects, so hatching and pulses
            // happen once across all clients.
            if(!view.IsValid()||!view.IsOwner())return;
            ZDO record=view.GetZDO();
            if(Kind=="brood"){
                // VE_Hatched may already be set, for example by a previous owner; then the pod
                // only needs removing.
                if(record.GetBool("VE_Hatched",false)){ZNetScene.instance.Destroy(gameObject); return;}
                // Hatches when a living participant is within 5 m. The flag is set before
                // spawning, so a later tick cannot hatch twice. The creature's slot is the pod's
                // slot plus /hatched.
                if(Player.GetAllPlayers().FirstOrDefault(p=>run.IsParticipant(p.GetPlayerID())&&!p.IsDead()&&Vector3.Distance(p.transform.position,transform.position)<5)==null)return;
                record.Set("VE_Hatched",true);
                GameObject spawned=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(HazardAssets.Name("brood_creature")),transform.position+Vector3.up*.5f,transform.rotation);
                RoomHazards.Tag(spawned.GetComponent<ZNetView>().GetZDO(),run,record.GetString("VE_HazardSlot","")+"/hatched");
                RoomHazards.ConfigureCreature(spawned,run);
                ZNetScene.instance.Destroy(gameObject);
            } else if(Kind=="frost"||Kind=="flame"){
                // The next pulse time is stored in the ZDO as network-time ticks, so a new owner
                // keeps the 4-second rhythm. A missing value reads as 0, which pulses at once.
                if(ZNet.instance.GetTime().Ticks>=record.GetLong("VE_NextPulse",0)){
                    record.Set("VE_NextPulse",ZNet.instance.GetTime().AddSeconds(4).Ticks);
                    GameObject pulse=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(HazardAssets.PulseName(Kind)),transform.position,Quaternion.identity);
                    RoomHazards.Tag(pulse.GetComponent<ZNetView>().GetZDO(),run,"pulse");
                    UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(HazardAssets.PulseEffectName(Kind)),transform.position,Quaternion.identity);
                }
            }
        }
    }
}
