/*
 * Drives one room run's encounter. Tick spawns creatures from the event definition's waves, one
 * queued entry at a time, and tracks each living spawn by a string identity stored on its network
 * record. Every change to the queue, wave counter, spawn cursor or living set is written back as
 * YAML progress through Save. Restore rebuilds that state from the saved text and upgrades the
 * version 1 layout, which listed creatures by network id. ValidateSurvivors matches saved
 * identities to records in the active room and holds Tick back while any are briefly unresolved.
 * Static Harmony patches mark encounter creatures, strip their loot, report their deaths and
 * record player deaths inside a run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace ValheimEndgame;

public sealed class EncounterRunner
{
    /// <summary>
    /// Version 1 reference to a surviving creature: the two parts of its network id, joined into a
    /// ZDOID only when a legacy save is resolved.
    /// </summary>
    public sealed class LegacyCreatureId
    {
        public long User { get; set; }
        public uint Id { get; set; }
        internal ZDOID NetworkId => new ZDOID(User, Id);
    }
    /// <summary>
    /// Current save layout. Alive holds the identity strings from EncounterIdentity, which Restore
    /// requires to be 32-digit GUIDs in format N, with no duplicates.
    /// </summary>
    public sealed class Progress
    {
        public int Version { get; set; } = 2;
        public string RunId { get; set; } = "";
        public int Group { get; set; }
        public int SpawnIndex { get; set; }
        public float Delay { get; set; }
        public List<CreatureEntry> Pending { get; set; } = new();
        public List<string> Alive { get; set; } = new();
    }
    /// <summary>
    /// Same fields as Progress, but Alive holds network ids. It is read only when the saved Version
    /// is the scalar 1.
    /// </summary>
    public sealed class LegacyProgress
    {
        public int Version { get; set; }
        public string RunId { get; set; } = "";
        public int Group { get; set; }
        public int SpawnIndex { get; set; }
        public float Delay { get; set; }
        public List<CreatureEntry> Pending { get; set; } = new();
        public List<LegacyCreatureId> Alive { get; set; } = new();
    }
    internal const string ProgressKey = "VE_Room_Progress";
    /// <summary>
    /// Also used by the death patch to edit a run's saved progress when no runner for it is loaded.
    /// </summary>
    internal static Progress ReadProgress(string saved) => new DeserializerBuilder().Build().Deserialize<Progress>(saved);
    /// <summary>
    /// Parses the YAML once as a node tree only to read Version, then deserializes into the
    /// matching type. A stream with more or fewer than one document, or a root that is not a
    /// mapping, throws here.
    /// </summary>
    private Progress RestoreProgress(string saved)
    {
        var probe = new YamlStream();
        probe.Load(new StringReader(saved));
        var root = (YamlMappingNode)probe.Documents.Single().RootNode;
        if (root.Children.TryGetValue(new YamlScalarNode("Version"), out var version) && version.ToString() == "1")
        {
            var old = new DeserializerBuilder().Build().Deserialize<LegacyProgress>(saved);
            // The legacy checks mirror Restore's: same run, group from 0 to the wave count, a
            // finite non-negative delay, no null entries, and network ids that are set and
            // distinct.
            if (old.RunId != room.RunId || old.Group < 0 || old.Group > definition.Waves.Count || old.SpawnIndex < 0 ||
                float.IsNaN(old.Delay) || float.IsInfinity(old.Delay) || old.Delay < 0 || old.Pending == null || old.Pending.Any(entry => entry == null) ||
                old.Alive == null || old.Alive.Any(id => id == null || id.NetworkId == ZDOID.None) || old.Alive.Select(id => id.NetworkId).Distinct().Count() != old.Alive.Count)
            {
                throw new InvalidOperationException("Invalid saved creature references.");
            }
            // Every listed id must still resolve to a record tagged with this run whose prefab is
            // a creature. One failure aborts the whole restore rather than dropping that creature.
            var survivors = old.Alive.Select(id => ZDOMan.instance.GetZDO(id.NetworkId)).ToList();
            if (survivors.Any(record => record == null || record.GetString("VE_Encounter", "") != old.RunId || ZNetScene.instance.GetPrefab(record.GetPrefab())?.GetComponent<Character>() == null))
            {
                throw new InvalidOperationException("Old creature references cannot be resolved; retaining room for recovery.");
            }
            foreach (var record in survivors)
            {
                // Ownership of every survivor moves to this peer before identities are assigned
                // below.
                record.SetOwner(ZNet.GetUID());
            }
            // The converted progress keeps the default Version 2, so it passes Restore's version
            // check. Survivors are re-keyed by the identity AssignCreature returns for each
            // record.
            return new Progress
            {
                RunId = old.RunId,
                Group = old.Group,
                SpawnIndex = old.SpawnIndex,
                Delay = old.Delay,
                Pending = old.Pending,
                Alive = survivors.Select(EncounterIdentity.AssignCreature).ToList()
            };
        }
        return ReadProgress(saved);
    }
    private readonly RoomRun room;
    private readonly EventDefinition definition;
    private readonly TabletEffects effects;
    private Vector3[] points;
    /// <summary>
    /// Identities of spawned creatures not yet reported dead. Its count is what MaxAlive caps.
    /// </summary>
    private readonly HashSet<string> alive = new();
    /// <summary>
    /// First unscaled time each identity was seen without a record, used for the 10-second grace in
    /// ValidateSurvivors.
    /// </summary>
    private readonly Dictionary<string, float> missingSince = new();
    /// <summary>
    /// Cache from identity to network id, rebuilt by the room scan and pruned on death.
    /// </summary>
    private readonly Dictionary<string, ZDOID> creatureRecords = new();
    /// <summary>
    /// Unscaled time before which another room scan is skipped, which limits scans to one per
    /// second.
    /// </summary>
    private float nextIdentityScan;
    /// <summary>
    /// Entries of the current wave still to spawn. The front entry spawns next.
    /// </summary>
    private readonly Queue<CreatureEntry> pending = new();
    private int group;
    /// <summary>
    /// Ever-increasing cursor into points, taken modulo the point count, so it stays valid when
    /// SetSpawnPoints swaps the array.
    /// </summary>
    private int spawnIndex;
    internal int Alive => alive.Count;
    internal int Group => group;
    /// <summary>
    /// Game time before which Tick takes no spawn step. It is saved as a remaining delay rather
    /// than an absolute time.
    /// </summary>
    private float nextSpawn;
    private bool stopped;
    internal EncounterRunner(RoomRun owner, EventDefinition source, TabletEffects modifiers, Vector3[] spawns)
    {
        room = owner; definition = source; effects = modifiers; points = spawns; nextSpawn = Time.time;
    }
    /// <summary>
    /// Does nothing after Stop or completion, so a finished run's progress is not overwritten.
    /// Delay stores the time left, clamped at zero, so an overdue spawn restores as immediate.
    /// </summary>
    internal void Save()
    {
        if (stopped) return;
        var progress = new Progress
        {
            RunId = room.RunId, Group = group, SpawnIndex = spawnIndex,
            Delay = Math.Max(0, nextSpawn - Time.time), Pending = pending.ToList(), Alive = alive.ToList()
        };
        room.SaveProgress(new SerializerBuilder().Build().Serialize(progress));
    }
    internal void Restore(string saved)
    {
        if (string.IsNullOrEmpty(saved)) throw new InvalidOperationException("Encounter has no saved progress.");
        var progress = RestoreProgress(saved);
        // Restored state must name this run and have a group from 0 to the wave count, where equal
        // means every wave was started. It also needs a finite non-negative delay, no null pending
        // entries and distinct GUID identities; anything else throws.
        if (progress == null || progress.Version != 2 || progress.RunId != room.RunId || progress.Group < 0 ||
            progress.Group > definition.Waves.Count || progress.SpawnIndex < 0 || float.IsNaN(progress.Delay) ||
            float.IsInfinity(progress.Delay) || progress.Delay < 0 || progress.Pending == null || progress.Alive == null ||
            progress.Pending.Any(entry => entry == null) || progress.Alive.Any(id => !Guid.TryParseExact(id, "N", out _)) || progress.Alive.Distinct().Count() != progress.Alive.Count)
        {
            throw new InvalidOperationException("Invalid saved encounter progress.");
        }
        // The delay is re-anchored to the current game time, so time spent unloaded does not count
        // against it.
        group = progress.Group; spawnIndex = progress.SpawnIndex; nextSpawn = Time.time + progress.Delay;
        foreach (var entry in progress.Pending) pending.Enqueue(entry);
        foreach (var id in progress.Alive) alive.Add(id);
        // Checking once here makes duplicate identities or wrongly tagged records throw during
        // restore. Save then rewrites a legacy save in the current layout.
        ValidateSurvivors();
        Save();
    }
    /// <summary>
    /// Returns false while any living identity lacks a record but has been missing for less than 10
    /// seconds of unscaled time. It throws once one has been missing longer, or when its record no
    /// longer carries this run and identity.
    /// </summary>
    private bool ValidateSurvivors()
    {
        var resolved = true;
        // The room is rescanned only when some identity is uncached or its cached record is gone,
        // and at most once a second. Each matching record maps its identity to its network id.
        if (Time.unscaledTime >= nextIdentityScan && alive.Any(id => !creatureRecords.TryGetValue(id, out var uid) || ZDOMan.instance.GetZDO(uid) == null))
        {
            nextIdentityScan = Time.unscaledTime + 1f;
            creatureRecords.Clear();
            foreach (var record in room.ActiveRoomRecords())
            {
                var id = record.GetString("VE_EncounterCreature", "");
                if (record.GetString("VE_Encounter", "") == room.RunId && alive.Contains(id))
                {
                    // Two records claiming one identity make the mapping ambiguous, so the room is
                    // kept rather than guessing.
                    if (creatureRecords.ContainsKey(id)) throw new InvalidOperationException("Duplicate saved creature identity; retaining room for recovery.");
                    creatureRecords.Add(id, record.m_uid);
                }
            }
        }
        foreach (var id in alive)
        {
            var record = creatureRecords.TryGetValue(id, out var uid) ? ZDOMan.instance.GetZDO(uid) : null;
            if (record == null)
            {
                // Example: an identity first missing at 100.0 s stays pending until 110.0 s, after
                // which the check below throws.
                if (!missingSince.TryGetValue(id, out var started)) missingSince[id] = started = Time.unscaledTime;
                if (Time.unscaledTime - started < 10f) { resolved = false; continue; }
            }
            else missingSince.Remove(id);
            // A null record reaches this check only after the grace period. A found record must
            // still carry this run and this identity.
            if (record == null || record.GetString("VE_Encounter", "") != room.RunId || record.GetString("VE_EncounterCreature", "") != id)
            {
                throw new InvalidOperationException("Saved creature is missing; retaining room for recovery.");
            }
        }
        return resolved;
    }
    /// <summary>
    /// Checks an event definition before use and turns the first failure into an error message
    /// instead of an exception. It runs the definition's own rules and the SlsIntegration checks.
    /// It then requires every wave prefab to be a networked creature, each non-empty stage room to
    /// exist and the reward wave rolls to match the wave count, and finally checks the reward items
    /// for the tier.
    /// </summary>
    internal static bool Validate(EventDefinition definition, out string error)
    {
        try
        {
            definition.Validate();
            SlsIntegration.Validate(definition);
            foreach (var entry in definition.Waves.SelectMany(w => w))
            {
                var prefab = ZNetScene.instance.GetPrefab(entry.Prefab);
                if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<ZNetView>() == null)
                    throw new InvalidOperationException("Missing creature prefab " + entry.Prefab);
            }
            foreach (var roomId in definition.StageRooms)
            {
                if (roomId.Length > 0 && !RoomAssets.HasRoom(roomId))
                {
                    throw new InvalidOperationException("Encounter room is unavailable: " + roomId);
                }
            }
            // A null Rewards makes the left side null, which never equals the count, so a missing
            // reward set fails here before the next line.
            if (definition.Rewards?.Rules.WaveRolls.Count != definition.Waves.Count) throw new InvalidOperationException("Reward contributions must match the encounter wave count.");
            RewardItems.Validate(definition.Rewards ?? throw new InvalidOperationException("Missing encounter reward rules."), definition.Tier);
            error = "";
            return true;
        }
        catch (Exception exception) { error = exception.GetBaseException().Message; return false; }
    }
    internal void Stop() => stopped = true;
    /// <summary>
    /// Drops the rest of the current wave's queue, saves that, and kills every living encounter
    /// creature of this run inside the active room. The alive set is not changed here.
    /// </summary>
    internal void ClearCurrentRoom()
    {
        pending.Clear(); nextSpawn = Time.time; Save();
        foreach (var character in Character.GetAllCharacters().ToArray())
        {
            if (!character.IsPlayer() && !character.IsDead() && room.ContainsActiveRoom(character.transform.position))
            {
                var view = character.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetString("VE_Encounter", "") == room.RunId)
                {
                    view.ClaimOwnership(); character.SetHealth(0); character.CheckDeath();
                }
            }
        }
    }
    internal void SetSpawnPoints(Vector3[] spawns) { points = spawns; }
    /// <summary>
    /// True when the component's object has a network record tagged with any run id.
    /// </summary>
    private static bool IsEncounter(Component component) => !string.IsNullOrEmpty(component.GetComponent<ZNetView>()?.GetZDO()?.GetString("VE_Encounter", ""));
    /// <summary>
    /// Runs after every character starts, for new spawns and reloads alike. An untagged non-player
    /// character that appears inside a run this peer owns, while the run is spawning or clearing,
    /// is tagged with that run, given its modifiers and shields, and stripped of loot. Every tagged
    /// creature is then made a boss-faction player hunter with attacks on player objects turned
    /// off.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Start"), HarmonyPostfix]
    private static void RestoreFaction(Character __instance)
    {
        if (!IsEncounter(__instance) && !__instance.IsPlayer())
        {
            var run = RoomRun.Loaded.FirstOrDefault(r => r.IsOwner && r.State is RoomState.Spawning or RoomState.ClearingCurrentRoom && r.Contains(__instance.transform.position));
            var tag = __instance.GetComponent<ZNetView>();
            if (run != null && tag != null && tag.IsValid() && tag.IsOwner())
            {
                tag.GetZDO().Set("VE_Encounter", run.RunId);
                // Stars are the level minus one, floored at zero.
                SlsIntegration.Apply(__instance, new CreatureEntry { Prefab = __instance.name, Amount = 1, Stars = Math.Max(0, __instance.GetLevel() - 1) }, run.Effects);
                if (run.Effects.ShamanShields) EncounterShield.Give(__instance);
                var drop = __instance.GetComponent<CharacterDrop>(); if (drop != null) UnityEngine.Object.Destroy(drop);
            }
        }
        // Applied on every start because Tick sets these only on the instance it spawns itself.
        if (!IsEncounter(__instance)) return;
        __instance.m_faction = Character.Faction.Boss;
        var ai = __instance.GetComponent<MonsterAI>();
        if (ai != null) { ai.m_attackPlayerObjects = false; ai.SetHuntPlayer(true); }
    }
    /// <summary>
    /// Destroys the loot component of tagged creatures and skips its Start. This also covers
    /// creatures reloaded after Tick destroyed the component on the original instance.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "Start"), HarmonyPrefix]
    private static bool PreventRestoredDrops(CharacterDrop __instance)
    {
        if (!IsEncounter(__instance)) return true;
        UnityEngine.Object.Destroy(__instance);
        return false;
    }
    /// <summary>
    /// Forgets the identity's cached lookups and saves only when the identity was still counted
    /// alive, so a repeated report does nothing.
    /// </summary>
    internal void Died(string id)
    {
        missingSince.Remove(id);
        creatureRecords.Remove(id);
        if (alive.Remove(id)) Save();
    }
    /// <summary>
    /// Each call takes at most one step: queue the next wave, spawn one creature, or wait.
    /// </summary>
    internal void Tick()
    {
        if (stopped || !ValidateSurvivors()) return;
        // Nothing advances unless a living participant stands in the active room.
        if (!Player.GetAllPlayers().Any(p => !p.IsDead() && room.IsParticipant(p.GetPlayerID()) && room.ContainsActiveRoom(p.transform.position))) return;
        if (Time.time < nextSpawn) return;
        if (pending.Count == 0)
        {
            // A wave ends only when its queue is empty and all its creatures have died.
            if (alive.Count > 0) return;
            // Rooms are marked cleared at every WavesPerRoom boundary and after the final wave.
            // For example, 2 waves per room and 5 waves mark rooms at groups 2, 4 and 5.
            if (group > 0 && (group % room.WavesPerRoom == 0 || group == definition.Waves.Count)) room.MarkRoomCleared(room.RoomsForWaves(group));
            if (group == definition.Waves.Count) { Complete(); return; }
            // Waits for the players to reach the room that the next wave belongs to.
            if (room.RoomIndex < room.RoomForWave(group)) return;
            // After the increment, group counts started waves, so it is also the 1-based wave
            // number that is stored and shown.
            var wave = definition.Waves[group++];
            room.HazardData.Set("VE_Room_Wave", group);
            room.HazardData.Set("VE_WaveStartedAt", (long)(ZNet.instance.GetTimeSeconds() * 1000));
            var sources = new List<Queue<CreatureEntry>>();
            foreach (var source in wave)
            {
                int count = EncounterPopulation.Count(source, effects);
                sources.Add(new Queue<CreatureEntry>(Enumerable.Repeat(source, count)));
            }
            // Interleaves the wave's sources round-robin, so sources A×3 and B×1 queue A, B, A, A.
            while (sources.Any(b => b.Count > 0))
                foreach (var source in sources)
                    if (source.Count > 0) pending.Enqueue(source.Dequeue());
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Wave {group} of {definition.Waves.Count}");
            UnityEngine.Debug.Log($"[Valheim Endgame] Group {group}; queued={pending.Count}; cap={definition.MaxAlive}");
            // The first spawn of a new wave waits GroupDelay.
            nextSpawn = Time.time + definition.GroupDelay; Save(); return;
        }
        // While the cap is reached the queue just waits, and nextSpawn is left unchanged.
        if (alive.Count >= definition.MaxAlive) return;
        // The cursor advances even when this point is rejected, so the next try uses the next
        // point. For example, 4 points and cursor 5 pick points[1].
        var point = points[spawnIndex++ % points.Length];
        // A living character within 2 units blocks the point, and the spawn is retried after half
        // a second.
        if (Character.GetAllCharacters().Any(c => !c.IsDead() && Vector3.Distance(c.transform.position, point) < 2))
        {
            nextSpawn = Time.time + .5f;
            return;
        }
        // The entry is peeked rather than dequeued, so an exception while setting up the creature
        // leaves it queued.
        var entry = pending.Peek();
        var instance = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(entry.Prefab), point, Quaternion.identity);
        var creature = instance.GetComponent<Character>(); var view = instance.GetComponent<ZNetView>();
        // The run tag and identity are written before the new object's Start runs, so
        // RestoreFaction treats it as an encounter creature rather than a stray one.
        view.GetZDO().Set("VE_Encounter", room.RunId);
        var id = EncounterIdentity.AssignCreature(view.GetZDO());
        alive.Add(id);
        creatureRecords.Add(id, view.GetZDO().m_uid);
        creature.m_faction = Character.Faction.Boss; var drop = instance.GetComponent<CharacterDrop>(); if (drop != null) UnityEngine.Object.Destroy(drop);
        var ai = instance.GetComponent<MonsterAI>(); if (ai != null) { ai.m_attackPlayerObjects = false; ai.SetHuntPlayer(true); }
        SlsIntegration.Apply(creature, entry, effects, room.SavedData.GetVec3("VE_ExteriorPosition", room.ReturnPoint.position));
        if (effects.ShamanShields) EncounterShield.Give(creature);
        pending.Dequeue(); nextSpawn = Time.time + definition.SpawnInterval; Save();
    }
    private void Complete()
    {
        stopped = true; room.Finished(true);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, definition.EndMessage);
    }
    /// <summary>
    /// Before a death, the peer that owns the creature's record captures its identity and run.
    /// Other peers capture empty strings, so only the owner reports the death.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    private static void BeforeCharacterDeath(Character __instance, out (string id, string runId) __state)
    {
        var view = __instance.GetComponent<ZNetView>();
        var data = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        __state = data == null ? ("", "") : (data.GetString("VE_EncounterCreature", ""), data.GetString("VE_Encounter", ""));
    }
    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPostfix]
    private static void AfterCharacterDeath((string id, string runId) __state)
    {
        if (string.IsNullOrEmpty(__state.id) || string.IsNullOrEmpty(__state.runId)) return;
        // Finds the run's record. A loaded runner is told directly; otherwise the peer owning that
        // record removes the identity from the saved progress text, so the run later restores
        // without it.
        var owner = EncounterIdentity.Owner(__state.runId);
        if (owner == null) return;
        var run = RoomRun.Loaded.FirstOrDefault(r => r.NetworkId == owner.m_uid);
        if (run != null) run.ReportCreatureDeath(__state.id, __state.runId);
        else if (owner.GetOwner() == ZNet.GetUID())
        {
            var saved = owner.GetString(ProgressKey, "");
            if (string.IsNullOrEmpty(saved)) return;
            var progress = ReadProgress(saved);
            if (progress?.RunId != __state.runId || progress.Alive == null) return;
            if (progress.Alive.Remove(__state.id)) owner.Set(ProgressKey, new SerializerBuilder().Build().Serialize(progress));
        }
    }
    /// <summary>
    /// For summons cast by encounter creatures inside a loaded room, sets the ground-height margin
    /// to 2.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "Setup"), HarmonyPrefix]
    private static void KeepSummonsOnRoomFloor(SpawnAbility __instance, Character owner)
    {
        if (owner == null || string.IsNullOrEmpty(owner.GetComponent<ZNetView>()?.GetZDO()?.GetString("VE_Encounter", ""))) return;
        if (RoomRun.Loaded.Any(r => r.Contains(owner.transform.position))) __instance.m_getSolidHeightMargin = 2;
    }
    /// <summary>
    /// Remembers the room the local player dies in, but only when the player is not already dead,
    /// so a repeated death call records nothing.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPrefix]
    private static void BeforePlayerDeath(Player __instance, out RoomRun __state) =>
        __state = __instance == Player.m_localPlayer && !__instance.IsDead() ? RoomRun.Loaded.FirstOrDefault(r => r.Contains(__instance.transform.position)) : null;
    [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
    private static void AfterPlayerDeath(Player __instance, RoomRun __state)
    {
        // The death is recorded only if the player is actually dead afterwards.
        if (__state != null && __instance.IsDead()) __state.RecordDeath(__instance);
    }
}
