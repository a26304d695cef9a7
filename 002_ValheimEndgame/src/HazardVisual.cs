/*
 * Runs the hazards and totems of an encounter room. Each frame a RoomHazard finds its owning
 * RoomRun and decides whether it is live, then switches its Aoe areas, particles, fire sounds,
 * turret, AI and the TotemArea on the same object to match. A live TotemArea lets the game's
 * EffectArea put a TotemStatus on players inside its sphere. That status reads its strength back
 * from the loaded TotemAreas and slows movement, drains eitr or deals damage, while TotemEffects
 * feeds the attack slow into an animation-speed handler found by reflection. TotemVisuals builds a
 * totem's look from a trophy prefab, and EncounterMap makes players inside encounter rooms show on
 * maps at the run's saved exterior position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class RoomHazard : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Holds only enabled hazards: OnEnable adds and OnDisable removes, so disabled objects drop
    /// out.
    /// </summary>
    internal static readonly HashSet<RoomHazard> Loaded = new();
    public string Kind = "";
    public bool IsTotem;
    public bool HazardActive { get; private set; }
    /// <summary>
    /// -1 means the hazard is always on while the room is live; 0 to 3 selects one 12-second window
    /// of a rotating 48-second cycle (see Update).
    /// </summary>
    public int Quadrant => Record?.GetInt("VE_HazardQuadrant", -1) ?? -1;
    public string EncounterId => Record?.GetString("VE_Encounter", "") ?? "";
    /// <summary>
    /// With no health stored this reports 900 for a totem and 500 otherwise; with no ZDO at all it
    /// reports 0.
    /// </summary>
    public float Health => Record?.GetFloat(ZDOVars.s_health, IsTotem ? 900f : 500f) ?? 0f;
    public string Slot => Record?.GetString("VE_HazardSlot", "") ?? "";
    /// <summary>
    /// Uses the view cached in Awake, falling back to a component lookup if Awake has not run yet.
    /// </summary>
    internal ZDO Record => view ? view.GetZDO() : GetComponent<ZNetView>()?.GetZDO();
    /// <summary>
    /// Null when there is no ZDO or no loaded run claims it; Update treats that as switched off.
    /// </summary>
    internal RoomRun Owner => Record is { } record ? EncounterIdentity.LoadedOwner(record) : null;
    private Aoe[] areas = Array.Empty<Aoe>();
    private ParticleSystem[] particles = Array.Empty<ParticleSystem>();
    private ZSFX[] fireSounds = Array.Empty<ZSFX>();
    private ZNetView view;
    private Turret turret;
    private BaseAI ai;
    private TotemArea totemArea;
    private float nextTick;

    private void OnEnable() => Loaded.Add(this);
    private void OnDisable() => Loaded.Remove(this);

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        areas = GetComponentsInChildren<Aoe>(true);
        particles = GetComponentsInChildren<ParticleSystem>(true);
        // Kind is read here, so it must already be "fire" when Awake runs, otherwise fireSounds
        // stays empty and no sound is ever played.
        if (Kind == "fire") fireSounds = GetComponentsInChildren<ZSFX>(true);
        turret = GetComponent<Turret>();
        ai = GetComponent<BaseAI>();
        totemArea = GetComponent<TotemArea>();
    }

    public string GetHoverName() => IsTotem ? $"{Kind} totem" : $"Encounter {Kind}";
    public string GetHoverText() => IsTotem ? $"{GetHoverName()}\nUse chop or pickaxe damage to destroy it and remove its effect" : GetHoverName();
    public float GetHoverOffset() => 0f;

    /// <summary>
    /// Harmony prefix on Destructible.RPC_Damage: for totems the incoming hit is rebuilt with only
    /// its chop and pickaxe parts, so every other damage type becomes zero; other destructibles are
    /// untouched.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    [HarmonyPrefix]
    private static void RestrictTotemDamage(Destructible __instance, HitData hit)
    {
        RoomHazard totem = __instance.GetComponent<RoomHazard>();
        if (totem == null || !totem.IsTotem) return;
        hit.m_damage = new HitData.DamageTypes { m_chop = hit.m_damage.m_chop, m_pickaxe = hit.m_damage.m_pickaxe };
    }

    private void Update()
    {
        RoomRun run = Owner;
        // No owning run: everything is switched off. Sounds are stopped only if the hazard was
        // active, since they were started only on that transition.
        if (!run)
        {
            if (HazardActive) foreach (ZSFX sound in fireSounds) sound.Stop();
            HazardActive = false; totemArea?.Configure(null, false);
            foreach (Aoe area in areas) area.enabled = false;
            if (turret) turret.enabled = false;
            if (ai) ai.enabled = false;
            return;
        }
        // The pattern binds first: the state must be Active or Looting, and then the current room
        // must be uncleared and must contain this hazard's position.
        bool active = run.State is RoomState.Active or RoomState.Looting &&
                      !run.CurrentRoomCleared && run.ContainsActiveRoom(transform.position);
        int quadrant = Record.GetInt("VE_HazardQuadrant", -1);
        // Quadrant hazards are live only in their window: server time 30 s gives 30 / 12 = 2.5,
        // truncated to 2, and 2 % 4 = 2, so quadrant 2 is on from 24 to 36 s in each 48 s cycle.
        if (quadrant >= 0) active &= (int)(ZNet.instance.GetTimeSeconds() / 12.0) % 4 == quadrant;
        // Sounds change only when the active state flips, so they are not restarted every frame.
        if (active != HazardActive) foreach (ZSFX sound in fireSounds) { if (active) sound.Play(); else sound.Stop(); }
        HazardActive = active;
        // A totem's area stays off once its health reaches 0, even while the hazard is active.
        totemArea?.Configure(run.Effects, active && Health > 0f);
        foreach (Aoe area in areas) area.enabled = active;
        // Particles are driven only for quadrant hazards; those of other hazards are left to run
        // as they were set up.
        if (quadrant >= 0) foreach (ParticleSystem particle in particles)
        {
            if (active && !particle.isPlaying) particle.Play();
            else if (!active && particle.isPlaying) particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (turret) turret.enabled = active;
        if (ai) ai.enabled = active;
        // The rest runs at most once per second of local time, and only while active.
        if (!active || Time.time < nextTick) return;
        nextTick = Time.time + 1f;
        Character character = GetComponent<Character>();
        if (character) character.m_faction = Character.Faction.Boss;
        // Only the ZDO owner hatches broods or spawns pulses, so each spawn happens on one
        // machine.
        if (!view.IsValid() || !view.IsOwner()) return;
        if (Kind == "brood")
        {
            // A brood already marked hatched is removed on the next tick.
            if (Record.GetBool("VE_Hatched")) { ZNetScene.instance.Destroy(gameObject); return; }
            // Hatching needs a live run participant within 5 m.
            Player nearby = Player.GetAllPlayers().FirstOrDefault(p =>
                run.IsParticipant(p.GetPlayerID()) && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < 5f);
            if (!nearby) return;
            // The flag is stored before spawning so that a later tick takes the destroy branch
            // instead of hatching again.
            Record.Set("VE_Hatched", true);
            GameObject hatchling = UnityEngine.Object.Instantiate(
                PrefabManager.Instance.GetPrefab(HazardAssets.Name("brood_creature")),
                transform.position + Vector3.up * 0.5f, transform.rotation);
            // The hatchling's slot is this pod's slot with "/hatched" appended, e.g. "a3" becomes
            // "a3/hatched".
            RoomHazards.Tag(hatchling.GetComponent<ZNetView>().GetZDO(), run,
                Record.GetString("VE_HazardSlot", "") + "/hatched");
            RoomHazards.ConfigureCreature(hatchling, run);
            ZNetScene.instance.Destroy(gameObject);
        }
        else if (Kind == "frost" && ZNet.instance.GetTime().Ticks >= Record.GetLong("VE_NextPulse"))
        {
            // The next pulse is stored as network-time ticks 8 s ahead. The default of 0 makes the
            // first tick after activation pulse at once.
            Record.Set("VE_NextPulse", ZNet.instance.GetTime().AddSeconds(8).Ticks);
            GameObject pulse = UnityEngine.Object.Instantiate(
                PrefabManager.Instance.GetPrefab(HazardAssets.Name("frost_pulse")), transform.position,
                Quaternion.identity);
            RoomHazards.Tag(pulse.GetComponent<ZNetView>().GetZDO(), run, "pulse");
        }
    }
}

/// <summary>
/// Registers the totem status effects and links the attack slow into an external animation-speed
/// manager.
/// </summary>
internal static class TotemEffects
{
    private static bool registered;
    private static bool animationRegistered;

    internal static string StatusName(string kind) => $"VE_Totem_{kind}";

    internal static void Register()
    {
        // Guarded so a second call does not add the four statuses again.
        if (registered) return;
        foreach (string kind in new[] { "movement", "attack", "eitr", "health" })
        {
            TotemStatus status = ScriptableObject.CreateInstance<TotemStatus>();
            status.name = StatusName(kind);
            status.Kind = kind;
            status.m_name = kind == "movement" ? "Slowing totem" : kind == "attack" ? "Attack-slowing totem" : kind == "eitr" ? "Eitr-draining totem" : "Health-draining totem";
            status.m_tooltip = "Destroy the totem or leave its area to remove this effect.";
            // The one-second lifetime lets the effect lapse soon after the player stops being
            // re-added by the area.
            status.m_ttl = 1f;
            // A rejected registration stops setup with an exception rather than leaving a totem
            // with no matching status.
            if (!ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(status, false)))
                throw new InvalidOperationException("Could not register totem status " + kind);
        }
        registered = true;
    }

    /// <summary>
    /// Harmony postfix on Game.Awake that runs once. Type.GetType is called with throwOnError true,
    /// so a missing manager assembly throws here.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
    [HarmonyPostfix]
    private static void RegisterAttackSpeed()
    {
        if (animationRegistered) return;
        var manager = Type.GetType("EpicLoot.AnimationSpeedManager, EpicLoot", true);
        var delegateType = manager.GetNestedType("Handler", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var method = typeof(TotemEffects).GetMethod(nameof(AttackSpeed), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        var add = manager.GetMethod("Add", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        // Adds a delegate of the manager's nested Handler type bound to AttackSpeed, passing 0 as
        // the second argument.
        add.Invoke(null, new object[] { Delegate.CreateDelegate(delegateType, method), 0 });
        animationRegistered = true;
    }

    /// <summary>
    /// Status lookup hash computed once from the attack status name.
    /// </summary>
    private static readonly int AttackStatus = StatusName("attack").GetStableHashCode();

    /// <summary>
    /// Leaves the speed unchanged unless a player is mid-attack and carries the attack TotemStatus.
    /// With Strength 20, a speed of 1.0 becomes 0.8.
    /// </summary>
    private static double AttackSpeed(Character character, double speed)
    {
        if (!(character is Player player) || !player.InAttack() || player.m_currentAttack == null) return speed;
        StatusEffect status = player.GetSEMan().GetStatusEffect(AttackStatus);
        return !(status is TotemStatus slow) ? speed : speed * (1f - slow.Strength / 100f);
    }
}

/// <summary>
/// Status effect given by a TotemArea. Its Kind chooses the movement slow, the eitr drain or the
/// health drain, and attack slowing is handled in TotemEffects.
/// </summary>
public sealed class TotemStatus : StatusEffect
{
    public string Kind = "";
    public float Strength { get; private set; }
    private float drainTimer;
    /// <summary>
    /// Only living players can receive it.
    /// </summary>
    public override bool CanAdd(Character character) => character is Player && !character.IsDead();

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Strength is read once when the status is set up. It is the strongest matching area the
        // character stands in, or 0 if none.
        Strength = TotemArea.StrengthFor(Kind, character);
        // Borrows the icon of the game's Cold status; it stays null if that status is not found.
        m_icon = ObjectDB.instance.GetStatusEffect("Cold".GetStableHashCode())?.m_icon;
        drainTimer = 0f;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (Kind == "movement")
            speed = Mathf.Max(0f, speed - baseSpeed * Strength / 100f * (character.IsSwimming() ? .5f : 1f));
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Drains are applied only on the client that owns the player.
        if (!(m_character is Player player) || player.IsDead() || !player.IsOwner()) return;
        drainTimer += dt;
        if (drainTimer < 1f) return;
        // The timer resets to 0 instead of subtracting 1 s, so any time over the second is
        // dropped: one drain of Strength per tick.
        drainTimer = 0f;
        if (Kind == "eitr") player.UseEitr(Strength);
        else if (Kind == "health") player.Damage(new HitData
        {
            m_damage = { m_damage = Strength },
            m_point = player.GetCenterPoint(),
            m_hitType = HitData.HitType.EnemyHit
        });
    }
}

/// <summary>
/// Sits on a totem's root and switches its child "TotemArea" volume, holding the radius and
/// strength that TotemStatus reads.
/// </summary>
internal sealed class TotemArea : MonoBehaviour
{
    public string Kind = "";
    private float strength;
    private GameObject volume;
    private SphereCollider trigger;
    private EffectArea area;
    private Mister mist;
    private static readonly HashSet<TotemArea> loaded = new();

    /// <summary>
    /// Adds nothing for kinds other than the four status kinds and "mist". The child starts
    /// inactive, so the effect is off until Configure turns it on.
    /// </summary>
    internal static void AddToPrefab(GameObject root, string kind)
    {
        if (kind is not ("movement" or "attack" or "eitr" or "health" or "mist")) return;
        var area = new GameObject("TotemArea"); area.SetActive(false);
        area.transform.SetParent(root.transform, false);
        if (kind == "mist")
        {
            area.AddComponent<Mister>();
        }
        else
        {
            // Status kinds get a trigger sphere on the character_trigger layer and a player-only
            // EffectArea naming the matching TotemStatus; mist gets only a Mister.
            area.layer = LayerMask.NameToLayer("character_trigger");
            area.AddComponent<SphereCollider>().isTrigger = true;
            var effect = area.AddComponent<EffectArea>(); effect.m_playerOnly = true;
            effect.m_statusEffect = TotemEffects.StatusName(kind);
        }
        // The child is created before this component, so its Awake can find "TotemArea".
        var component = root.AddComponent<TotemArea>(); component.Kind = kind;
    }

    private void OnEnable() => loaded.Add(this);
    private void OnDisable() => loaded.Remove(this);

    /// <summary>
    /// Overlapping totems of one kind do not stack; the strongest active area that lists the
    /// character wins, and none gives 0.
    /// </summary>
    internal static float StrengthFor(string kind, Character character)
    {
        float result = 0f;
        foreach (TotemArea totem in loaded)
            if (totem.Kind == kind && totem.area && totem.area.isActiveAndEnabled && totem.area.m_collidedWithCharacter.Contains(character))
                result = Mathf.Max(result, totem.strength);
        return result;
    }

    private void Awake()
    {
        // A mist volume has no collider or EffectArea, so trigger and area are null for it, and
        // mist is null for the other kinds.
        volume = transform.Find("TotemArea").gameObject;
        trigger = volume.GetComponent<SphereCollider>();
        area = volume.GetComponent<EffectArea>();
        mist = volume.GetComponent<Mister>();
    }

    /// <summary>
    /// Null settings, sent by RoomHazard when it has no owner, keep the last strength and radius
    /// and only switch the volume.
    /// </summary>
    internal void Configure(TabletEffects settings, bool active)
    {
        if (!volume) return;
        if (settings != null)
        {
            // The two slows are clamped to 0 to 90 percent; the drains are used exactly as
            // configured.
            strength = Kind switch
            {
                "movement" => Mathf.Clamp(settings.MovementSlowPercent, 0f, 90f),
                "attack" => Mathf.Clamp(settings.AttackSlowPercent, 0f, 90f),
                "eitr" => settings.EitrDrainPerSecond,
                "health" => settings.HealthDrainPerSecond,
                _ => 0f
            };
            if (trigger) trigger.radius = settings.TotemRadius;
            if (mist) { mist.m_radius = settings.TotemRadius; mist.m_height = settings.TotemRadius; }
        }
        // Nothing more happens unless the state changes. On a change, the EffectArea's list of
        // collided characters and its count are cleared first, so entries from before the switch
        // are not counted by StrengthFor.
        if (volume.activeSelf == active) return;
        if (area) { area.m_collidedWithCharacter.Clear(); area.m_collisions = 0; }
        volume.SetActive(active);
    }
}

internal static class TotemVisuals
{
    /// <summary>
    /// Dresses a totem prefab: black marble stone, a trophy for its kind scaled into the mount, and
    /// particle effects on the head.
    /// </summary>
    internal static void Configure(GameObject root, string kind)
    {
        // An unknown kind throws rather than producing a totem with no trophy.
        string trophy = kind switch
        {
            "movement" => "TrophyHare",
            "attack" => "TrophyGoblinBrute",
            "eitr" => "TrophyDvergr",
            "health" => "TrophyTick",
            "protection" => "TrophySGolem",
            "frost" => "TrophyHatchling",
            "mist" => "TrophySeeker",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown totem type")
        };
        Material stone = (PrefabManager.Instance.GetPrefab("blackmarble_1x1")
            ?? throw new InvalidOperationException("Black marble material source missing."))
            .GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials)
            .First(m => m.name == "blackmarble");
        root.GetComponent<MeshRenderer>().sharedMaterial = stone;
        root.layer = LayerMask.NameToLayer("piece");
        Transform mount = root.transform.Find("TrophyBob/TrophyRotor")
            ?? throw new InvalidOperationException("Totem trophy mount missing.");
        GameObject prefab = PrefabManager.Instance.GetPrefab(trophy);
        Transform attachment = prefab ? prefab.transform.Find("attach") : null;
        if (attachment == null) throw new InvalidOperationException("Totem trophy visual missing: " + trophy);
        GameObject visual = UnityEngine.Object.Instantiate(attachment.gameObject, mount, false);
        visual.name = trophy;
        visual.SetActive(true);
        visual.transform.localPosition = Vector3.zero;
        // The eitr trophy is tipped 90° about X and the attack trophy turned 180° about Y; others
        // keep their rotation.
        visual.transform.localRotation = Quaternion.Euler(kind == "eitr" ? 90 : 0, kind == "attack" ? 180 : 0, 0);
        visual.transform.localScale = Vector3.one;
        // Scripts, colliders and rigidbodies are stripped so the copied trophy is only a visual.
        foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(collider);
        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(body);
        // Bounds are measured in mount space while the visual has unit scale and zero offset.
        Bounds bounds = DisplayBounds(mount);
        float size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (size < 0.001f) throw new InvalidOperationException("Totem trophy has no visible size: " + trophy);
        // The largest side is scaled to 0.95: a 1.9 m trophy gets scale 0.5.
        float scale = 0.95f / size;
        visual.transform.localScale = Vector3.one * scale;
        // Moves the scaled bounds' center onto the mount origin.
        visual.transform.localPosition = -bounds.center * scale;
        ConfigureHeadEffects(root);
    }

    private static void ConfigureHeadEffects(GameObject root)
    {
        // Copies two particle children from the demister prefab under "HeadEffects", at 0.3 scale
        // and set to play on awake; any missing piece throws.
        Transform mount = root.transform.Find("HeadEffects")
            ?? throw new InvalidOperationException("Totem head effect mount missing.");
        GameObject prefab = PrefabManager.Instance.GetPrefab("dverger_demister_large")
            ?? throw new InvalidOperationException("Totem particle source missing: dverger_demister_large");
        foreach (string name in new[] { "energy", "sparcs_front" })
        {
            Transform source = prefab.transform.Find("_enabled/" + name)
                ?? throw new InvalidOperationException("Totem particle source child missing: " + name);
            GameObject effect = UnityEngine.Object.Instantiate(source.gameObject, mount, false);
            effect.name = name; effect.transform.localPosition = Vector3.zero; effect.transform.localRotation = Quaternion.identity;
            effect.transform.localScale = Vector3.one * .3f;
            effect.SetActive(true);
            ParticleSystem system = effect.GetComponent<ParticleSystem>();
            if (!system) throw new InvalidOperationException("Totem particle system missing: " + name);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = true;
        }
    }

    /// <summary>
    /// Takes the 8 corners of each mesh or skinned mesh renderer's local bounds into the root's
    /// local space and grows one box around them. The first point seeds a zero-size box. With no
    /// renderers it returns the default box, which the size check rejects.
    /// </summary>
    private static Bounds DisplayBounds(Transform root)
    {
        Bounds result = new(); bool any = false;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            Bounds box = renderer.localBounds;
            Matrix4x4 transform = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign per axis: i = 5 (binary 101) gives (+x, -y,
                // +z).
                Vector3 corner = box.center + Vector3.Scale(box.extents,
                    new(((i & 1) == 0) ? -1 : 1, ((i & 2) == 0) ? -1 : 1, ((i & 4) == 0) ? -1 : 1));
                Vector3 point = transform.MultiplyPoint3x4(corner);
                if (!any) { result = new(point, Vector3.zero); any = true; }
                else result.Encapsulate(point);
            }
        }
        return result;
    }
}

/// <summary>
/// Makes players inside encounter rooms appear on the minimap, in public positions and on death
/// pins at the run's saved exterior position, and stops map exploration there.
/// </summary>
internal static class EncounterMap
{
    internal const string PlayerKey = "VE_MapEncounter";

    /// <summary>
    /// Only the local player's transform gets a substituted position; all others keep their real
    /// one.
    /// </summary>
    private static Vector3 DisplayPosition(Transform transform)
    {
        Vector3 target = transform.position;
        if (Player.m_localPlayer && transform == Player.m_localPlayer.transform) LocalPosition(ref target);
        return target;
    }

    /// <summary>
    /// Swaps each Transform.position getter call for a call to DisplayPosition. The Transform
    /// already on the stack becomes its argument, and a Vector3 is still returned.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> ReplacePlayerPosition(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        foreach (HarmonyLib.CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position))))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(EncounterMap), nameof(DisplayPosition));
            }
            yield return instruction;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
    [HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> CenterOnEntrance(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) =>
        ReplacePlayerPosition(instructions);

    [HarmonyPatch(typeof(Minimap), "UpdatePlayerMarker")]
    [HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> MarkerAtEntrance(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) =>
        ReplacePlayerPosition(instructions);

    private static bool Inside(ZDO controller, Vector3 position)
    {
        // Rooms 0 to RoomIndex are checked, with the count clamped to 0 to 15: an index of 2
        // checks rooms 0, 1 and 2.
        int rooms = Mathf.Clamp(controller.GetInt("VE_Room_RoomIndex", 0) + 1, 0, 15);
        for (int room = 0; room < rooms; room++)
            if (RoomLayout.Bounds(controller, room).Contains(position)) return true;
        return false;
    }

    /// <summary>
    /// Harmony prefix that works on a copy of the list and hands the copy back through the ref
    /// parameter.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.WritePlayerInfo))]
    [HarmonyPrefix]
    private static void PublicPositions(ref System.Collections.Generic.List<ZNet.PlayerInfo> playerInfoList)
    {
        var result = new System.Collections.Generic.List<ZNet.PlayerInfo>(playerInfoList);
        for (int i = 0; i < result.Count; i++)
        {
            ZNet.PlayerInfo info = result[i];
            if (!info.m_publicPosition) continue;
            ZDO player = ZDOMan.instance.GetZDO(info.m_characterID);
            ZDO controller = player == null ? null : ZDOMan.instance.GetZDO(player.GetZDOID(PlayerKey));
            // Only players who share their position, are linked through PlayerKey to a controller
            // ZDO and stand inside one of its rooms are moved, and each changed entry is written
            // back into the list.
            if (controller != null && EncounterController.IsController(controller) && Inside(controller, info.m_position))
            {
                info.m_position = controller.GetVec3("VE_ExteriorPosition", info.m_position);
                result[i] = info;
            }
        }
        playerInfoList = result;
    }

    /// <summary>
    /// Any map point inside a loaded controlling run becomes that run's exterior position; the
    /// first match wins.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.WorldToMapPoint))]
    [HarmonyPrefix]
    private static void LocalPosition(ref Vector3 p)
    {
        foreach (RoomRun run in RoomRun.Loaded)
            if (run.IsController && run.Contains(p)) { p = run.SavedData.GetVec3("VE_ExteriorPosition", p); return; }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
    [HarmonyPrefix]
    private static void DeathPin(ref Vector3 pos, Minimap.PinType type)
    {
        // Only death pins are moved; other pin types keep their position.
        if (type == Minimap.PinType.Death) LocalPosition(ref pos);
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    [HarmonyPrefix]
    private static bool Explore(Player player)
    {
        // Returning false skips the game's exploration update while the player is inside a
        // controlling run.
        foreach (RoomRun run in RoomRun.Loaded)
            if (run.IsController && run.Contains(player.transform.position)) return false;
        return true;
    }
}
