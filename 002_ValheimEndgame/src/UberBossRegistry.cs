/*
 * Ties objects spawned around an encounter boss to that boss through an id stored in network data,
 * and removes them once the boss dies or its encounter stops. Nests also draw a beam to their
 * boss. A registry of loaded bosses decides whether an encounter is active, which boss is nearest
 * and which players a boss may engage. At registration, every creature in each boss family gets
 * private, rebalanced copies of its weapon data, and the damaging prefabs they reference are
 * swapped for per-boss clones. A Harmony postfix then hands those copies to spawned creatures. Two
 * cheat commands end or clear the local player's encounter, but only when exactly one run matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>
/// Marks a networked object as belonging to a boss. Kind starts empty and is set elsewhere, and
/// only the root, summon and nest values change behaviour in Update.
/// </summary>
internal sealed class UberBossOwnedObject : MonoBehaviour
{
    /// <summary>
    /// Holds every enabled instance; OnEnable and OnDisable keep it current.
    /// </summary>
    internal static readonly HashSet<UberBossOwnedObject> Loaded = new();
    /// <summary>
    /// BossKey is the key in the object's network data that holds the owning boss's id.
    /// </summary>
    internal const string Nest = "nest", Root = "root", Summon = "summon", Legion = "legion", BossKey = "VE_UberBossOwner";
    private const string LinkPrefab = "vfx_ExtensionConnection";
    private ZNetView view;
    private GameObject link;
    private bool adoptionTried;
    public string Kind = "";
    /// <summary>
    /// Reads as None while the view is missing or invalid, or while no boss has been recorded.
    /// </summary>
    internal ZDOID BossId => view != null && view.IsValid() ? view.GetZDO().GetZDOID(BossKey) : ZDOID.None;
    private void Awake() { view = GetComponent<ZNetView>(); }
    private void OnEnable() { Loaded.Add(this); }
    private void OnDisable() { Loaded.Remove(this); }
    private void OnDestroy() { if (link != null) Destroy(link); }
    /// <summary>
    /// Copies the boss's id and its encounter tags onto the owned object, so Alive and
    /// EncounterActive can judge the object without the boss being loaded. Neither argument is
    /// null-checked.
    /// </summary>
    internal static void Configure(GameObject instance, Character boss)
    {
        ZDO zdo = instance.GetComponent<ZNetView>().GetZDO(), record = boss.m_nview.GetZDO();
        zdo.Set(BossKey, record.m_uid);
        zdo.Set("VE_Encounter", record.GetString("VE_Encounter", ""));
        zdo.Set("VE_EncounterOwner", record.GetZDOID("VE_EncounterOwner"));
    }
    /// <summary>
    /// False when the boss's record cannot be found. Health defaults to 1, so a record with no
    /// stored health still counts as alive.
    /// </summary>
    internal static bool Alive(ZDOID bossId)
    {
        ZDO boss = ZDOMan.instance?.GetZDO(bossId);
        return boss != null && !boss.GetBool(ZDOVars.s_dead) && boss.GetFloat(ZDOVars.s_health, 1) > 0 && UberBossRegistry.EncounterActive(boss);
    }
    /// <summary>
    /// Only the network owner destroys the object, and other peers just follow. The beam is drawn
    /// only for nests and never on a dedicated server.
    /// </summary>
    private void Update()
    {
        if (view == null || !view.IsValid()) return;
        // Adopt runs its search only on the first frame it is called, and only the owner calls it.
        if ((Kind == Root || Kind == Summon) && view.IsOwner()) Adopt();
        ZDOID id = BossId;
        if (id == ZDOID.None) return;
        bool alive = Alive(id);
        // Returns straight away so the rest of the frame never touches an object that is being
        // destroyed.
        if (view.IsOwner() && !alive) { ZNetScene.instance.Destroy(gameObject); return; }
        if (Kind != Nest || ZNet.instance.IsDedicated()) return;
        GameObject boss = ZNetScene.instance.FindInstance(id);
        // The boss's record can be alive while its GameObject is not loaded on this client, so the
        // beam is hidden rather than pointed at nothing.
        if (boss == null || !alive)
        {
            if (link != null) link.SetActive(false);
            return;
        }
        // Created once and reused. If LocalVisual returns null, creation is tried again next
        // frame.
        link ??= UberBossAssets.LocalVisual(LinkPrefab, transform, transform.position, Quaternion.identity);
        if (link == null) return;
        link.SetActive(true);
        // The beam starts 1.5 units above the nest, and its z scale equals the distance to the
        // boss's centre: a boss 12 units away gives a scale of (4, 4, 12). The boss is assumed to
        // carry a Character.
        Vector3 start = transform.position + Vector3.up * 1.5f, direction = boss.GetComponent<Character>().GetCenterPoint() - start;
        link.transform.position = start;
        link.transform.rotation = Quaternion.LookRotation(direction);
        link.transform.localScale = new(4, 4, direction.magnitude);
    }
    /// <summary>
    /// adoptionTried is set before any check, so a root or summon that finds no boss within 60
    /// units is never adopted later. A root adopted by an Elder rises to RootStars + 1 only if its
    /// level is still 1 or lower, so RootStars 2 gives level 3.
    /// </summary>
    private void Adopt()
    {
        if (adoptionTried) return;
        adoptionTried = true;
        if (BossId != ZDOID.None) return;
        Character owner = UberBossRegistry.Nearest(transform.position, 60);
        if (owner == null) return;
        Configure(gameObject, owner);
        if (Kind != Root) return;
        Character root = GetComponent<Character>();
        UberElder elder = owner.GetComponent<UberElder>();
        if (elder != null && root.GetLevel() <= 1) root.SetLevel(elder.Settings.RootStars + 1);
    }
}

/// <summary>
/// Boss lookups shared by owned objects and encounter code.
/// </summary>
internal static class UberBossRegistry
{
    /// <summary>
    /// Filled elsewhere. Entries can be destroyed objects, which Nearest filters out.
    /// </summary>
    internal static readonly HashSet<Character> Loaded = new();
    /// <summary>
    /// A record with no encounter tag counts as active, so bosses outside any encounter keep their
    /// owned objects.
    /// </summary>
    internal static bool EncounterActive(ZDO record)
    {
        if (record.GetString("VE_Encounter", "").Length == 0) return true;
        RoomRun owner = EncounterIdentity.LoadedOwner(record);
        // The pattern binds as (Active or Starting) before the &&. An encounter whose run is not
        // loaded here counts as inactive, so its owned objects are destroyed.
        return owner != null && owner.State is RoomState.Active or RoomState.Starting && !owner.CurrentRoomCleared;
    }
    /// <summary>
    /// Range is exclusive, and the closest boss wins by squared distance. Returns null when no
    /// live, valid boss is in range.
    /// </summary>
    internal static Character Nearest(Vector3 position, float range) => Loaded.Where(boss => boss != null && boss.m_nview.IsValid() && !boss.IsDead() && Vector3.Distance(boss.transform.position, position) < range).OrderBy(boss => (boss.transform.position - position).sqrMagnitude).FirstOrDefault();
    /// <summary>
    /// A player must be alive, not teleporting, not in ghost mode and within 40 units. For a tagged
    /// boss the player's active run must also equal the boss's encounter, and the player must stand
    /// in that run's active room. An unloaded run yields null, and the comparison with true then
    /// fails.
    /// </summary>
    internal static bool Eligible(Character boss, Player player)
    {
        if (player == null || player.IsDead() || player.IsTeleporting() || player.InGhostMode() || Vector3.Distance(player.transform.position, boss.transform.position) > 40) return false;
        ZDO record = boss.m_nview.GetZDO();
        string encounter = record.GetString("VE_Encounter", "");
        return encounter.Length == 0 || player.m_nview.GetZDO().GetString("VE_EncounterActiveRun", "") == encounter && EncounterIdentity.LoadedOwner(record)?.ContainsActiveRoom(player.transform.position) == true;
    }
}

/// <summary>
/// Builds per-creature weapon data whose projectiles, area effects and summons point at per-boss
/// prefabs instead of the shared vanilla ones.
/// </summary>
internal static class UberOwnedAttacks
{
    /// <summary>
    /// The key names the boss family and forms the clone prefix. Every listed creature must exist
    /// as a prefab, or Register throws.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> Families = new Dictionary<string, string[]>
    {
        { "eikthyr", new[] { "VE_UberEikthyr", "VE_Eikthyr_Heldyr", "VE_Eikthyr_LightningNeck" } },
        { "elder", new[] { "VE_UberElder", "VE_Elder_Root", "VE_Elder_StaffRoot" } },
        { "bonemass", new[] { "VE_UberBonemass", "VE_Bonemass_Blob", "VE_Bonemass_Oozer" } },
        { "moder", new[] { "VE_UberModer", "VE_Moder_Drake", "VE_Moder_Wyvern" } },
        { "yagluth", new[] { "VE_UberYagluth" } },
        { "queen", new[] { "VE_UberQueen", "VE_VampiricTick", "VE_Legion_Larva", "VE_Legion_Seeker" } },
        { "fader", new[] { "VE_UberFader", "VE_Fader_Charred", "VE_Fader_CharredArcher" } }
    };
    /// <summary>
    /// Maps creature prefab name, then item name, to the rebalanced weapon data.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, ItemDrop.ItemData.SharedData>> weapons = new();
    /// <summary>
    /// Empty result that Weapons returns for any creature not registered.
    /// </summary>
    private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> none = new();
    /// <summary>
    /// MemberwiseClone is protected, so it is reached by reflection to shallow-copy objects of any
    /// type.
    /// </summary>
    private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    internal static IReadOnlyDictionary<string, ItemDrop.ItemData.SharedData> Weapons(string creature) => weapons.TryGetValue(creature, out var values) ? values : none;
    /// <summary>
    /// Rebuilds from scratch. Each family shares one Owner, so a clone made for one creature is
    /// reused by the rest of its family. If a creature is missing, families already processed stay
    /// registered when the exception propagates.
    /// </summary>
    internal static void Register()
    {
        weapons.Clear();
        foreach (var family in Families)
        {
            var owner = new Owner(family.Key, family.Value);
            foreach (string creature in family.Value)
            {
                Humanoid humanoid = Jotunn.Managers.PrefabManager.Instance.GetPrefab(creature)?.GetComponent<Humanoid>();
                if (humanoid == null) throw new InvalidOperationException("Uber creature missing: " + creature);
                var owned = new Dictionary<string, ItemDrop.ItemData.SharedData>();
                foreach (GameObject item in Items(humanoid))
                {
                    ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    // Keeps only attack items and the first item of each name.
                    if (shared == null || !IsAttack(shared) || owned.ContainsKey(item.name)) continue;
                    // Works on a copy so the original prefab's data, which vanilla creatures
                    // share, is left unchanged.
                    var value = Copy(shared);
                    ApplyWeaponBalance(creature, item.name, ref value.m_damages);
                    // The copy and its copied attacks are rewritten out of place, because any
                    // containers inside them are still shared with the original.
                    owner.Fields(value);
                    owner.Fields(value.m_attack);
                    owner.Fields(value.m_secondaryAttack);
                    owned.Add(item.name, value);
                }
                // Stored even when empty, so the postfix recognises the creature and simply finds
                // no matches.
                weapons[creature] = owned;
            }
        }
    }
    /// <summary>
    /// Sets absolute damage values for the listed creature and weapon pairs. Damage types not
    /// assigned keep their copied values, and unlisted pairs are left untouched.
    /// </summary>
    private static void ApplyWeaponBalance(string creature, string weapon, ref HitData.DamageTypes damage)
    {
        switch (creature, weapon)
        {
            case ("VE_UberElder", "gd_king_shoot"): damage.m_pierce = 100; break;
            case ("VE_Elder_Root", "tentaroot_attack"): damage.m_blunt = 250; break;
            case ("VE_Elder_StaffRoot", "staff_greenroots_tentaroot_attack"): damage.m_blunt = 200; damage.m_poison = 50; break;
            case ("VE_UberBonemass", "bonemass_attack_punch"): damage.m_blunt = 400; damage.m_poison = 125; break;
            case ("VE_UberBonemass", "bonemass_attack_aoe"): damage.m_poison = 200; break;
            case ("VE_UberModer", "dragon_bite"): damage.m_pierce = 500; break;
            case ("VE_UberModer", "dragon_claw_left" or "dragon_claw_right"): damage.m_slash = 450; break;
            case ("VE_UberModer", "dragon_spit_shotgun"): damage.m_pierce = 25; damage.m_frost = 75; break;
            case ("VE_Moder_Drake", "hatchling_spit_cold"): damage.m_frost = 200; break;
            case ("VE_UberQueen", "SeekerQueen_Teleport" or "SeekerQueen_Call"): damage.m_slash = 300; break;
            case ("VE_UberQueen", "SeekerQueen_Rush"): damage.m_slash = 600; break;
            case ("VE_UberQueen", "SeekerQueen_Bite"): damage.m_pierce = 400; damage.m_poison = 150; break;
            case ("VE_UberQueen", "SeekerQueen_Slap"): damage.m_slash = 400; break;
            case ("VE_VampiricTick", "tick_attack_attach"): damage.m_pierce = 150; break;
            case ("VE_Legion_Seeker", "seeker_takeoff" or "seeker_land"): damage.m_pierce = 50; break;
            case ("VE_Legion_Seeker", "seeker_pincers" or "seeker_claw_left" or "seeker_claw_right"): damage.m_pierce = 250; break;
            case ("VE_Legion_Seeker", "seeker_groundslam" or "seeker_groundslam_flying"): damage.m_blunt = 250; break;
            case ("VE_UberFader", "Fader_Bite"): damage.m_pierce = 600; break;
            case ("VE_UberFader", "Fader_Claw_Left" or "Fader_Claw_Right"): damage.m_pierce = 500; break;
            case ("VE_UberFader", "Fader_Flamebreath"): damage.m_fire = 150; damage.m_spirit = 100; break;
            case ("VE_Fader_Charred", "charred_fader_greatsword_swing" or "charred_fader_greatsword_feint"): damage.m_slash = 250; break;
            case ("VE_Fader_Charred", "charred_fader_greatsword_thrust" or "charred_fader_greatsword_thrustfeint"): damage.m_pierce = 250; break;
            case ("VE_Fader_CharredArcher", "charred_bow_Fader"): damage.m_pierce = 200; break;
            case ("VE_Fader_CharredArcher", "charred_bow_volley_Fader"): damage.m_pierce = 100; break;
        }
    }
    /// <summary>
    /// Gathers default items, random weapons and items from every random set, drops nulls and
    /// removes repeats by reference.
    /// </summary>
    internal static IEnumerable<GameObject> Items(Humanoid creature) => (creature.m_defaultItems ?? Array.Empty<GameObject>()).Concat(creature.m_randomWeapon ?? Array.Empty<GameObject>()).Concat(creature.m_randomSets?.SelectMany(set => set?.m_items ?? Array.Empty<GameObject>()) ?? Enumerable.Empty<GameObject>()).Where(item => item != null).Distinct();
    /// <summary>
    /// Any weapon type counts, as does any item whose primary attack has an animation.
    /// </summary>
    internal static bool IsAttack(ItemDrop.ItemData.SharedData shared) => shared.m_itemType 
        is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft 
        || !string.IsNullOrEmpty(shared.m_attack?.m_attackAnimation);
    /// <summary>
    /// Copies the data and both attacks one level deep, so replacing their references cannot reach
    /// the originals. Deeper objects stay shared.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData Copy(ItemDrop.ItemData.SharedData value)
    {
        var copy = (ItemDrop.ItemData.SharedData)MemberwiseCopy(value);
        copy.m_attack = value.m_attack == null ? null : (Attack)MemberwiseCopy(value.m_attack);
        copy.m_secondaryAttack = value.m_secondaryAttack == null ? null : (Attack)MemberwiseCopy(value.m_secondaryAttack);
        return copy;
    }
    private static object MemberwiseCopy(object value) => Memberwise.Invoke(value, null);
    /// <summary>
    /// Picks prefab roots, or children of an inactive holder, that are not creatures,
    /// destructibles, buildings or items and contain an Aoe, Projectile or SpawnAbility, including
    /// inactive children.
    /// </summary>
    internal static bool Damaging(GameObject prefab) => prefab != null && (prefab.transform.parent == null || !prefab.transform.parent.gameObject.activeSelf) && prefab.GetComponent<Character>() == null && prefab.GetComponent<Destructible>() == null && prefab.GetComponent<WearNTear>() == null && prefab.GetComponent<ItemDrop>() == null && (prefab.GetComponentInChildren<Aoe>(true) != null || prefab.GetComponentInChildren<Projectile>(true) != null || prefab.GetComponentInChildren<SpawnAbility>(true) != null);
    /// <summary>
    /// Runs after a creature receives its default items. For registered creatures, each inventory
    /// item whose drop prefab name matches an entry gets the rebalanced copy as its shared data.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems))]
    [HarmonyPostfix]
    private static void UseOwnWeapons(Humanoid __instance) { if (!weapons.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var values)) return; foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems()) if (item.m_dropPrefab != null && values.TryGetValue(item.m_dropPrefab.name, out ItemDrop.ItemData.SharedData value)) item.m_shared = value; }
    /// <summary>
    /// Per-family state. summons maps a source creature name to its uber prefab, clones maps each
    /// original to its clone and each clone to itself, and walked stops repeat scans.
    /// </summary>
    private sealed class Owner
    {
        private readonly string boss, prefix;
        private readonly Dictionary<string, GameObject> summons = new();
        private readonly Dictionary<GameObject, GameObject> clones = new();
        private readonly HashSet<GameObject> walked = new();
        internal Owner(string boss, IEnumerable<string> creatures)
        {
            this.boss = boss;
            // For the family "yagluth", projectile_meteor is cloned as
            // VE_UberYagluth_projectile_meteor.
            prefix = "VE_Uber" + char.ToUpperInvariant(boss[0]) + boss.Substring(1) + "_";
            foreach (string creature in creatures) if (UberBossAssets.Sources.TryGetValue(creature, out var source)) summons[source] = Jotunn.Managers.PrefabManager.Instance.GetPrefab(creature);
        }
        /// <summary>
        /// The order matters: known summon creatures are swapped first, non-damaging prefabs come
        /// back unchanged, cached clones are reused, and prefabs already named VE_ are scanned in
        /// place instead of cloned.
        /// </summary>
        private GameObject Own(GameObject prefab)
        {
            if (prefab != null && prefab.GetComponent<Character>() != null && summons.TryGetValue(prefab.name, out var summon)) return summon;
            if (prefab == null || !Damaging(prefab)) return prefab;
            if (clones.TryGetValue(prefab, out var clone)) return clone;
            if (prefab.name.StartsWith("VE_", StringComparison.Ordinal))
            {
                Walk(prefab);
                return prefab;
            }
            // Reuses a prefab already registered under the clone name before making a new clone.
            clone = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefix + prefab.name) ?? Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(prefix + prefab.name, prefab);
            clones[prefab] = clone;
            // Mapping the clone to itself means a reference that already points at a clone is
            // returned as is, not cloned again.
            clones[clone] = clone;
            ApplyEffectBalance(prefab.name, clone);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            // The clone is cached before it is scanned, so a reference cycle back to it returns
            // the cache instead of recursing without end.
            Walk(clone);
            return clone;
        }
        /// <summary>
        /// Sets absolute damage on specific cloned effects, keyed by family and source name. The
        /// named component is assumed to exist.
        /// </summary>
        private void ApplyEffectBalance(string source, GameObject clone)
        {
            switch (boss, source)
            {
                case ("fader", "Fader_WallOfFire_AOE"): clone.GetComponentInChildren<Aoe>(true).m_damage.m_fire = 250; break;
                case ("fader", "Fader_Fissure_AOE"): clone.GetComponentInChildren<Aoe>(true).m_damage.m_fire = 300; break;
                case ("yagluth", "projectile_meteor"): { Projectile p = clone.GetComponent<Projectile>(); p.m_damage.m_blunt = 100; p.m_damage.m_fire = 400; break; }
                case ("fader", "projectile_meteor_fader"): { Projectile p = clone.GetComponent<Projectile>(); p.m_damage.m_blunt = 200; p.m_damage.m_fire = 600; break; }
            }
        }
        /// <summary>
        /// Scans each prefab once and rewrites, in place, the references held by all its
        /// behaviours, including inactive ones.
        /// </summary>
        private void Walk(GameObject prefab)
        {
            if (!walked.Add(prefab)) return;
            foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour != null) Fields(behaviour, true);
        }
        /// <summary>
        /// Scans the runtime type's instance fields by reflection, which leaves out private fields
        /// declared on base classes. GameObject fields, arrays, lists and effect lists are
        /// rewritten, and other fields are ignored. With inPlace set, existing containers are
        /// mutated; otherwise new ones are assigned, so containers shared with the original prefab
        /// stay intact.
        /// </summary>
        internal void Fields(object target, bool inPlace = false)
        {
            if (target == null) return;
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                object value = field.GetValue(target);
                if (value is GameObject one) field.SetValue(target, Own(one));
                else if (value is GameObject[] some)
                {
                    GameObject[] owned = some.Select(Own).ToArray();
                    // Writes only when at least one entry changed.
                    if (!owned.SequenceEqual(some)) field.SetValue(target, inPlace ? Assign(some, owned) : owned);
                }
                else if (value is List<GameObject> many)
                {
                    List<GameObject> owned = many.Select(Own).ToList();
                    if (!owned.SequenceEqual(many)) { if (inPlace) { many.Clear(); many.AddRange(owned); } else field.SetValue(target, owned); }
                }
                else if (value is EffectList list && list.m_effectPrefabs != null)
                {
                    // Null effect entries stay null, because Own returns null for them.
                    GameObject[] original = list.m_effectPrefabs.Select(effect => effect?.m_prefab).ToArray();
                    GameObject[] owned = original.Select(Own).ToArray();
                    if (!owned.SequenceEqual(original))
                    {
                        EffectList.EffectData[] effects = list.m_effectPrefabs.Select((effect, index) => {
                            if (effect == null) return effect;
                            // Out of place, each entry is copied first so the original effect list
                            // keeps its prefabs.
                            var value = inPlace ? effect : (EffectList.EffectData)MemberwiseCopy(effect);
                            value.m_prefab = owned[index]; return value;
                        }).ToArray();
                        if (inPlace) list.m_effectPrefabs = effects;
                        else field.SetValue(target, new EffectList { m_effectPrefabs = effects });
                    }
                }
            }
        }
        /// <summary>
        /// Copies into the existing array so every holder of that array sees the change. Both
        /// arrays have the same length because one is projected from the other.
        /// </summary>
        private static GameObject[] Assign(GameObject[] array, GameObject[] owned) { Array.Copy(owned, array, array.Length); return array; }
    }
}

/// <summary>
/// Cheat command that aborts the local player's encounter without completion credit.
/// </summary>
internal sealed class EndEncounterCommand : ConsoleCommand
{
    public override string Name => "ve_endencounter";
    public override string Help => "Abort your encounter without completion credit and recover belongings. Use inside the room or beside its altar.";
    public override bool IsCheat => true;
    public override void Run(string[] args)
    {
        Terminal console = Console.instance;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()) { console.AddString("Enter the world and finish respawning or teleporting first."); return; }
        // Exactly one run must accept the player. With none, or with several, only a message is
        // shown and nothing ends.
        var matches = RoomRun.Loaded.Where(run => run != null && run.CanEndEncounter(player)).ToArray();
        if (matches.Length != 1) { console.AddString(matches.Length == 0 ? "No available encounter here. Stand inside your room or within 6 metres of its altar." : "Multiple encounters match. Move inside the room you want to end."); return; }
        matches[0].EndEncounter(player);
        console.AddString("Ending encounter without completion credit. Returning you and recovering belongings beside the Dungeon Master.");
    }
}

/// <summary>
/// Development cheat that clears the local player's active room.
/// </summary>
internal sealed class ClearRoomCommand : ConsoleCommand
{
    public override string Name => "ve_clearroom";
    public override string Help => "Clear the current encounter room for development: kill its spawned creatures and cancel its remaining spawns.";
    public override bool IsCheat => true;
    public override void Run(string[] args) => ClearWave();
    /// <summary>
    /// The console always passes completeRoom as false, while other callers may pass true. The only
    /// runs considered are Active ones that contain the player and list the player as a
    /// participant, and exactly one must match.
    /// </summary>
    internal static void ClearWave(bool completeRoom = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()) { Console.instance.AddString("Finish entering the room or respawning first."); return; }
        var owners = RoomRun.Loaded.Where(run => run.State == RoomState.Active && run.ContainsActiveRoom(player.transform.position) && run.IsParticipant(player.GetPlayerID())).ToArray();
        if (owners.Length != 1) { Console.instance.AddString("Stand inside the active room of your encounter."); return; }
        owners[0].ClearRoomForDevelopment(player, completeRoom);
    }
}
