/*
 * Runs a timed horde encounter whose state lives on networked ZDOs. An anchor record (the
 * monolith) holds the horde key, end time, duration, member count and a bitmask of released
 * indices, and each member and shell record carries the same key plus its own index. A participant
 * starts the timer at the monolith, then breaks shells, which sets index bits through RPCs that
 * the anchor's owner checks. Members stay frozen until expiry; then released members wake and
 * hunt, and their owners remove unreleased members and shells. The client weather is forced to a
 * freezing environment for as long as Report keeps being called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame;

internal static class FrozenHorde
{
    internal const string MonolithPrefab = "ve_event_horde_monolith", ShellPrefab = "ve_event_horde_ice";
    /// <summary>
    /// Maps a horde key to its anchor's ZDO id. Each entry is checked when used and dropped if the
    /// ZDO is gone or no longer has that key.
    /// </summary>
    private static readonly Dictionary<string, ZDOID> anchors = new();
    /// <summary>
    /// The ZDOMan the cache belongs to. When ZDOMan.instance changes, ids cached for the previous
    /// one are discarded.
    /// </summary>
    private static ZDOMan manager;

    /// <summary>
    /// Looks up the cached id first, then scans the owning run's active room records for one
    /// flagged VE_HordeAnchor with the same key. Returns null if there is no ZDOMan, no key, no run
    /// or no match. Only a found anchor is cached.
    /// </summary>
    internal static ZDO Anchor(ZDO member)
    {
        if (ZDOMan.instance == null) return null;
        if (manager != ZDOMan.instance) { manager = ZDOMan.instance; anchors.Clear(); }
        string key = member.GetString("VE_HordeKey", "");
        if (key.Length == 0) return null;
        if (anchors.TryGetValue(key, out var id))
        {
            var anchor = manager.GetZDO(id);
            // A cached id is used only while its ZDO exists and still carries this key. Otherwise
            // the id is removed and the scan below runs.
            if (anchor != null && anchor.GetString("VE_HordeKey", "") == key) return anchor;
            anchors.Remove(key);
        }
        var run = EncounterIdentity.LoadedOwner(member);
        var result = run?.ActiveRoomRecords().FirstOrDefault(candidate =>
            candidate.GetBool("VE_HordeAnchor", false) && candidate.GetString("VE_HordeKey", "") == key);
        if (result != null) anchors[key] = result.m_uid;
        return result;
    }

    /// <summary>
    /// VE_HordeReleased is a bitmask where index i is chosen when bit 1 &lt;&lt; i is set. For
    /// example, a mask of 9 means indices 0 and 3.
    /// </summary>
    internal static bool Chosen(ZDO anchor, int index) => (anchor.GetInt("VE_HordeReleased", 0) & 1 << index) != 0;
    /// <summary>
    /// VE_HordeEnd is in milliseconds and reads 0 until the monolith starts the horde, so an end of
    /// 0 means not started.
    /// </summary>
    internal static double EndSeconds(ZDO anchor) => anchor.GetLong("VE_HordeEnd") / 1000.0;
    /// <summary>
    /// Derived as end minus duration. For example, an end of 1000 s with a duration of 90 gives a
    /// start of 910 s. Before the start this is minus the duration.
    /// </summary>
    internal static double StartSeconds(ZDO anchor) => EndSeconds(anchor) - anchor.GetInt("VE_HordeDuration");
    /// <summary>
    /// A horde that has not started never counts as expired, because an end of 0 is excluded.
    /// </summary>
    internal static bool Expired(ZDO anchor)
    {
        double end = EndSeconds(anchor);
        return end > 0 && ZNet.instance.GetTimeSeconds() >= end;
    }
    /// <summary>
    /// A record without a horde key is never frozen. A member stays frozen if its anchor can't be
    /// found, if its index is unchosen, or while the timer runs, so only a chosen member after
    /// expiry thaws.
    /// </summary>
    internal static bool Frozen(ZDO record)
    {
        if (record.GetString("VE_HordeKey", "").Length == 0) return false;
        var anchor = Anchor(record);
        return anchor == null || !Chosen(anchor, record.GetInt("VE_HordeIndex")) || !Expired(anchor);
    }
    /// <summary>
    /// Not started gives false. Otherwise the horde is active while the timer runs, or after expiry
    /// while some chosen index still lacks a VE_EventDone flag for its progress token in the run's
    /// saved data.
    /// </summary>
    internal static bool Active(ZDO anchor, RoomRun run)
    {
        if (EndSeconds(anchor) <= 0) return false;
        if (!Expired(anchor)) return true;
        for (int i = 0; i < anchor.GetInt("VE_HordeCount"); i++)
            if (Chosen(anchor, i) && !run.SavedData.GetBool(string.Format("VE_EventDone_{0}", ProgressToken(anchor, i))))
                return true;
        return false;
    }
    /// <summary>
    /// For example, event "x", slot 2, room 1 and index 4 give "x:2:1:horde4".
    /// </summary>
    internal static string ProgressToken(ZDO anchor, int index) => string.Format("{0}:{1}:{2}:horde{3}",
        anchor.GetString("VE_HordeEvent"), anchor.GetInt("VE_HordeSlot"), anchor.GetInt("VE_HordeRoom"), index);
    /// <summary>
    /// Only anchors whose VE_Encounter equals this run's id count, so a horde belonging to another
    /// run does not block this one.
    /// </summary>
    internal static bool BlocksCompletion(RoomRun run) => run.ActiveRoomRecords().Any(record =>
        record.GetBool("VE_HordeAnchor", false) && record.GetString("VE_Encounter", "") == run.RunId && Active(record, run));

    /// <summary>
    /// Both Start methods are patched so that any creature whose ZDO carries a horde key gets a
    /// member component. Attach skips creatures that already have one.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Start)), HarmonyPostfix]
    private static void RestoreCharacter(Character __instance) => Attach(__instance);
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Start)), HarmonyPostfix]
    private static void RestoreHumanoid(Humanoid __instance) => Attach(__instance);
    private static void Attach(Character character)
    {
        var net = character.GetComponent<ZNetView>();
        if (net != null && net.IsValid() && net.GetZDO().GetString("VE_HordeKey", "").Length > 0 &&
            character.GetComponent<FrozenHordeMember>() == null)
            character.gameObject.AddComponent<FrozenHordeMember>();
    }

    /// <summary>
    /// Returning false skips the damage RPC. This happens while a pause holds the character or
    /// while its ZDO counts as a frozen member. A missing or invalid view only bypasses the second
    /// check.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPrefix]
    private static bool Damage(Character __instance) =>
        __instance.GetComponent<FrozenHordePause>()?.IsFrozen != true &&
        (__instance.m_nview == null || !__instance.m_nview.IsValid() || !Frozen(__instance.m_nview.GetZDO()));
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate"), HarmonyPrefix]
    private static bool CharacterUpdate(Character __instance) => __instance.GetComponent<FrozenHordePause>()?.IsFrozen != true;
    [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate"), HarmonyPrefix]
    private static bool HumanoidUpdate(Humanoid __instance) => CharacterUpdate(__instance);
    /// <summary>
    /// Only objects with a shell component filter hits; other destructibles take damage as usual.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage)), HarmonyPrefix]
    private static bool ShellDamage(Destructible __instance, HitData hit)
    {
        var shell = __instance.GetComponent<FrozenHordeShell>();
        return shell == null || shell.CanBreakFrom(hit);
    }
    /// <summary>
    /// A shell's Destroy never runs. Breaking it sends a release request instead, and the shell
    /// remains until its owner removes it or its colliders are switched off.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), "Destroy"), HarmonyPrefix]
    private static bool BreakShell(Destructible __instance)
    {
        var shell = __instance.GetComponent<FrozenHordeShell>();
        if (shell == null) return true;
        shell.RequestRelease();
        return false;
    }
}

/// <summary>
/// Interactable monolith on the anchor object. Its owner handles the start and release RPCs, and
/// each client where it is loaded pauses bystanders and refreshes the status display.
/// </summary>
internal sealed class FrozenHordeMonolith : MonoBehaviour, Interactable, Hoverable
{
    private ZNetView net; private float nextUpdate;
    private void Awake()
    {
        net = GetComponent<ZNetView>(); if (!net.IsValid()) return;
        // Each handler returns early unless this peer owns the anchor, so only the owner writes
        // the anchor's fields.
        net.Register<long>("VE_HordeStart", StartHorde); net.Register<int>("VE_HordeRelease", Release);
    }
    public string GetHoverName() => "Frozen Horde Monolith";
    public float GetHoverOffset() => 0;
    public string GetHoverText() => GetHoverName() + "\n[Use] Raise the horde. Break the ice off the enemies you want to fight; they wake when time runs out";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a non-hold press by the local player sends the request, carrying that player's id
        // for the owner to check.
        if (hold || user != Player.m_localPlayer || !net.IsValid()) return false;
        net.InvokeRPC("VE_HordeStart", ((Player)user).GetPlayerID()); return true;
    }
    private void StartHorde(long sender, long playerId)
    {
        if (!net.IsOwner()) return;
        var anchor = net.GetZDO(); var run = EncounterIdentity.LoadedOwner(anchor);
        var player = Player.GetPlayer(playerId);
        // The owner starts the horde only for a living participant whose player ZDO is owned by
        // the sending peer, who stands in the active room within 5 m of the monolith, and only
        // once, because a nonzero end means it has already started.
        if (run == null || run.State != RoomState.Active || player == null || player.IsDead() ||
            player.GetComponent<ZNetView>().GetZDO().GetOwner() != sender || !run.IsParticipant(playerId) ||
            !run.ContainsActiveRoom(player.transform.position) ||
            Vector3.Distance(player.transform.position, transform.position) > 5f || FrozenHorde.EndSeconds(anchor) != 0) return;
        // For example, a time of 500.25 s and a duration of 60 store 560250.
        anchor.Set("VE_HordeEnd", (long)((ZNet.instance.GetTimeSeconds() + anchor.GetInt("VE_HordeDuration")) * 1000.0));
    }
    private void Release(long sender, int index)
    {
        if (!net.IsOwner()) return;
        var anchor = net.GetZDO(); var run = EncounterIdentity.LoadedOwner(anchor);
        if (run == null || run.State != RoomState.Active || FrozenHorde.EndSeconds(anchor) == 0 ||
            FrozenHorde.Expired(anchor) || index < 0 || index >= anchor.GetInt("VE_HordeCount")) return;
        // The host or server may release any index. Any other sender must own the ZDO of some
        // participant player.
        bool hostOrServer = sender == ZNet.GetUID() || sender == ZRoutedRpc.instance.GetServerPeerID();
        if (!hostOrServer && !Player.GetAllPlayers().Any(player => run.IsParticipant(player.GetPlayerID()) && player.m_nview.GetZDO().GetOwner() == sender))
            return;
        // OR-ing the bit makes repeated requests for the same index harmless. For example, a mask
        // of 1 with index 2 becomes 5.
        anchor.Set("VE_HordeReleased", anchor.GetInt("VE_HordeReleased", 0) | (1 << index));
    }
    private void Update()
    {
        // Throttled to once every 0.25 s of unscaled time.
        if (!net.IsValid() || Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + .25f;
        var run = EncounterIdentity.LoadedOwner(net.GetZDO());
        // While the timer runs, each living, untamed non-player in the active room that is outside
        // the Players faction and is not a horde member is held by a pause tied to this anchor.
        if (run != null && run.State == RoomState.Active && FrozenHorde.EndSeconds(net.GetZDO()) > 0 && !FrozenHorde.Expired(net.GetZDO()))
            foreach (var character in Character.GetAllCharacters())
                if (!character.IsPlayer() && !character.IsDead() && !character.IsTamed() &&
                    character.m_faction != Character.Faction.Players && run.ContainsActiveRoom(character.transform.position))
                {
                    var view = character.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && view.GetZDO().GetString("VE_HordeKey", "").Length <= 0)
                        (character.GetComponent<FrozenHordePause>() ?? character.gameObject.AddComponent<FrozenHordePause>()).Hold(net.GetZDO());
                }
        // The status keeps refreshing after expiry for as long as Active holds.
        if (run != null && FrozenHorde.Active(net.GetZDO(), run)) FrozenHordeStatus.Refresh(run, net.GetZDO());
    }
}

/// <summary>
/// Every 0.2 s, recomputes one horde creature's frozen state from the anchor and passes it to the
/// pause and the ice look. It wakes the creature once when it thaws and removes an unchosen member
/// after expiry.
/// </summary>
internal sealed class FrozenHordeMember : MonoBehaviour
{
    private ZNetView net; private Character character; private BaseAI ai;
    private FrozenHordePause pause;
    /// <summary>
    /// Starts true, so the first thaw seen takes the wake-up branch.
    /// </summary>
    private bool frozen = true;
    private float nextUpdate;
    private void Awake()
    {
        net = GetComponent<ZNetView>(); character = GetComponent<Character>();
        character.m_faction = Character.Faction.Boss;
        ai = GetComponent<BaseAI>();
        pause = GetComponent<FrozenHordePause>() ?? gameObject.AddComponent<FrozenHordePause>();
        Refresh();
    }
    private void Update() { if (Time.unscaledTime >= nextUpdate) { nextUpdate = Time.unscaledTime + .2f; Refresh(); } }
    private void Refresh()
    {
        if (!net.IsValid()) return;
        var record = net.GetZDO(); var anchor = FrozenHorde.Anchor(record);
        bool isFrozen = FrozenHorde.Frozen(record);
        pause.SetMemberFrozen(isFrozen);
        if (isFrozen)
        {
            if (character != null && anchor != null)
            {
                int index = record.GetInt("VE_HordeIndex");
                // Revealed is true only during the first 2 s after the start, for example a start
                // of 910 s and a time of 911.5 s.
                bool revealed = ZNet.instance.GetTimeSeconds() - FrozenHorde.StartSeconds(anchor) < 2;
                // The key's stable hash plus the index gives each member of one horde a different
                // value.
                FrozenHordeLook.Sync(character, record.GetString("VE_HordeKey", "").GetStableHashCode() + index, revealed,
                    FrozenHorde.Chosen(anchor, index));
            }
        }
        else if (frozen)
        {
            // This branch runs only on the transition from frozen to thawed, because frozen still
            // holds the previous state.
            if (ai is MonsterAI monster) { monster.m_attackPlayerObjects = false; monster.SetHuntPlayer(true); }
            if (character != null) FrozenHordeLook.Wake(character);
        }
        frozen = isFrozen;
        // Only an unchosen member can still be frozen here after expiry, since chosen members thaw
        // at that point. Only the owning peer removes it, and members with no anchor are kept.
        if (isFrozen && anchor != null && FrozenHorde.Expired(anchor) && net.IsOwner()) RoomCleanup.Remove(record);
    }
}

/// <summary>
/// Ice shell record for one horde index, which players break to choose that index.
/// </summary>
internal sealed class FrozenHordeShell : MonoBehaviour
{
    private ZNetView net; private Collider[] colliders = Array.Empty<Collider>();
    private float nextUpdate;
    private bool pending;
    /// <summary>
    /// Breakable only between start and expiry, and only while its index is not yet chosen.
    /// </summary>
    internal bool CanBreak
    {
        get { if (net == null || !net.IsValid()) return false; var anchor = FrozenHorde.Anchor(net.GetZDO());
            return anchor != null && FrozenHorde.EndSeconds(anchor) > 0 && !FrozenHorde.Expired(anchor) && !FrozenHorde.Chosen(anchor, net.GetZDO().GetInt("VE_HordeIndex")); }
    }
    internal bool CanBreakFrom(HitData hit)
    {
        // Only hits from a living Player count; hits with another attacker or none are refused.
        if (!CanBreak || hit.GetAttacker() is not Player attacker || attacker.IsDead()) return false;
        var run = EncounterIdentity.LoadedOwner(net.GetZDO());
        return run != null && run.IsParticipant(attacker.GetPlayerID()) &&
            run.ContainsActiveRoom(attacker.transform.position);
    }
    private void Awake() { net = GetComponent<ZNetView>(); colliders = GetComponentsInChildren<Collider>(); }
    /// <summary>
    /// Only the owner sends. The pending flag lets Update resend the request until the anchor shows
    /// the index chosen or the shell can no longer break.
    /// </summary>
    internal void RequestRelease() { if (!net.IsValid() || !net.IsOwner() || !CanBreak) return; pending = true; SendRelease(); }
    private void SendRelease() { var anchor = FrozenHorde.Anchor(net.GetZDO());
        // Routed straight to the anchor owner's peer, whose Release handler runs the final checks.
        if (anchor != null) ZRoutedRpc.instance.InvokeRoutedRPC(anchor.GetOwner(), anchor.m_uid, "VE_HordeRelease", net.GetZDO().GetInt("VE_HordeIndex")); }
    private void Update()
    {
        if (!net.IsValid() || Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + .25f;
        var record = net.GetZDO(); var anchor = FrozenHorde.Anchor(record);
        if (anchor == null) return;
        // The scale comes from the record, defaulting to one, and is applied only when it differs.
        var scale = record.GetVec3("VE_HordeIceScale", Vector3.one);
        if (transform.localScale != scale) transform.localScale = scale;
        bool chosen = FrozenHorde.Chosen(anchor, record.GetInt("VE_HordeIndex"));
        // Chosen shells lose their colliders and are not destroyed.
        foreach (var collider in colliders) collider.enabled = !chosen;
        if (chosen) pending = false;
        if (pending && CanBreak) SendRelease();
        // An unchosen shell is removed by its owner at expiry.
        if (!chosen && FrozenHorde.Expired(anchor) && net.IsOwner()) RoomCleanup.Remove(record);
    }
}

/// <summary>
/// Client-side weather override using a freezing environment cloned from Crypt. It is forced while
/// Report is called at least every 0.5 s, then handed back to the current environment zone.
/// </summary>
internal static class FrozenHordeEnvironment
{
    internal const string Name = "VE_FrozenHorde";
    private const string Base = "Crypt", Storm = "SnowStorm";
    private const float ReportTimeout = .5f, FogDensity = .035f, SunIntensity = .2f, StormVolume = .4f;
    private static readonly Color Ambient = new(.27f, .38f, .52f), Fog = new(.55f, .69f, .8f), Sun = new(.7f, .86f, 1f);
    /// <summary>
    /// The frozen flag is the forced state, while thawTo and thawEnd hold the short hand-back after
    /// it ends. Together they make up Controlling.
    /// </summary>
    private static bool frozen;
    private static string thawTo;
    private static float thawEnd, reportTime = float.NegativeInfinity;

    private static bool Controlling => frozen || thawTo != null;

    /// <summary>
    /// Each call renews the 0.5 s timeout. Only a call made while not frozen switches instantly,
    /// and the empty force passes HoldForce and clears any forced environment.
    /// </summary>
    internal static void Report()
    {
        reportTime = Time.time;
        if (frozen || EnvMan.instance == null) return;
        frozen = true;
        thawTo = null;
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        EnvMan.instance.SetForceEnvironment("");
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.Awake)), HarmonyPostfix]
    private static void Register(EnvMan __instance)
    {
        // The state is reset on every EnvMan Awake. If Crypt is missing, no custom environment is
        // added.
        frozen = false; thawTo = null;
        var baseEnv = __instance.GetEnv(Base);
        if (baseEnv == null)
        {
            Debug.LogWarning("[Valheim Endgame] The Crypt environment is missing, so the Frozen Horde keeps each room's own weather.");
            return;
        }
        // Tuned to freeze and chill by day and night, with a blue tint, dense fog, dim sun and
        // wind. It has no effect object or particle systems and uses the SnowStorm ambient loop
        // when that environment exists.
        var env = baseEnv.Clone();
        env.m_name = Name; env.m_default = false; env.m_isFreezing = env.m_isFreezingAtNight = true; env.m_isCold = env.m_isColdAtNight = true; env.m_isWet = false;
        env.m_ambColorDay = env.m_ambColorNight = Ambient;
        env.m_fogColorDay = env.m_fogColorMorning = env.m_fogColorEvening = env.m_fogColorNight = Fog;
        env.m_fogColorSunDay = env.m_fogColorSunMorning = env.m_fogColorSunEvening = env.m_fogColorSunNight = Fog;
        env.m_fogDensityDay = env.m_fogDensityMorning = env.m_fogDensityEvening = env.m_fogDensityNight = FogDensity;
        env.m_sunColorDay = env.m_sunColorMorning = env.m_sunColorEvening = env.m_sunColorNight = Sun;
        env.m_lightIntensityDay = env.m_lightIntensityNight = SunIntensity;
        env.m_windMin = .6f; env.m_windMax = 1f; env.m_envObject = null; env.m_psystems = new GameObject[0];
        var storm = __instance.GetEnv(Storm);
        env.m_ambientLoop = storm?.m_ambientLoop;
        env.m_ambientVol = StormVolume;
        __instance.AppendEnvironment(env);
    }
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride)), HarmonyPostfix]
    private static void Override(EnvMan __instance, ref string __result)
    {
        // A debug environment takes precedence, and nothing is overridden while not controlling.
        if (!Controlling || !string.IsNullOrEmpty(__instance.m_debugEnv)) return;
        // A stale report ends the freeze. For example, a last report at 10.0 s and a time of 10.6
        // s exceed the 0.5 s timeout.
        if (frozen && Time.time - reportTime > ReportTimeout) Thaw(__instance);
        if (frozen) { __result = Name; return; }
        __result = thawTo;
        // The zone's environment is returned until one transition duration has passed, and then
        // control is released.
        if (Time.time >= thawEnd) thawTo = null;
    }
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetForceEnvironment)), HarmonyPrefix]
    private static bool HoldForce(string env) => !Controlling || string.IsNullOrEmpty(env);
    private static void Thaw(EnvMan manager)
    {
        frozen = false;
        var zone = EnvZone.s_triggered;
        if (zone != null && !string.IsNullOrEmpty(zone.m_environment))
        {
            thawTo = zone.m_environment;
            thawEnd = Time.time + manager.m_transitionDuration;
        }
        else manager.ForceInstantEnvironmentSwitch();
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ShelterIgnored(IEnumerable<CodeInstruction> instructions)
    {
        var inShelter = AccessTools.Method(typeof(Player), nameof(Player.InShelter));
        var sheltered = AccessTools.Method(typeof(FrozenHordeEnvironment), nameof(Sheltered));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(inShelter)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = sheltered; }
            yield return instruction;
        }
    }
    /// <summary>
    /// While frozen, the local player never counts as sheltered; other players use InShelter as
    /// usual.
    /// </summary>
    private static bool Sheltered(Player player) => (!frozen || player != Player.m_localPlayer) && player.InShelter();
}
