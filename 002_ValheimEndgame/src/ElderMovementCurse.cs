/*
 * The Elder's curse arrives as an RPC on the target player's view, and the player's owner checks
 * it and adds the effect, which Configure fills from the boss's settings. While the effect lasts,
 * UpdateStatusEffect adds up the player's self-driven horizontal travel and publishes progress on
 * the player's object. At the threshold it stamps the root time, adds ElderRoot and ends itself.
 * ElderRoot then holds the player by zeroing speed and jump and by blocking jumps, dodges and root
 * motion. Register adds both effects to Jotunn and must run before either is cast.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

// Elder curse: walking too far while it lasts roots the player.
// Horizontal travel only (falling and being flung don't count), and only
// while the cursed player is the one choosing to move.
public sealed class ElderMovementCurse : StatusEffect
{
    /// <summary>
    /// The three object keys are read by ElderCurseVisual: the cursing boss's id, progress from 0
    /// to 1, and the root tick.
    /// </summary>
    internal const string Rpc = "VE_ElderCurse";
    internal const string BossKey = "VE_ElderCurseBoss";
    internal const string ProgressKey = "VE_ElderCurseProgress";
    internal const string RootedAtKey = "VE_ElderCurseRootedAt";
    private const string StatusName = "VE_ElderMovementCurse";
    private static bool registered;
    private static readonly int Hash = StringExtensionMethods.GetStableHashCode(StatusName);

    private ZDOID source;
    private Vector3 previous;
    private float distance;
    /// <summary>
    /// Starts at -1, so the first update always publishes: 0 - (-1) = 1, which clears the 0.04
    /// step.
    /// </summary>
    private float published = -1f;
    private float threshold;
    private float rootDuration;

    /// <summary>
    /// Guarded, so calling it again is a no-op. It throws if Jotunn refuses the effect, and
    /// registers ElderRoot as well.
    /// </summary>
    internal static void Register()
    {
        if (registered) return;
        var effect = ScriptableObject.CreateInstance<ElderMovementCurse>();
        effect.name = StatusName;
        effect.m_name = "Elder's movement curse";
        effect.m_tooltip = "Stay still. Moving too far roots you.";
        // Default length only; Configure overwrites it per cast.
        effect.m_ttl = 8f;
        if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            throw new InvalidOperationException("Could not register Elder movement curse.");
        ElderRoot.Register();
        registered = true;
    }

    public override bool CanAdd(Character character) => character is Player && !character.IsDead();

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Seeding the last position here means the first frame's movement is measured from where
        // the curse landed.
        previous = character.transform.position;
        m_icon = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Immobilized"))?.m_icon;
    }

    /// <summary>
    /// Resets progress and the root tick to 0, which ElderCurseVisual reads as a fresh curse that
    /// bursts nothing.
    /// </summary>
    private void Configure(ZDOID boss, ElderSettings settings)
    {
        source = boss;
        threshold = settings.CurseMovementThreshold;
        rootDuration = settings.ImmobilizeDuration;
        m_ttl = settings.CurseDuration;
        m_tooltip = string.Format("Moving {0:0.##} horizontal metres roots you for {1:0.##} seconds. Knockback and teleports do not count.", threshold, rootDuration);
        ZDO zdo = m_character.m_nview.GetZDO();
        zdo.Set(BossKey, source);
        zdo.Set(ProgressKey, 0f);
        zdo.Set(RootedAtKey, 0L);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Only the owning client measures movement, because other peers see interpolated
        // positions.
        if (!m_character.IsOwner()) return;
        if (m_character.IsDead() || source == ZDOID.None || !UberBossOwnedObject.Alive(source))
        {
            // Pushing elapsed time past the duration ends the effect when the boss dies, despawns
            // or the player dies.
            m_time = m_ttl + 1f;
            return;
        }
        Vector3 current = m_character.transform.position;
        Vector3 moved = current - previous;
        moved.y = 0f;
        previous = current;
        // Previous is updated before this check, so a skipped jump of more than 3 m is not counted
        // on the next frame either.
        if (m_character.IsTeleporting() || m_character.IsKnockedBack() || moved.magnitude > 3f) return;
        // Travel counts only while the player holds a move direction or dodges, so sliding and
        // being carried add nothing.
        if (m_character.GetMoveDir().sqrMagnitude > 0.01f || m_character.InDodge())
            distance += moved.magnitude;
        // For example, a threshold of 10 and 4.2 m walked gives progress 0.42.
        float progress = Mathf.Clamp01(distance / threshold);
        // Writes are limited to 0.04 steps, so with 0.40 published, 0.43 is skipped and 0.44 is
        // written. Reaching 1 is always written.
        if (progress - published >= 0.04f || (progress >= 1f && published < 1f))
        {
            published = progress;
            m_character.m_nview.GetZDO().Set(ProgressKey, progress);
        }
        if (distance < threshold) return;
        m_character.m_nview.GetZDO().Set(RootedAtKey, ZNet.instance.GetTime().Ticks);
        ((Player)m_character).m_queuedDodgeTimer = 0f;
        // Reset is set to true, so a root already running restarts with the configured length.
        if (m_character.GetSEMan().AddStatusEffect(ElderRoot.Hash, true) is ElderRoot root)
            root.m_ttl = rootDuration;
        m_time = m_ttl + 1f;
    }

    public override void Stop()
    {
        if (m_character != null && m_character.IsOwner())
        {
            // Only clear our own reading — a second curse may already be running.
            ZDO zdo = m_character.m_nview.GetZDO();
            if (zdo.GetZDOID(BossKey) == source)
            {
                zdo.Set(BossKey, ZDOID.None);
                zdo.Set(ProgressKey, 0f);
            }
        }
        base.Stop();
    }

    /// <summary>
    /// Postfix on Player.Awake. It adds the curse visual on clients with graphics and registers the
    /// curse RPC, whose arguments are the boss id, the cast sequence and the cast start tick.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    [HarmonyPostfix]
    private static void RegisterReceiver(Player __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        if (!ZNet.instance.IsDedicated()) __instance.gameObject.AddComponent<ElderCurseVisual>();
        view.Register<ZDOID, int, long>(Rpc, (sender, id, sequence, started) =>
        {
            // Owner-only: the cursed player simulates their own status effects.
            // The Elder reports; the player, who can see the Elder, decides.
            if (!view.IsOwner() || __instance.IsDead() || sequence < 1) return;
            // Age in seconds, for example 30,000,000 ticks gives 3.0 s.
            double age = (ZNet.instance.GetTime().Ticks - started) / (double)TimeSpan.TicksPerSecond;
            // Up to one second of negative age is accepted.
            if (age < -1d || age > 10d) return;      // expired before it arrived
            var instance = ZNetScene.instance.FindInstance(id);
            var elder = instance == null ? null : instance.GetComponent<UberElder>();
            var boss = instance == null ? null : instance.GetComponent<ZNetView>();
            // The sender must own the Elder's object, so only the peer running that boss can
            // curse.
            if (elder == null || boss == null || !boss.IsValid() || boss.GetZDO().GetOwner() != sender
                || !elder.Eligible(__instance) || !UberBossOwnedObject.Alive(id)) return;
            ZDO zdo = view.GetZDO();
            // Repeated requests from the same cast apply one curse.
            if (zdo.GetZDOID("VE_ElderLastCurseBoss") == id
                && zdo.GetInt("VE_ElderLastCurseSequence", 0) >= sequence) return;
            // The cast is recorded before the already-cursed check, so a repeat of the same cast
            // stays ignored even after this curse ends.
            zdo.Set("VE_ElderLastCurseBoss", id);
            zdo.Set("VE_ElderLastCurseSequence", sequence);
            if (__instance.GetSEMan().HaveStatusEffect(Hash)) return;
            if (__instance.GetSEMan().AddStatusEffect(Hash, false) is ElderMovementCurse curse)
                curse.Configure(id, elder.Settings);
        });
    }
}

/// <summary>
/// Root applied when the curse's threshold is reached. Its length is set by the curse after it is
/// added.
/// </summary>
public sealed class ElderRoot : StatusEffect
{
    private const string StatusName = "VE_ElderRoot";
    private const string RootPrefab = "fx_Immobilize";
    private static bool registered;

    internal static void Register()
    {
        if (registered) return;
        var effect = ScriptableObject.CreateInstance<ElderRoot>();
        effect.name = StatusName;
        effect.m_name = "Rooted";
        effect.m_tooltip = "The Elder's curse holds you in place. You can still attack and block.";
        effect.m_ttl = 3f;
        effect.m_icon = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Immobilized"))?.m_icon;
        effect.m_startEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = PrefabManager.Instance.GetPrefab(RootPrefab), m_attach = true } } };
        if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            throw new InvalidOperationException("Could not register the Elder root.");
        registered = true;
    }

    public override bool CanAdd(Character character) => character is Player && !character.IsDead();

    /// <summary>
    /// Horizontal velocity is zeroed but vertical velocity is kept, so a rooted player still falls.
    /// </summary>
    public override void Setup(Character character)
    {
        base.Setup(character);
        character.m_currentVel = Vector3.zero;
        Vector3 velocity = character.m_body.linearVelocity;
        character.m_body.linearVelocity = new Vector3(0f, velocity.y, 0f);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed = 0f;

    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) => jump = Vector3.zero;

    internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(StatusName);

    /// <summary>
    /// Only players are ever rooted by these patches.
    /// </summary>
    private static bool Rooted(Character character) => character is Player && character.GetSEMan().HaveStatusEffect(Hash);

    /// <summary>
    /// Returning false from these prefixes skips the original jump, dodge or root-motion call while
    /// the player is rooted.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    [HarmonyPrefix]
    private static bool AllowJump(Character __instance) => !Rooted(__instance);

    [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
    [HarmonyPrefix]
    private static bool AllowDodge(Player __instance) => !Rooted(__instance);

    [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
    [HarmonyPrefix]
    private static bool AllowRootMotion(Character __instance) => !Rooted(__instance);

    /// <summary>
    /// Runs after all other speed modifiers, so a later modifier cannot bring speed back above
    /// zero.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    [HarmonyPostfix]
    private static void EnforceRoot(SEMan __instance, ref float speed) { if (Rooted(__instance.m_character)) speed = 0f; }
}
