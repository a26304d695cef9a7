/*
 * Reports encounter kills and object destructions to the room that spawned them, and runs a
 * server-held quest ledger that clients reach over one RPC. Harmony patches on Character.OnDeath
 * and Destructible.Destroy read encounter tags from a ZDO this peer owns and queue (id, run)
 * pairs. Flush hands each pair to the loaded room, or settles it directly when this peer owns the
 * room record. Complete marks an id done on the room ZDO. QuestService binds lazily to the current
 * world, loads the YAML ledger on the server, and changes it only through Commit. Clients send
 * actions; the server's Handle answers, and Apply acts on the reply, confirming reward deliveries
 * with "ack".
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using static ValheimEndgame.Yaml;
using YamlDotNet.Serialization;

namespace ValheimEndgame
{
    [HarmonyPatch]
    internal static class EncounterReports
    {
        internal const string Rpc = "VE_EncounterReport";
        /// <summary>
        /// An entry under this prefix plus an id on the room ZDO sends that id's completion to the
        /// named objective rather than to the creature tally.
        /// </summary>
        internal const string ObjectiveKey = "VE_ObjectObjective_";
        /// <summary>
        /// A per-id flag on the room ZDO, set only after a completion was counted, so a repeated
        /// report cannot count twice.
        /// </summary>
        private const string DoneKey = "VE_ObjectDone_";
        /// <summary>
        /// Reports not yet confirmed, as (creature id, run id); being a set, the same death
        /// reported twice is queued once.
        /// </summary>
        private static readonly HashSet<(string Id,string Run)> pending=new HashSet<(string,string)>();
        /// <summary>
        /// Unscaled time before which Flush does nothing, so queued reports are retried at most
        /// once a second.
        /// </summary>
        private static float nextRetry;

        internal static void Clear() { pending.Clear(); nextRetry=0; }

        // Creature observers are owned by whichever live peer owns the creature.
        [HarmonyTargetMethods]
        static IEnumerable<System.Reflection.MethodBase> CompletionMethods() {
            // Both originals are patched with the same prefix and postfix, so a destroyed object
            // is reported exactly like a dead creature.
            yield return AccessTools.Method(typeof(Character),"OnDeath");
            yield return AccessTools.Method(typeof(Destructible),"Destroy");
        }
        [HarmonyPrefix]
        static void BeforeCompletion(Component __instance,out (string,string) __state) {
            var view=__instance.GetComponent<ZNetView>();
            var zdo=view!=null && view.IsValid() && view.IsOwner()?view.GetZDO():null;
            // Characters for which FrozenHorde.Frozen is true are not reported.
            if(__instance is Character && zdo!=null && FrozenHorde.Frozen(zdo)) zdo=null;
            // An empty pair tells the postfix there is nothing to report.
            __state=zdo==null ? ("","") : (zdo.GetString("VE_EncounterCreature",""),zdo.GetString("VE_Encounter",""));
        }
        [HarmonyPostfix]
        static void AfterCompletion((string,string) __state)
        {
            if(string.IsNullOrEmpty(__state.Item1) || string.IsNullOrEmpty(__state.Item2)) return;
            // Resetting nextRetry makes the new report go out now instead of waiting for the
            // one-second gate.
            pending.Add(__state); nextRetry=0; Flush();
        }

        internal static void Flush()
        {
            if(pending.Count==0 || ZNet.instance==null || Time.unscaledTime<nextRetry) return;
            nextRetry=Time.unscaledTime+1;
            // A snapshot is iterated because entries are removed inside the loop.
            foreach(var item in pending.ToArray()){
                // If the room record cannot be found, the entry stays queued and is tried again on
                // a later Flush.
                var owner=EncounterIdentity.Owner(item.Run); if(owner==null) continue;
                var state=(RoomState)owner.GetInt("VE_Room_State",0);
                // Once the room is complete or later, or this id is already marked done, a report
                // can no longer count, so it is dropped instead of retried.
                if(state==RoomState.Complete || state==RoomState.Failed || state==RoomState.Recovery ||
                   state==RoomState.Closing || owner.GetBool(DoneKey+item.Id)){ pending.Remove(item); continue; }
                // A sent report stays in pending; it leaves only when a later Flush finds the done
                // flag or a closed room state, so reports repeat each second until they are
                // counted.
                var loaded=RoomRun.Loaded.FirstOrDefault(room=>room.NetworkId==owner.m_uid);
                if(loaded!=null) loaded.SendReport(item.Id,item.Run);
                else if(owner.GetOwner()==ZNet.GetUID()) Complete(owner,item.Id,item.Run,null);
            }
        }

        private static bool Active(ZDO owner,string run)
        {
            // True only for the same run while the room is Starting or Active.
            return owner.GetString("VE_Room_RunId","")==run &&
                ((RoomState)owner.GetInt("VE_Room_State",0)==RoomState.Starting ||
                 (RoomState)owner.GetInt("VE_Room_State",0)==RoomState.Active);
        }
        internal static void Complete(ZDO owner,string id,string run,EncounterRunner encounter)
        {
            // This is idempotent. An empty id, a run that no longer matches, a room that is
            // neither Starting nor Active, or an id already done changes nothing.
            if(id.Length==0 || !Active(owner,run) || owner.GetBool(DoneKey+id,false)) return;
            // The objective path takes priority; then a live runner; then direct edits to the
            // stored progress.
            var objective=owner.GetString(ObjectiveKey+id);
            if(objective.Length!=0){
                // A refused objective leaves the done flag unset, so a later report can try again.
                if(!RoomRun.CompleteObjective(owner,run,objective)) return;
            } else if(encounter!=null){
                if(!encounter.Died(id)) return;
            } else {
                var text=owner.GetString("VE_Room_Progress","");
                if(text.Length==0) return;
                var progress=EncounterRunner.ReadProgress(text);
                // The id must still be in the Alive set; Remove returns false when it is absent,
                // which stops a second count.
                if(progress.RunId!=run || !progress.Alive.Remove(id)) return;
                // The edited progress is written back as YAML on the same ZDO.
                owner.Set("VE_Room_Progress",Yaml.Writer.Serialize(progress));
            }
            // Set last, so the flag means that one of the three paths succeeded.
            owner.Set(DoneKey+id,true);
        }
    }

    /// <summary>
    /// One player's reward for one finished encounter; Items holds the reward inventory as a Base64
    /// ZPackage.
    /// </summary>
    public sealed class EncounterReward
    {
        public string Run {get;set;}="";
        public int Tier {get;set;}
        public int Height {get;set;}
        public long CompletedAt {get;set;}
        public string Items {get;set;}="";
        public bool Collected {get;set;}
        /// <summary>
        /// Derived, so kept out of the YAML file.
        /// </summary>
        [YamlIgnore]
        public bool Valid => Guid.TryParseExact(Run,"N",out _) && Tier>=1 && Tier<=15 && Height>=8 && Height<=1250 && CompletedAt>0 && CompletedAt<=DateTime.MaxValue.Ticks && !string.IsNullOrEmpty(Items);
        internal static string Save(Inventory inventory)
        {
            var package=new ZPackage(); inventory.Save(package);
            return Convert.ToBase64String(package.GetArray());
        }
        internal Inventory Load()
        {
            if(!Valid) throw new InvalidOperationException("Invalid saved encounter reward.");
            // Load throws for an invalid record; the inventory is 8 columns wide and Height rows
            // tall before compacting.
            var inventory=new Inventory($"Tier {Tier} encounter rewards",null,8,Height);
            inventory.Load(new ZPackage(Convert.FromBase64String(Items))); Compact(inventory); return inventory;
        }
        /// <summary>
        /// Packs items row by row into 8 columns; for 10 items the first 8 fill row 0, the last two
        /// go to (0,1) and (1,1), and the height becomes (10+7)/8 = 2; with no items the height is
        /// 1.
        /// </summary>
        internal static void Compact(Inventory inventory)
        {
            var items=inventory.GetAllItemsInGridOrder();
            for(int i=0;i<items.Count;i++) items[i].m_gridPos=new Vector2i(i%8,i/8);
            inventory.SetHeight(Math.Max(1,(items.Count+7)/8));
        }
    }

    internal sealed class QuestService : MonoBehaviour
    {
        /// <summary>
        /// Copies sets and lists so the reply does not share objects with the ledger; reward copies
        /// leave out Items and Collected, so item payloads go out only as EncounterDelivery.
        /// </summary>
        static QuestPlayer PlayerSnapshot(QuestPlayer player)=>new QuestPlayer{Id=player.Id,Account=player.Account,
            Completed=new HashSet<int>(player.Completed),Claims=player.Claims.ToList(),
            EncounterRewards=player.EncounterRewards.Select(reward=>new EncounterReward{Run=reward.Run,Tier=reward.Tier,Height=reward.Height,CompletedAt=reward.CompletedAt}).ToList()};

        /// <summary>
        /// Server only. A run already in RewardedRuns returns true without rolling, so repeated
        /// calls give no extra rewards.
        /// </summary>
        internal bool RecordEncounterRewards(ZDO record,string run,IEnumerable<EncounterMember> members)
        {
            if(!Ready() || !network.IsServer()) return false;
            if(data.RewardedRuns.Contains(run)) return true;
            var definition=CompatibleReader.Deserialize<EncounterDefinition>(record.GetString("VE_Room_Definition",""));
            var effects=CompatibleReader.Deserialize<TabletEffects>(record.GetString("VE_Room_Effects",""));
            var events=EncounterEvents.Read(record);
            // Each member gets an independent roll of the same definition, tablet bonus and
            // events.
            var allocations=members.ToDictionary(m=>m.Id,m=>{
                var items=RewardItems.Roll(definition.Rewards,definition.Tier,effects.LootBonusPercent,record,events);
                return new EncounterReward{Run=run,Tier=definition.Tier,Height=items.GetHeight(),CompletedAt=DateTime.UtcNow.Ticks,Items=EncounterReward.Save(items)};
            });
            // Every member's reward and the run's rewarded mark are saved in one commit, so either
            // all are stored or none.
            return Commit(candidate=>{ foreach(var item in allocations) candidate.Player(item.Key).EncounterRewards.Add(item.Value); candidate.RewardedRuns.Add(run); });
        }
        /// <summary>
        /// Does nothing while a request is in flight; a reward already held locally opens without
        /// asking the server.
        /// </summary>
        internal void ClaimEncounter(string run)
        {
            if(Pending) return; if(EncounterRewardCollection.Has(world,run)) EncounterRewardCollection.Open(world,run); else Send("encounter",0,run);
        }
        /// <summary>
        /// Server-listed rewards not yet collected locally, plus locally pending ones, one per run
        /// (the first wins, so the server entry is kept), oldest first.
        /// </summary>
        internal IEnumerable<EncounterReward> EncounterRewards=>Progress.EncounterRewards.Where(reward=>!EncounterRewardCollection.Collected(world,reward.Run)).Concat(EncounterRewardCollection.Pending(world)).GroupBy(reward=>reward.Run).Select(group=>group.First()).OrderBy(reward=>reward.CompletedAt);
        private void HandleEncounter(QuestPlayer progress,string run,QuestReply reply)
        {
            // The reward stays in the ledger; it is removed only when a cleanup request names its
            // run.
            var reward=progress.EncounterRewards.FirstOrDefault(r=>r.Run==run);
            if(reward==null){ reply.Message="This encounter reward is unavailable or already claimed."; return; }
            reply.EncounterDelivery=reward;
        }
        internal void ReconcilePlayerData(PlayerCleanupRequest request)
        {
            Send("cleanup",0,QuestCatalog.Serializer.Serialize(request));
        }
        /// <summary>
        /// Runs on the server for the "cleanup" action; an invalid request throws, and
        /// ReceiveRequest logs it and sends no reply.
        /// </summary>
        private PlayerCleanupReply ReconcilePlayerData(QuestPlayer player,string text)
        {
            var request=QuestCatalog.Deserializer.Deserialize<PlayerCleanupRequest>(text);
            // Rejects the whole request when the token is not an N-format Guid, a list is null,
            // the lists hold over 64 entries together, a run is not a Guid, or a death token is
            // not "world:" or "legacy:" followed by a Guid.
            if(request==null || !Guid.TryParseExact(request.Token,"N",out _) || request.Rewards==null || request.Deaths==null ||
               request.Rewards.Count+request.Deaths.Count>64 ||
               request.Rewards.Any(run=>!Guid.TryParseExact(run,"N",out _)) ||
               request.Deaths.Any(token=>token==null || (!token.StartsWith("world:",StringComparison.Ordinal) && !token.StartsWith("legacy:",StringComparison.Ordinal)) ||
                                          !Guid.TryParseExact(token.Substring(token.IndexOf(':')+1),"N",out _)))
                throw new InvalidOperationException("Invalid player cleanup request.");
            var reply=new PlayerCleanupReply{Token=request.Token};
            var rewards=new HashSet<string>(request.Rewards,StringComparer.Ordinal);
            // Nothing to remove counts as success; if the commit fails, Rewards is left unset.
            // Only runs the server recorded as rewarded are confirmed.
            if(!player.EncounterRewards.Any(reward=>rewards.Contains(reward.Run)) ||
               Commit(candidate=>candidate.Player(player.Id).EncounterRewards.RemoveAll(reward=>rewards.Contains(reward.Run))))
                reply.Rewards=request.Rewards.Where(run=>data.RewardedRuns.Contains(run)).ToList();
            reply.Deaths=request.Deaths.Where(token=>{
                var run=token.Substring(token.IndexOf(':')+1);
                // "world:" tokens need only CanRetireDeath; "legacy:" tokens also need their run
                // to be rewarded.
                return (token.StartsWith("world:",StringComparison.Ordinal) || data.RewardedRuns.Contains(run)) && PlayerDataCleanup.CanRetireDeath(run);
            }).ToList();
            return reply;
        }
        internal static QuestService Instance {get;private set;}
        internal static event Action Changed;
        /// <summary>
        /// True while the timeout coroutine runs, meaning a request is awaiting its reply.
        /// </summary>
        internal bool Pending=>requestTimeout!=null;
        internal long World=>world;
        private const string Rpc="TierQuests";
        private Jotunn.Entities.CustomRPC rpc;
        /// <summary>
        /// The ZNet instance and world id the cached state belongs to; Ready rebinds when either
        /// changes.
        /// </summary>
        private ZNet network; private long world; private bool ready;
        private string path=""; private string failure=""; private bool itemsChecked;
        /// <summary>
        /// Last request time per sender, for throttling.
        /// </summary>
        private readonly Dictionary<long,float> rateLimits=new Dictionary<long,float>();
        private Coroutine requestTimeout;
        private Player local;
        internal QuestCatalog Catalog {get;private set;}=new QuestCatalog();
        internal QuestPlayer Progress {get;private set;}=new QuestPlayer();
        internal string Status {get;private set;}="Loading quests…";
        /// <summary>
        /// The ledger; it is loaded only on the server.
        /// </summary>
        private QuestData data=new QuestData();

        private void Awake()
        {
            Instance=this;
            // One RPC carries both directions: requests go to ReceiveRequest, replies to
            // ReceiveReply.
            rpc=NetworkManager.Instance.AddRPC(Rpc,ReceiveRequest,ReceiveReply);
            ItemManager.OnItemsRegistered+=ValidateServerItems;
            PrefabManager.OnPrefabsRegistered+=ValidateServerItems;
        }

        private bool Ready()
        {
            var current=ZNet.instance;
            if(current==null || current.GetWorld()==null) return false;
            long currentWorld=current.GetWorldUID();
            // Same session and world: returns the cached result without reloading.
            if(network==current && world==currentWorld) return ready;

            ResetWorld();
            network=current; world=currentWorld;
            // One ledger file per world id.
            path=Path.Combine(BepInEx.Paths.BepInExRootPath,"data","ValheimEndgame",$"quests-{world}.yaml");
            try {
                if(current.IsServer()) {
                    data=QuestData.Load(path);
                    // A bad catalog is not fatal: ready stays true, but failure blocks new claims
                    // and is shown in replies.
                    try { Catalog=QuestCatalog.Read(Path.Combine(BepInEx.Paths.ConfigPath,"ValheimEndgame")); }
                    catch(Exception error) { failure="Quest configuration unavailable. Check the server log."; Debug.LogError("[Valheim Endgame] "+error); }
                }
                ready=true;
            } catch(Exception error) {
                // A ledger load failure leaves ready false, so every server action is refused in
                // this world.
                Status="Quest progress unavailable. Check the server log.";
                Debug.LogError("[Valheim Endgame] "+error);
            }
            // Listeners are told after every rebind, whether or not it succeeded.
            Changed?.Invoke(); return ready;
        }

        [HarmonyPatch(typeof(ZNet),"Awake"),HarmonyPostfix]
        private static void EnterWorld()=>Instance?.Ready();

        [HarmonyPatch(typeof(ZNet),"OnDestroy"),HarmonyPrefix]
        private static void LeaveWorld()
        {
            // Runs before ZNet is torn down, so no state from one world carries into the next.
            PlayerDataCleanup.ClearSavedRuns();
            Instance?.ResetWorld(); Changed?.Invoke();
        }

        [HarmonyPatch(typeof(Game),"SpawnPlayer"),HarmonyPostfix]
        private static void PlayerSpawned(Player __result)=>Instance?.RequestForPlayer(__result);

        [HarmonyPatch(typeof(Player),"SetIntro"),HarmonyPostfix]
        private static void IntroChanged(Player __instance,bool intro){if(!intro)Instance?.RequestForPlayer(__instance);}

        private void RequestForPlayer(Player player)
        {
            // Only the local player, out of the intro, once per Player object, so a spawn followed
            // by the intro end asks once.
            if(player==null || player!=Player.m_localPlayer || player.InIntro() || !Ready() || player==local) return;
            local=player; Request();
        }

        private void ValidateServerItems()
        {
            if(!Ready()) return;
            // Checked once per world, on the server, after the scene and ObjectDB exist; Handle
            // refuses new claims until itemsChecked is set.
            if(network.IsServer() && !itemsChecked && ZNetScene.instance!=null && ObjectDB.instance!=null) {
                Catalog.ValidateItems(true); itemsChecked=true;
            }
        }

        private void ResetWorld()
        {
            PlayerDataCleanup.Reset();
            CancelRequestTimeout();
            network=null; world=0; path=""; ready=false; itemsChecked=false; local=null;
            data=new QuestData(); Catalog=new QuestCatalog(); Progress=new QuestPlayer(); rateLimits.Clear(); failure=""; Status="Loading quests…";
        }

        private void CancelRequestTimeout()
        {
            if(requestTimeout!=null) StopCoroutine(requestTimeout);
            requestTimeout=null;
        }
        private IEnumerator RequestTimedOut()
        {
            // Real-time wait, so a paused game still times out after 10 seconds.
            yield return new WaitForSecondsRealtime(10f);
            // Clearing the handle makes Pending false again.
            requestTimeout=null;
            Status="Request timed out. Reopen the shop or try again.";
            Changed?.Invoke();
        }

        internal bool RecordCompletion(IEnumerable<EncounterMember> members,int tier)
        {
            // Server only; tiers outside 1 to 15 are refused.
            if(!Ready() || !network.IsServer() || tier<1 || tier>15) return false;
            var ids=members.Select(m=>m.Id).Distinct().ToArray();
            // If every member already has the tier, returns true without writing the file.
            if(ids.All(id=>data.Players.Any(p=>p.Id==id && p.Completed.Contains(tier)))) return true;

            return Commit(candidate=>{
                foreach(var id in ids) candidate.Player(id).Completed.Add(tier);
            });
        }

        private bool Commit(Action<QuestData> update)
        {
            try {
                // Changes a copy and saves it first; the live ledger is swapped in only after the
                // save succeeds, so a failed write leaves data unchanged and returns false.
                var candidate=data.Copy(); update(candidate); candidate.Save(path);
                data=candidate; return true;
            } catch(Exception error) { Debug.LogError("[Valheim Endgame] Quest ledger write failed: "+error); return false; }
        }

        internal void Request() { Send("status",0,""); }
        internal void Claim(int tier) { if(!Pending) Send("claim",tier,""); }
        internal void SetProgress(int tier) { Send("setProgress",tier,""); }

        private void Send(string action,int tier,string transaction)
        {
            if(!Ready() || Player.m_localPlayer==null || ZRoutedRpc.instance==null) return;
            // Each send restarts the 10-second timeout and clears the old status.
            CancelRequestTimeout(); requestTimeout=StartCoroutine(RequestTimedOut()); Status=""; Changed?.Invoke();
            if(network.IsServer()) {
                // On a host the request is handled in process as account "local" with admin
                // rights, and the reply is applied directly.
                Apply(Handle(Player.m_localPlayer.GetPlayerID(),"local",true,action,tier,transaction)); return;
            }
            // Written as action, tier, transaction, the same order ReceiveRequest reads them.
            var package=new ZPackage(); package.Write(action); package.Write(tier); package.Write(transaction);
            rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(),package);
        }

        private QuestReply Handle(long id,string account,bool admin,string action,int tier,string transaction)
        {
            ValidateServerItems();
            var reply=new QuestReply{World=world,Catalog=QuestCatalog.Serializer.Serialize(Catalog)};
            var existing=data.Players.FirstOrDefault(p=>p.Id==id);
            // The first request binds a character id to an account; a later request from another
            // account is refused.
            if(existing!=null && existing.Account.Length>0 && existing.Account!=account) {
                reply.Message="Character identity belongs to a different account."; return reply;
            }
            if((existing==null || existing.Account.Length==0) && !Commit(candidate=>candidate.Player(id).Account=account)) {
                reply.Message="Could not save quest progress. Try again."; return reply;
            }
            var progress=data.Player(id);
            if(action=="cleanup") {
                reply.Cleanup=ReconcilePlayerData(progress,transaction);
                reply.Player=PlayerSnapshot(data.Player(id)); return reply;
            }
            if(action=="encounter") {
                HandleEncounter(progress,transaction,reply); reply.Player=PlayerSnapshot(data.Player(id)); return reply;
            }
            var claim=progress.Claims.FirstOrDefault(c=>c.Tier==tier);
            if(action=="claim") {
                var quest=Catalog.Find(tier);
                // Checks run in order: tier completed, not yet delivered, resend an open claim
                // with its old transaction, configuration usable, then create a claim with a new
                // transaction id.
                if(!progress.Completed.Contains(tier)) reply.Message="Complete this tier before claiming its reward.";
                else if(claim?.Delivered==true) reply.Message="Reward already claimed.";
                else if(claim!=null) reply.Delivery=claim;
                else if(!itemsChecked || quest==null || quest.Error.Length!=0 || failure.Length!=0) reply.Message="This tier's reward is unavailable. Check the server configuration.";
                else if(Commit(candidate=>candidate.Player(id).Claims.Add(new QuestClaim{Tier=tier,Transaction=Guid.NewGuid().ToString("N"),Rewards=quest.Rewards})))
                    reply.Delivery=data.Player(id).Claims.Single(c=>c.Tier==tier);
                else reply.Message="Could not save the claim. Try again.";
            }
            else if(action=="setProgress") {
                if(!admin) reply.Message="Only an admin can set Endgame progress.";
                else if(tier<0 || tier>15) reply.Message="Progress tier must be 0–15.";
                else if(Commit(candidate=>{ var target=candidate.Player(id); target.Completed=new HashSet<int>(Enumerable.Range(1,tier)); target.Claims.RemoveAll(c=>c.Tier>tier); }))
                    reply.Message=$"Progress tier set to {tier}.";
                else reply.Message="Could not save progress. Try again.";
            }
            else if(action=="ack") {
                // The receipt must carry the claim's transaction; acknowledging an already
                // delivered claim succeeds without a message.
                if(claim==null || claim.Transaction!=transaction) reply.Message="Unknown reward receipt.";
                else if(!claim.Delivered && !Commit(candidate=>candidate.Player(id).Claims.Single(c=>c.Tier==tier).Delivered=true))
                    reply.Message="Receipt saved on your character. Retry to confirm it with the server.";
            }
            else if(action=="status") reply.Delivery=progress.Claims.FirstOrDefault(c=>!c.Delivered);
            else reply.Message="Unknown quest request.";
            reply.Player=PlayerSnapshot(data.Player(id));
            // The configuration failure is shown only when no other message was set.
            if(reply.Message.Length==0 && failure.Length!=0) reply.Message=failure;
            return reply;
        }

        private IEnumerator ReceiveRequest(long sender,ZPackage package)
        {
            if(!Ready() || !network.IsServer()) yield break;
            var peer=network.GetPeers().FirstOrDefault(p=>p.IsReady() && p.m_uid==sender);
            if(peer==null) yield break;
            // The player id comes from the sender's character ZDO on the server, not from the
            // package.
            long id=ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID,0L)??0L;
            if(id==0) yield break;
            try {
                string action=package.ReadString(); int tier=package.ReadInt(); string transaction=package.ReadString();
                // Requests within 0.2 s of the sender's last are dropped, except acks, so a
                // receipt is never throttled.
                if(action!="ack" && rateLimits.TryGetValue(sender,out float last) && Time.unscaledTime-last<0.2f) yield break;
                rateLimits[sender]=Time.unscaledTime;
                // Transactions are capped at 16 KiB for cleanup and 32 characters otherwise, the
                // length of an N-format Guid.
                if(transaction.Length>(action=="cleanup"?16*1024:32)) yield break;
                var account=peer.m_socket.GetHostName();
                var reply=Handle(id,account,network.IsAdmin(account),action,tier,transaction);
                var response=new ZPackage(); response.Write(QuestCatalog.Serializer.Serialize(reply));
                rpc.SendPackage(sender,response);
            } catch(Exception error) {
                // No reply is sent, so the client's timeout reports the failure.
                Debug.LogWarning("[Valheim Endgame] Quest request rejected: "+error.Message);
            }
        }

        private IEnumerator ReceiveReply(long sender,ZPackage package)
        {
            // Accepts replies only from the server peer.
            if(!Ready() || network.IsServer() || ZRoutedRpc.instance==null || sender!=ZRoutedRpc.instance.GetServerPeerID()) yield break;
            try { Apply(QuestCatalog.Deserializer.Deserialize<QuestReply>(package.ReadString())); }
            catch(Exception error) { CancelRequestTimeout(); Status="Invalid quest response."; Changed?.Invoke(); Debug.LogWarning("[Valheim Endgame] "+error); }
        }

        private void Apply(QuestReply reply)
        {
            var player=Player.m_localPlayer;
            // Replies for a different world are ignored.
            if(player==null || reply.World!=world) return;
            CancelRequestTimeout();
            Status=reply.Message;
            if(reply.Player.Id!=player.GetPlayerID()) { Changed?.Invoke(); return; }
            // -1 when Progress belonged to someone else, so the first load in a session never
            // announces a tier.
            int previous=Progress.Id==player.GetPlayerID()?Progress.ProgressTier():-1;
            // The client replaces its catalog with the server's copy and checks its items without
            // the server-side flag.
            Catalog=QuestCatalog.Load(reply.Catalog); Catalog.ValidateItems(false); Progress=reply.Player;
            if(reply.Cleanup!=null) PlayerDataCleanup.Apply(player,world,reply.Cleanup);
            Changed?.Invoke();
            if(previous>=0 && Progress.ProgressTier()>previous && Status.Length==0)
                player.Message(MessageHud.MessageType.Center,$"Progress tier {Progress.ProgressTier()}. Dungeon Master tablets: {TabletProgression.Describe(Progress.ProgressTier())}.");
            if(reply.EncounterDelivery!=null) {
                try {
                    EncounterRewardCollection.Receive(player,world,reply.EncounterDelivery);
                    EncounterRewardCollection.Open(world,reply.EncounterDelivery.Run);
                } catch(Exception error) { Status=error.Message; Changed?.Invoke(); player.Message(MessageHud.MessageType.Center,Status); }
            }
            if(reply.Delivery!=null) {
                // The ack is sent only after Deliver succeeds; if it throws, the claim stays
                // undelivered on the server and a later status request sends it again.
                try { QuestDelivery.Deliver(player,world,reply.Delivery); Send("ack",reply.Delivery.Tier,reply.Delivery.Transaction); }
                catch(Exception error) { Status=error.Message; Changed?.Invoke(); player.Message(MessageHud.MessageType.Center,Status); }
            } else if(Status.Length>0) player.Message(MessageHud.MessageType.Center,Status);
        }

        private void OnDestroy()
        {
            // Unhooks the registration events that Awake subscribed to.
            ItemManager.OnItemsRegistered-=ValidateServerItems;
            PrefabManager.OnPrefabsRegistered-=ValidateServerItems;
            CancelRequestTimeout();
            if(Instance==this)Instance=null;
        }
    }
}
