/*
 * Runs a room's wave encounter. EncounterRunner queues each wave's creatures and spawns them at
 * spawn points under an alive cap. It tracks every spawned creature by a string identity stored on
 * its network record. It saves progress as YAML after each change so Restore can resume it,
 * converting version 1 saves that referenced creatures by network id. Harmony patches configure
 * tagged creatures when they start, withhold drops from room deaths, keep summons near the room
 * floor and record local player deaths. EncounterShield keeps a shaman shield's expiry and
 * absorbed damage on the creature's record, so the shield is reapplied after a reload.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using HarmonyLib; using UnityEngine;
using YamlDotNet.RepresentationModel;
namespace ValheimEndgame;
public sealed class EncounterRunner {
 /// <summary>
 /// Version 2 save shape; Restore requires every Alive entry to be a GUID in "N" format (32 hex
 /// digits, no dashes) and rejects duplicates.
 /// </summary>
 public sealed class Progress { public int Version { get; set; } = 2; public string RunId { get; set; } = ""; public int Group { get; set; } public int SpawnIndex { get; set; } public float Delay { get; set; } public List<CreatureEntry> Pending { get; set; } = []; public List<string> Alive { get; set; } = []; }
 public sealed class LegacyCreatureId { public long User { get; set; } public uint Id { get; set; } internal ZDOID NetworkId => new(User, Id); }
 /// <summary>
 /// Version 1 save shape, in which survivors are referenced by a user and id pair that forms a
 /// ZDOID rather than by string identity.
 /// </summary>
 public sealed class LegacyProgress { public int Version { get; set; } public string RunId { get; set; } = ""; public int Group { get; set; } public int SpawnIndex { get; set; } public float Delay { get; set; } public List<CreatureEntry> Pending { get; set; } = []; public List<LegacyCreatureId> Alive { get; set; } = []; }
 /// <summary>
 /// creatureRecords caches identity to network id and is rebuilt by ValidateSurvivors; missingSince
 /// holds the unscaled time at which an identity first failed to resolve.
 /// </summary>
 internal const string ProgressKey="VE_Room_Progress"; readonly RoomRun room; readonly EncounterDefinition definition; readonly TabletEffects effects; readonly HashSet<string> alive=[]; readonly Dictionary<string,float> missingSince=[]; readonly Dictionary<string,ZDOID> creatureRecords=[];
 /// <summary>
 /// nextIdentityScan limits record rescans to one per unscaled second; spawnIndex only grows and is
 /// reduced modulo the point count when used.
 /// </summary>
 Vector3[] points; float nextIdentityScan; int group; int spawnIndex; readonly Queue<CreatureEntry> pending=[]; float nextSpawn; bool stopped;
 internal int Alive => alive.Count; internal int Group => group;
 internal static Progress ReadProgress(string saved)=>Yaml.Reader.Deserialize<Progress>(saved);
 /// <summary>
 /// Parses the YAML once just to read Version: "1" goes through the legacy conversion, anything
 /// else is deserialized directly; Single throws unless there is exactly one document, and the cast
 /// throws if the root is not a mapping.
 /// </summary>
 Progress RestoreProgress(string saved) {
  YamlStream s=new(); s.Load(new StringReader(saved));
  var mapping=(YamlMappingNode)s.Documents.Single().RootNode;
  if(mapping.Children.TryGetValue(new YamlScalarNode("Version"),out var version)&&version.ToString()=="1") {
   var old=Yaml.Reader.Deserialize<LegacyProgress>(saved);
   // Group may equal Waves.Count, meaning every wave was already dispatched; repeated network ids
   // make the Distinct count differ and are rejected.
   if(old.RunId!=room.RunId||old.Group<0||old.Group>definition.Waves.Count||old.SpawnIndex<0||float.IsNaN(old.Delay)||float.IsInfinity(old.Delay)||old.Delay<0f||old.Pending==null||old.Pending.Any(entry=>entry==null)||old.Alive==null||old.Alive.Any(id=>id==null||id.NetworkId==ZDOID.None)||old.Alive.Select(id=>id.NetworkId).Distinct().Count()!=old.Alive.Count) throw new InvalidOperationException("Invalid saved creature references.");
   var records=old.Alive.Select(id=>ZDOMan.instance.GetZDO(id.NetworkId)).ToList();
   // Every referenced record must exist, carry this run's tag and use a prefab with a Character,
   // otherwise the whole restore fails.
   if(records.Any(record=>record==null||record.GetString("VE_Encounter","")!=old.RunId||ZNetScene.instance.GetPrefab(record.GetPrefab())?.GetComponent<Character>()==null)) throw new InvalidOperationException("Old creature references cannot be resolved; retaining room for recovery.");
   foreach(var record in records)record.SetOwner(ZNet.GetUID());
   // The new Progress keeps its default Version of 2, so the converted result passes Restore's
   // version check.
   return new() { RunId = old.RunId, Group = old.Group, SpawnIndex = old.SpawnIndex, Delay = old.Delay, Pending = old.Pending, Alive = records.Select(EncounterIdentity.AssignObject).ToList() };
  }
  return ReadProgress(saved);
 }
 /// <summary>
 /// nextSpawn starts at the current time, so the first Tick that has a participant present can
 /// start a wave at once.
 /// </summary>
 internal EncounterRunner(RoomRun owner, EncounterDefinition source, TabletEffects modifiers, Vector3[] spawns) { room=owner; definition=source; effects=modifiers; points=spawns; nextSpawn=Time.time; }
 internal void Save() {
  if(stopped)return;
  // Delay is stored as remaining seconds, clamped at zero, because Time.time restarts between
  // sessions; nextSpawn 105 at time 100 saves 5, and a restore at time 20 sets nextSpawn to 25.
  var progress=new Progress { RunId = room.RunId, Group = group, SpawnIndex = spawnIndex, Delay = Math.Max(0f, nextSpawn - Time.time), Pending = [.. pending], Alive = [.. alive] };
  room.SaveProgress(Yaml.Writer.Serialize(progress));
 }
 internal void Restore(string saved) {
  if(string.IsNullOrEmpty(saved))throw new InvalidOperationException("Encounter has no saved progress.");
  var progress=RestoreProgress(saved);
  // Runs after any legacy conversion, so both save versions pass the same range, null and identity
  // checks.
  if(progress==null||progress.Version!=2||progress.RunId!=room.RunId||progress.Group<0||progress.Group>definition.Waves.Count||progress.SpawnIndex<0||float.IsNaN(progress.Delay)||float.IsInfinity(progress.Delay)||progress.Delay<0f||progress.Pending==null||progress.Alive==null||progress.Pending.Any(e=>e==null)||progress.Alive.Any(id=>!Guid.TryParseExact(id,"N",out _))||progress.Alive.Distinct().Count()!=progress.Alive.Count)throw new InvalidOperationException("Invalid saved encounter progress.");
  group=progress.Group; spawnIndex=progress.SpawnIndex; nextSpawn=Time.time+progress.Delay;
  foreach(var entry in progress.Pending)pending.Enqueue(entry);
  foreach(var id in progress.Alive)alive.Add(id);
  // ValidateSurvivors throws if a survivor's record is found but no longer matches this run, and
  // Save rewrites the data, so a version 1 save is stored as version 2 from here on.
  ValidateSurvivors(); Save();
 }
 /// <summary>
 /// Returns false while some survivor has gone unresolved for under 10 seconds and throws once it
 /// stays missing longer; missing first at 50.0 gives false until 60.0, then an exception.
 /// </summary>
 bool ValidateSurvivors() {
  bool complete=true;
  // Rescans only when some identity has no cached record or its cached record no longer resolves.
  if(Time.unscaledTime>=nextIdentityScan&&alive.Any(id=>!creatureRecords.TryGetValue(id,out var record)||ZDOMan.instance.GetZDO(record)==null)) {
   nextIdentityScan=Time.unscaledTime+1f;
   creatureRecords.Clear();
   foreach(var record in room.ActiveRoomRecords()) {
    string id=record.GetString("VE_EncounterCreature","");
    if(record.GetString("VE_Encounter","")!=room.RunId||!alive.Contains(id))continue;
    // Two records claiming one identity cannot be told apart, so the run is abandoned.
    if(creatureRecords.ContainsKey(id))throw new InvalidOperationException("Duplicate saved creature identity; retaining room for recovery.");
    creatureRecords.Add(id,record.m_uid);
   }
  }
  foreach(var id in alive) {
   var record=creatureRecords.TryGetValue(id,out var zdoid)?ZDOMan.instance.GetZDO(zdoid):null;
   if(record==null) {
    if(!missingSince.TryGetValue(id,out float started))missingSince[id]=started=Time.unscaledTime;
    if(Time.unscaledTime-started<10f){complete=false;continue;}
   } else missingSince.Remove(id);
   if(record==null||record.GetString("VE_Encounter","")!=room.RunId||record.GetString("VE_EncounterCreature","")!=id)throw new InvalidOperationException("Saved creature is missing; retaining room for recovery.");
  }
  return complete;
 }
 /// <summary>
 /// Cache of prefab names already checked, cleared whenever the ZNetScene instance changes so a new
 /// scene is checked again.
 /// </summary>
 static HashSet<string> checkedCreatures=new HashSet<string>(StringComparer.Ordinal); static ZNetScene checkedScene;
 static void RequireCreature(string name) {
  if(checkedScene!=ZNetScene.instance){checkedScene=ZNetScene.instance;checkedCreatures.Clear();}
  if(checkedCreatures.Contains(name))return;
  var prefab=ZNetScene.instance.GetPrefab(name);
  if(prefab==null||prefab.GetComponent<Character>()==null||prefab.GetComponent<ZNetView>()==null)throw new InvalidOperationException("Missing creature prefab "+name);
  checkedCreatures.Add(name);
 }
 /// <summary>
 /// Checks the definition, the integration rules, every wave entry's prefab and the reward rules,
 /// reporting the innermost exception's message.
 /// </summary>
 internal static bool Validate(EncounterDefinition definition,out string error) { try { definition.Validate(); SlsIntegration.Validate(definition); foreach(var entry in definition.Waves.SelectMany(w=>w)) RequireCreature(entry.Prefab); RewardItems.Validate(definition.Rewards??throw new InvalidOperationException("Missing encounter reward rules."),definition.Tier); error=""; return true; } catch(Exception ex){error=ex.GetBaseException().Message;return false;} }
 internal void Stop() => stopped = true;
 internal void ClearCurrentRoom(bool completeRoom=false) {
  // With completeRoom, group jumps to the first wave of the next room, capped at the wave count:
  // RoomIndex 1, WavesPerRoom 3 and 10 waves give 6. The marker lets Tick skip the FrozenHorde
  // check for this room.
  if(completeRoom) { group=Math.Min((room.RoomIndex+1)*room.WavesPerRoom,definition.Waves.Count); room.HazardData.Set("VE_Room_Wave",group); room.HazardData.Set("VE_DevelopmentClearedRoom",$"{room.RunId}:{room.RoomIndex}"); }
  pending.Clear(); nextSpawn=Time.time; Save();
  // Iterates over a copied array because deaths can change the character list; ownership is
  // claimed before health is set to zero and death is checked.
  foreach(var creature in Character.GetAllCharacters().ToArray()) if(!creature.IsPlayer()&&!creature.IsDead()&&room.ContainsActiveRoom(creature.transform.position)) { var view=creature.GetComponent<ZNetView>(); if(view!=null&&view.IsValid()&&view.GetZDO().GetString("VE_Encounter","")==room.RunId) { view.ClaimOwnership(); creature.SetHealth(0f); creature.CheckDeath(); } }
 }
 internal void SetSpawnPoints(Vector3[] spawns) => points = spawns;
 static bool IsEncounter(Component component)=>!string.IsNullOrEmpty(component.GetComponent<ZNetView>()?.GetZDO()?.GetString("VE_Encounter",""));
 static bool IsPlayerOwned(Character character)=>character.IsTamed()||character.m_faction==Character.Faction.Players;
 [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.Start)),HarmonyPostfix] static void RestoreHumanoidFaction(Humanoid __instance)=>RestoreFaction(__instance);
 [HarmonyPatch(typeof(Character),nameof(Character.Start)),HarmonyPostfix]
 static void RestoreFaction(Character __instance) {
  // Adoption skips creatures that are already tagged, players, tamed or in the player faction.
  if(!IsEncounter(__instance)&&!__instance.IsPlayer()&&!IsPlayerOwned(__instance)){
   // An untagged wild creature that starts inside an open or active room this client owns is
   // adopted into the run, along with the run's effects.
   var room=RoomRun.Loaded.FirstOrDefault(r=>r.IsOwner&&r.State is RoomState.Open or RoomState.Active&&r.Contains(__instance.transform.position));
   var view=__instance.GetComponent<ZNetView>();
   if(room!=null&&view!=null&&view.IsValid()&&view.IsOwner()){
    view.GetZDO().Set("VE_Encounter",room.RunId);
    SlsIntegration.Apply(__instance,new CreatureEntry{Prefab=__instance.name,Amount=1},room.Effects,null,true);
    if(room.Effects.ShamanShields)EncounterShield.Give(__instance);
   }
  }
  // Runs on every Start, so tagged creatures get their faction and AI settings back after being
  // reloaded.
  if(!IsEncounter(__instance))return;
  ConfigureCreature(__instance);
 }
 static void ConfigureCreature(Character creature)
 {
  // Boss faction, no attacks on player-built objects, and hunting the player.
  creature.m_faction=Character.Faction.Boss; if(creature.GetComponent<MonsterAI>() is { } ai){ai.m_attackPlayerObjects=false;ai.SetHuntPlayer(true);}
 }
 /// <summary>
 /// Runs first among prefixes and unhooks the drop handler for encounter creatures or any creature
 /// inside a loaded room; the drop is remembered so ragdoll setup also receives none.
 /// </summary>
 [HarmonyPatch(typeof(Character),nameof(Character.OnDeath)),HarmonyPrefix,HarmonyPriority(Priority.First)]
 static void RemoveEncounterDrops(Character __instance)
 {
  if(__instance.IsPlayer()||__instance.IsTamed())return;
  var drop=__instance.GetComponent<CharacterDrop>(); if(drop==null)return;
  if(!IsEncounter(__instance)&&!RoomRun.Loaded.Any(run=>run.Contains(__instance.transform.position)))return;
  __instance.m_onDeath-=drop.OnDeath; withheldDrops.Add(drop);
 }
 /// <summary>
 /// The finalizer runs even if OnDeath throws, so a drop stays in the set only for the duration of
 /// its death call.
 /// </summary>
 [HarmonyPatch(typeof(Character),nameof(Character.OnDeath)),HarmonyFinalizer]
 static void ReleaseWithheldDrops(Character __instance)
 {
  var drop=__instance.GetComponent<CharacterDrop>(); if(drop!=null)withheldDrops.Remove(drop);
 }
 readonly static HashSet<CharacterDrop> withheldDrops=[];
 [HarmonyPatch(typeof(Ragdoll),nameof(Ragdoll.Setup)),HarmonyPrefix]
 static void WithholdRagdollDrops(ref CharacterDrop characterDrop)
 {
  // A ragdoll set up during a withheld death gets a null drop and so produces no loot.
  if(characterDrop!=null&&withheldDrops.Contains(characterDrop))characterDrop=null;
 }
 /// <summary>
 /// Returns false for an identity not in alive, and saves only when one was actually removed.
 /// </summary>
 internal bool Died(string id) { missingSince.Remove(id); creatureRecords.Remove(id); if(!alive.Remove(id))return false; Save(); return true; }
 internal void Tick() {
  if(stopped)return; if(!ValidateSurvivors())return;
  // Nothing advances unless a living participant is inside the active room.
  if(!Player.GetAllPlayers().Any(p=>!p.IsDead()&&room.IsParticipant(p.GetPlayerID())&&room.ContainsActiveRoom(p.transform.position)))return;
  if(Time.time<nextSpawn)return;
  if(pending.Count==0){
   if(alive.Count>0)return;
   if(room.HazardData.GetString("VE_DevelopmentClearedRoom","")!=$"{room.RunId}:{room.RoomIndex}" && FrozenHorde.BlocksCompletion(room))return;
   // A group that is a multiple of WavesPerRoom, or the last group, ends a room: with WavesPerRoom
   // 3, group 3 marks the rooms for wave 3 cleared.
   if(group>0&&(group%room.WavesPerRoom==0||group==definition.Waves.Count))room.MarkRoomCleared(room.RoomsForWaves(group));
   if(group==definition.Waves.Count){Complete();return;}
   // Waits until the run has moved into the room that owns the next wave.
   if(room.RoomIndex<room.RoomForWave(group))return;
   var selected=definition.Waves[group++]; room.HazardData.Set("VE_Room_Wave",group); room.HazardData.Set("VE_WaveStartedAt",(long)(ZNet.instance.GetTimeSeconds()*1000.0));
   var stream=new List<Queue<CreatureEntry>>(); var counts=EncounterPopulation.Counts(selected,effects);
   // The loop below interleaves the entries, so counts of 2 and 1 for A and B queue A, B, A.
   for(int i=0;i<selected.Count;i++) stream.Add(new Queue<CreatureEntry>(Enumerable.Repeat(selected[i],counts[i])));
   while(stream.Any(b=>b.Count>0)) foreach(var b in stream) if(b.Count>0)pending.Enqueue(b.Dequeue());
   if(definition.Waves.Count>1) Player.m_localPlayer?.Message(MessageHud.MessageType.Center,$"Wave {group} of {definition.Waves.Count}");
   Debug.Log($"[Valheim Endgame] Group {group}; queued={pending.Count}; cap={definition.MaxAlive}"); nextSpawn=Time.time+definition.GroupDelay; Save(); return;
  }
  if(alive.Count>=definition.MaxAlive)return;
  // Peek leaves the entry queued in case this spawn is deferred; bosses use the room's boss point
  // when one exists, otherwise the points rotate.
  var next=pending.Peek(); Vector3 position=next.Role=="boss"&&room.TryBossPoint(out var bossPoint)?bossPoint:points[spawnIndex++%points.Length];
  // Waits half a second if any living character stands within 2 units of the chosen point.
  if(Character.GetAllCharacters().Any(c=>!c.IsDead()&&Vector3.Distance(c.transform.position,position)<2f)){nextSpawn=Time.time+0.5f;return;}
  var prefab=ZNetScene.instance.GetPrefab(next.Prefab);var spawned=UnityEngine.Object.Instantiate(prefab,position,Quaternion.identity);
  var target=spawned.GetComponent<Character>();var view=spawned.GetComponent<ZNetView>();view.GetZDO().Set("VE_Encounter",room.RunId);
  string identity=EncounterIdentity.AssignObject(view.GetZDO()); alive.Add(identity);creatureRecords.Add(identity,view.GetZDO().m_uid); ConfigureCreature(target);
  SlsIntegration.Apply(target,next,effects,room.SavedData.GetVec3("VE_ExteriorPosition",room.ReturnPoint.position),false);
  if(effects.ShamanShields) EncounterShield.Give(target);
  // The entry leaves the queue only after the creature has been spawned and registered.
  pending.Dequeue();nextSpawn=Time.time+definition.SpawnInterval;Save();
 }
 /// <summary>
 /// Setting stopped first makes every later Save a no-op.
 /// </summary>
 void Complete(){stopped=true;room.Finished(true);Player.m_localPlayer?.Message(MessageHud.MessageType.Center,definition.EndMessage);}
 [HarmonyPatch(typeof(SpawnAbility),"Setup"),HarmonyPrefix] static void KeepSummonsOnRoomFloor(SpawnAbility __instance,Character owner)
 {
  if(owner==null||string.IsNullOrEmpty(owner.GetComponent<ZNetView>()?.GetZDO()?.GetString("VE_Encounter","")))return;
  // Summons cast by encounter creatures inside a loaded room get a height margin of 2.
  if(RoomRun.Loaded.Any(r=>r.Contains(owner.transform.position)))__instance.m_getSolidHeightMargin=2;
 }
 /// <summary>
 /// Captures the room the living local player is in before death is processed; the postfix records
 /// a death only if the player actually ended up dead.
 /// </summary>
 [HarmonyPatch(typeof(Player),nameof(Player.OnDeath)),HarmonyPrefix] static void BeforePlayerDeath(Player __instance,out RoomRun __state)=>__state=__instance==Player.m_localPlayer&&!__instance.IsDead()?RoomRun.Loaded.FirstOrDefault(r=>r.Contains(__instance.transform.position)):null;
 [HarmonyPatch(typeof(Player),nameof(Player.OnDeath)),HarmonyPostfix] static void AfterPlayerDeath(Player __instance,RoomRun __state){if(__state!=null&&__instance.IsDead())__state.RecordDeath(__instance);}
}
public sealed class EncounterShield : MonoBehaviour
{
 const string ExpiryKey="VE_ShieldExpiry";const string BrokenKey="VE_ShieldBroken";
 /// <summary>
 /// Hash of the shaman shield status effect, used both to look it up and to apply it.
 /// </summary>
 static readonly int ShieldHash=StringExtensionMethods.GetStableHashCode("GoblinShaman_shield");
 Character creature; ZNetView view; bool restored; StatusEffect shield;
 internal static void Give(Character target)
 {
  var view=target.GetComponent<ZNetView>();if(view==null||!view.IsValid())return;
  // The expiry is written once, by the owner, as network time plus the effect's duration; later
  // calls only ensure the component exists.
  if(view.GetZDO().GetLong(ExpiryKey,0)==0)
  {
   if(!view.IsOwner())return;
   var asset=ObjectDB.instance.GetStatusEffect(ShieldHash);if(asset==null)throw new InvalidOperationException("GoblinShaman_shield is unavailable.");
   view.GetZDO().Set(ExpiryKey,(ZNet.instance.GetTime().AddSeconds(asset.m_ttl)).Ticks);
  }
  if(target.GetComponent<EncounterShield>()==null)target.gameObject.AddComponent<EncounterShield>();
 }
 [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.Start)),HarmonyPostfix]static void RestoreHumanoid(Humanoid __instance)=>Restore(__instance);
 [HarmonyPatch(typeof(Character),nameof(Character.Start)),HarmonyPostfix]static void Restore(Character __instance)
 {
  // A creature whose record already has an expiry gets its shield component back on Start.
  var data=__instance.GetComponent<ZNetView>()?.GetZDO();if(data!=null&&data.GetLong(ExpiryKey,0)!=0)Give(__instance);
 }
 void Awake(){creature=GetComponent<Character>();view=GetComponent<ZNetView>();}
 void Update()
 {
  // Non-owners do nothing, and restored is reset so the shield is reapplied if ownership returns.
  if(view==null||!view.IsValid()||!view.IsOwner()){restored=false;return;}
  var data=view.GetZDO();if(data.GetBool(BrokenKey))return;
  // Stops once the shield is marked broken or its saved expiry has passed.
  double remaining=TimeSpan.FromTicks(data.GetLong(ExpiryKey,0)-ZNet.instance.GetTime().Ticks).TotalSeconds;if(remaining<=0)return;
  if(!restored)
  {
   shield=(creature.GetSEMan().GetStatusEffect(ShieldHash)??creature.GetSEMan().AddStatusEffect(ShieldHash,false))!;
   // The duration is set to the time left, so an expiry 30 seconds ahead gives a TTL of 30 with
   // its timer reset to zero.
   if(shield==null)throw new InvalidOperationException("Could not apply shaman shield.");shield.m_ttl=(float)remaining;shield.m_time=0f;
   if(shield is SE_Shield h)h.m_damage=data.GetFloat("VE_ShieldDamage",0);restored=true;
  }
  // A missing status effect is recorded as broken so it stays gone; otherwise the absorbed damage
  // is saved every frame.
  if(!creature.GetSEMan().HaveStatusEffect(ShieldHash))data.Set(BrokenKey,true);
  else if(shield is SE_Shield saved)data.Set("VE_ShieldDamage",saved.m_damage);
 }
}
