/*
 * Builds the Uber boss prefabs at startup and reports which Uber bosses exist and whether each can
 * be fought. Register reads an embedded asset bundle, clones its effect and weapon prefabs under a
 * hidden inactive holder, and rewires references between those clones by reflection. It then
 * attaches behaviour components by prefab name and registers the clones with Jotunn, before
 * cloning vanilla creatures into roots, summons and bosses that carry those registered weapons.
 * Sources remembers which vanilla prefab each root or summon came from. LocalVisual spawns
 * registered effects as local, non-networked objects, and UberBossCatalog checks each boss against
 * the room and creature configuration.
 */
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class UberBossAssets
    {
        internal const string EikthyrName="VE_UberEikthyr",ElderName="VE_UberElder",RootName="VE_Elder_Root",StaffRootName="VE_Elder_StaffRoot",NestName="VE_Elder_ProtectiveNest",PileName="VE_Bonemass_ProtectivePile",BlobName="VE_Bonemass_Blob",OozerName="VE_Bonemass_Oozer",DrakeName="VE_Moder_Drake",FrostShockwaveName="VE_FrostShockwave",BonemassName="VE_UberBonemass",ModerName="VE_UberModer",YagluthName="VE_UberYagluth",QueenName="VE_UberQueen",VampiricTickName="VE_VampiricTick",AcidPoolName="VE_AcidPool",UndermineName="VE_Undermine",HiveNestName="VE_HiveNest",LarvaName="VE_Legion_Larva",LegionSeekerName="VE_Legion_Seeker",FaderName="VE_UberFader",CrossName="VE_Fader_ProtectiveCross",CharredWarriorName="VE_Fader_Charred",CharredArcherName="VE_Fader_CharredArcher";
        /// <summary>
        /// Filled by RegisterRoot and RegisterSummon (and so by RegisterHealer), keyed by the new
        /// prefab name with the vanilla source name as value; boss prefabs are not recorded here.
        /// </summary>
        internal static readonly Dictionary<string,string>Sources=new Dictionary<string,string>();
        /// <summary>
        /// Each name must exist as a GameObject in the bundle, or Register throws and names the
        /// missing prefab.
        /// </summary>
        static readonly string[]PrefabNames={"VE_fx_LightningStrike","VE_fx_LightningVortex","VE_LightningMeteor","VE_StompLine","VE_Vortex","VE_LightningMeteors","VE_fx_GroundSpike","VE_Shockwave","VE_RootSpawn","VE_StaffRootSpawn","VE_Elder_ProtectiveNest","VE_Bonemass_ProtectivePile","VE_HealerCall","VE_BlobBurst","VE_BlobThrow","VE_FrostNova","VE_FrostShard","VE_ShardRain","VE_FrostCircle","VE_BreathField","VE_AirBreathField","VE_FrostShockwave","VE_AcidPool","VE_AcidSpit","VE_PiercedFootBurst","VE_ThornSpike","VE_ThornFrenzy","VE_UndermineBurst","VE_Undermine","VE_EnervationRing","VE_HiveNest","VE_Fader_ProtectiveCross","VE_LavaRing","VE_FissureSpawn"};
        /// <summary>
        /// These weapon arrays are also loaded from the bundle and registered as items, and
        /// RegisterBoss appends them to the matching boss's default items.
        /// </summary>
        static readonly string[]FaderWeapons={"VE_Fader_Fissures","VE_Fader_MeteorStorm","VE_Fader_LavaSpin"};
        static readonly string[]YagluthWeapons={"VE_Yagluth_BeamSweep","VE_Yagluth_PalmSlam"};
        static readonly string[]QueenWeapons={"VE_Queen_Spit","VE_Queen_Pierce"};
        static readonly string[]BonemassWeapons={"VE_Bonemass_CallHealers","VE_Bonemass_Throw"};
        static readonly string[]ModerWeapons={"VE_Moder_Breath","VE_Moder_AirBreath","VE_Moder_Icicles"};
        static readonly string[]EikthyrWeapons={"VE_Eikthyr_StompLine","VE_Eikthyr_Meteors","VE_Eikthyr_Vortex"};
        static readonly string[]ElderWeapons={"VE_Elder_Shockwave","VE_Elder_RootCast","VE_Elder_StaffRoots"};
        internal static void Register()
        {
            // Makes repeated calls cheap: once both the Eikthyr and Elder prefabs are registered,
            // nothing is loaded again.
            if(PrefabManager.Instance.GetPrefab(EikthyrName)!=null&&PrefabManager.Instance.GetPrefab(ElderName)!=null)return;
            using var stream=typeof(Plugin).Assembly.GetManifestResourceStream("ValheimEndgame.uberbosses")??throw new InvalidOperationException("Uber Bosses bundle missing.");
            // The resource stream is copied into a byte array because AssetBundle.LoadFromMemory
            // takes bytes; a null bundle is treated as fatal.
            using var bytes=new System.IO.MemoryStream();stream.CopyTo(bytes);var assets=AssetBundle.LoadFromMemory(bytes.ToArray());if(assets==null)throw new InvalidOperationException("Cannot load Uber Bosses bundle.");
            // Everything that reads from the bundle runs inside this try, and the finally unloads
            // the bundle with false, which frees the bundle but keeps the assets already loaded
            // from it.
            try{
            // Look templates are loaded here, before any boss prefab is created or given its look
            // component.
            EikthyrAscendantLook.LoadTemplates();ModerAscendantLook.LoadTemplates();BonemassAscendantLook.LoadTemplates();QueenAscendantLook.LoadTemplates();FaderAscendantLook.LoadTemplates();YagluthAscendantLook.LoadTemplates();ElderAscendantLook.LoadTemplates();ElderMovementCurse.Register();
            // The tick and larva clones get extra behaviour after registration; summons with no
            // health argument, such as the larva, keep the health of their source.
            RegisterRoot(RootName,"TentaRoot");RegisterRoot(StaffRootName,"staff_greenroots_tentaroot");RegisterHealer(BlobName,"Blob",false);RegisterHealer(OozerName,"BlobElite",true);RegisterSummon(DrakeName,"Hatchling","summon",2500f);var tick=RegisterSummon(VampiricTickName,"Tick","summon",1000f);tick.GetComponent<Humanoid>().m_name="Vampiric Tick";tick.AddComponent<VampiricTick>();RegisterSummon(LarvaName,"SeekerBrood","legion").AddComponent<LegionLarva>();RegisterSummon(LegionSeekerName,"Seeker","legion",5000f);RegisterSummon(CharredWarriorName,"Charred_Melee_Fader","summon",3000f);RegisterSummon(CharredArcherName,"Charred_Archer_Fader","summon",2000f);
            PiercedFoot.Register();
            // Missing plugin or catalog falls back to default settings, so registration still runs
            // with default health values.
            var yaglSettings=Plugin.Instance?.Catalog?.UberYagluth??new YagluthSettings();
            // The holder is inactive, so clones parented under it stay inactive instead of acting
            // as live scene objects, and DontDestroyOnLoad keeps them across scene loads. The
            // clones map is keyed by the bundle original, so references that still point at bundle
            // assets can be redirected to the matching clone.
            Enervation.Register();PrefabManager.Cache.Clear<GameObject>();var bundlePrefabs=new GameObject("VE_UberBossPrefabs");bundlePrefabs.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(bundlePrefabs);var clones=new Dictionary<GameObject,GameObject>();foreach(var name in PrefabNames.Concat(EikthyrWeapons).Concat(ElderWeapons).Concat(BonemassWeapons).Concat(ModerWeapons).Concat(YagluthWeapons).Concat(QueenWeapons).Concat(FaderWeapons)){var original=assets.LoadAsset<GameObject>(name)??throw new InvalidOperationException("Uber Bosses bundle prefab missing: "+name);var clone=UnityEngine.Object.Instantiate(original,bundlePrefabs.transform);clone.name=name;clones[original]=clone;}
            // Remapping runs only after every clone exists, so a reference to any bundle prefab
            // can be resolved. The name checks attach runtime drivers, and the nest, pile, cross
            // and hive get the "nest" kind. Clones with an ItemDrop get their drop prefab pointed
            // at themselves and go in as items, with a failed AddItem being fatal; all other
            // clones are registered as plain prefabs.
            foreach(var pair in clones){var p=pair.Value;RemapBundleReferences(p,clones);p.FixReferences(true);if(p.name=="VE_Vortex"){p.AddComponent<StompLineDriver>();p.transform.Find("Explosion").gameObject.AddComponent<EikthyrVortexSlam>();}else if(p.name=="VE_StompLine"||p.name=="VE_Shockwave"||p.name==FrostShockwaveName||p.name=="VE_AirBreathField"||p.name=="VE_BreathField"){p.AddComponent<StompLineDriver>();}else if(p.name==NestName||p.name==PileName||p.name==CrossName)p.AddComponent<UberBossOwnedObject>().Kind="nest";else if(p.name=="VE_LavaRing")p.AddComponent<StompLineDriver>();else if(p.name=="VE_fx_GroundSpike")p.AddComponent<SpikeRiser>();else if(p.name==HiveNestName){p.AddComponent<UberBossOwnedObject>().Kind="nest";p.AddComponent<HiveNest>();}else if(p.name=="VE_EnervationRing")p.AddComponent<StompLineDriver>();var item=p.GetComponent<ItemDrop>();if(item==null){PrefabManager.Instance.AddPrefab(new CustomPrefab(p,false));}else{item.m_itemData.m_dropPrefab=p;item.m_itemData.m_shared.FixReferences();if(!ItemManager.Instance.AddItem(new CustomItem(p,false)))throw new InvalidOperationException("Could not register Uber boss weapon "+p.name);}}
            var cat=Plugin.Instance?.Catalog;
            var uEik=cat?.UberEikthyr??new EikthyrSettings();var uElder=cat?.UberElder??new ElderSettings();var uBm=cat?.UberBonemass??new BonemassSettings();var uModer=cat?.UberModer??new ModerSettings();var uQ=cat?.UberQueen??new QueenSettings();var uFader=cat?.UberFader??new FaderSettings();
            RegisterBoss(EikthyrName,"Eikthyr","Uber Eikthyr",assets.LoadAsset<RuntimeAnimatorController>(EikthyrName),uEik.Health,EikthyrWeapons,new[]{"Eikthyr_antler","Eikthyr_charge","Eikthyr_stomp"},b=>{b.AddComponent<UberEikthyr>();UseAscendant<EikthyrAscendantLook>(b);});
            RegisterBoss(ElderName,"gd_king","Uber Elder",assets.LoadAsset<RuntimeAnimatorController>(ElderName),uElder.Health,ElderWeapons,new[]{"gd_king_rootspawn","gd_king_stomp"},b=>{b.AddComponent<UberElder>();UseAscendant<ElderAscendantLook>(b);});
            RegisterBoss(BonemassName,"Bonemass","Uber Bonemass",null,uBm.Health,BonemassWeapons,new[]{"bonemass_attack_throw"},b=>{b.AddComponent<UberBonemass>();UseAscendant<BonemassAscendantLook>(b);});
            RegisterBoss(ModerName,"Dragon","Uber Moder",assets.LoadAsset<RuntimeAnimatorController>(ModerName),uModer.Health,ModerWeapons,new[]{"dragon_coldbreath","dragon_taunt"},b=>{b.AddComponent<UberModer>();UseAscendant<ModerAscendantLook>(b);});
            RegisterBoss(YagluthName,"GoblinKing","Uber Yagluth",assets.LoadAsset<RuntimeAnimatorController>(YagluthName),yaglSettings.Health,YagluthWeapons,new[]{"GoblinKing_Beam","GoblinKing_Nova"},b=>{b.AddComponent<UberYagluth>();UseAscendant<YagluthAscendantLook>(b);});
            RegisterBoss(QueenName,"SeekerQueen","Uber Queen",null,uQ.Health,QueenWeapons,new[]{"SeekerQueen_Spit","SeekerQueen_PierceAOE"},b=>{b.AddComponent<UberQueen>();UseAscendant<QueenAscendantLook>(b);});
            RegisterBoss(FaderName,"Fader","Uber Fader",null,uFader.Health,FaderWeapons,new[]{"Fader_Fissure","Fader_Fissure_Intense","Fader_Meteors","Fader_Meteors_Intense","Fader_Spin"},b=>{b.AddComponent<UberFader>();UseAscendant<FaderAscendantLook>(b);});
            UberAdditionalAssets.Register();UberOwnedAttacks.Register();
            }finally{assets.Unload(false);}
        }
        static void UseAscendant<T>(GameObject boss)where T:AscendantLook=>boss.AddComponent<T>();
        /// <summary>
        /// Clones a vanilla creature into an Uber boss: sets its name and health, clears its defeat
        /// key and boss event, swaps weapons, removes loot, and registers it after configure has
        /// added its own components.
        /// </summary>
        static void RegisterBoss(string name,string source,string displayName,RuntimeAnimatorController controller,float health,string[]addedWeapons,string[]replacedWeapons,Action<GameObject>configure)
        {
            var boss=PrefabManager.Instance.CreateClonedPrefab(name,source)??throw new InvalidOperationException("Uber boss source unavailable: "+source);
            var hum=boss.GetComponent<Humanoid>();hum.m_name=displayName;hum.m_health=health;hum.m_defeatSetGlobalKey="";hum.m_bossEvent="";
            // Worked example for Eikthyr: default items named Eikthyr_antler, Eikthyr_charge or
            // Eikthyr_stomp are dropped, any other default items are kept, and the three
            // VE_Eikthyr weapons registered above are appended.
            hum.m_defaultItems=hum.m_defaultItems.Where(item=>!replacedWeapons.Contains(item.name)).Concat(addedWeapons.Select(weapon=>PrefabManager.Instance.GetPrefab(weapon))).ToArray();
            UnityEngine.Object.DestroyImmediate(boss.GetComponent<CharacterDrop>());
            // A null controller (Bonemass, Queen, Fader) keeps the source animators. Otherwise
            // only animators whose own GameObject is active get the bundle controller, including
            // those under inactive parents.
            if(controller!=null)foreach(var animator in boss.GetComponentsInChildren<Animator>(true))if(animator.gameObject.activeSelf)animator.runtimeAnimatorController=controller;
            var ai=boss.GetComponent<MonsterAI>();ai.m_sleeping=false;ai.m_attackPlayerObjects=false;boss.AddComponent<BossShove>();configure(boss);PrefabManager.Instance.AddPrefab(new CustomPrefab(boss,false));
        }
        /// <summary>
        /// Turns a vanilla root creature into an Elder root that belongs to the Boss faction, can
        /// be hit, and attacks often.
        /// </summary>
        static void RegisterRoot(string name,string source)
        {
            var root=PrefabManager.Instance.CreateClonedPrefab(name,source)??throw new InvalidOperationException("Uber Elder root source unavailable: "+source);Sources[name]=source;var h=root.GetComponent<Humanoid>();h.m_faction=Character.Faction.Boss;h.m_tamed=false;
            var character=LayerMask.NameToLayer("character");
            // Children on the character_ghost layer move to the character layer, so every part of
            // the root shares one layer.
            foreach(var child in root.GetComponentsInChildren<Transform>(true))if(child.gameObject.layer==LayerMask.NameToLayer("character_ghost"))child.gameObject.layer=character;
            // Each vanilla weapon is replaced by its own registered clone named by position, for
            // example VE_Elder_Root_Attack0 for the first item.
            h.m_defaultItems=h.m_defaultItems.Select((item,index)=>Weapon(name+"_Attack"+index,item)).ToArray();
            // The AI attack interval is capped at one second: a weapon at 3s drops to 1s, while
            // one at 0.5s keeps 0.5s.
            foreach(var item in h.m_defaultItems){var data=item.GetComponent<ItemDrop>().m_itemData.m_shared;data.m_tamedOnly=false;data.m_aiAttackInterval=Mathf.Min(data.m_aiAttackInterval,1f);}
            UnityEngine.Object.DestroyImmediate(root.GetComponent<CharacterDrop>());var ai=root.GetComponent<MonsterAI>();ai.m_sleeping=false;ai.m_minAttackInterval=0f;ai.m_wakeUpDelayMin=0f;ai.m_wakeUpDelayMax=0f;ai.m_attackPlayerObjects=false;ai.m_enableHuntPlayer=true;
            root.AddComponent<UberBossOwnedObject>().Kind="root";PrefabManager.Instance.AddPrefab(new CustomPrefab(root,false));
        }
        /// <summary>
        /// Healers carry no weapons and do not hunt players. GetComponent&lt;BossHealer&gt; depends
        /// on RegisterSummon adding BossHealer for the Blob and BlobElite sources used here. Oozers
        /// get 3000 health and plain blobs 1000.
        /// </summary>
        static void RegisterHealer(string name,string source,bool oozer)
        {var h=RegisterSummon(name,source,"summon",oozer?3000:1000);var p=h.GetComponent<Humanoid>();p.m_defaultItems=Array.Empty<GameObject>();p.m_randomWeapon=Array.Empty<GameObject>();h.GetComponent<MonsterAI>().m_enableHuntPlayer=false;h.GetComponent<BossHealer>().Oozer=oozer;}
        /// <summary>
        /// Shared clone step for every summon: Boss faction, untamed, no loot, awake AI, and an
        /// UberBossOwnedObject tagged with kind. Returns the registered clone so callers can keep
        /// adding components.
        /// </summary>
        internal static GameObject RegisterSummon(string name,string source,string kind="summon",float?health=null)
        {var clone=PrefabManager.Instance.CreateClonedPrefab(name,source)??throw new InvalidOperationException("Uber boss summon source unavailable: "+source);
            Sources[name]=source;var hum=clone.GetComponent<Humanoid>();if(health.HasValue)hum.m_health=health.Value;hum.m_faction=Character.Faction.Boss;hum.m_tamed=false;hum.m_bossEvent="";UnityEngine.Object.DestroyImmediate(clone.GetComponent<CharacterDrop>());var ai=clone.GetComponent<MonsterAI>();ai.m_sleeping=false;ai.m_attackPlayerObjects=false;clone.AddComponent<UberBossOwnedObject>().Kind=kind;if(source=="Blob"||source=="BlobElite")clone.AddComponent<BossHealer>();PrefabManager.Instance.AddPrefab(new CustomPrefab(clone,false));return clone;}
        /// <summary>
        /// Clones an item under a new name and points its drop prefab and shared name at that clone
        /// before registering it as an item.
        /// </summary>
        internal static GameObject Weapon(string name,GameObject original){var w=PrefabManager.Instance.CreateClonedPrefab(name,original);var item=w.GetComponent<ItemDrop>();item.m_itemData.m_dropPrefab=w;item.m_itemData.m_shared.m_name=name;ItemManager.Instance.AddItem(new CustomItem(w,false));return w;}

        /// <summary>
        /// Walks every MonoBehaviour on the clone and its children, including inactive ones. Remap
        /// rewrites, by reflection, instance fields that hold bundle originals so they hold the
        /// matching clones.
        /// </summary>
        static void RemapBundleReferences(GameObject clone,Dictionary<GameObject,GameObject>clones){foreach(var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))Remap(behaviour,clones,0);}        static void Remap(object target,Dictionary<GameObject,GameObject>clones,int depth)
        {
            // The depth cap stops the walk after nine nested levels, which also ends loops between
            // objects that refer to each other.
            if(target==null||depth>8)return;
            foreach(var field in target.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
            {
                if(field.IsStatic||field.IsLiteral)continue;
                var type=field.FieldType;var value=field.GetValue(target);if(value==null)continue;
                // A single GameObject field is swapped only when it is a known bundle original;
                // other prefabs are left as they are.
                if(type==typeof(GameObject)){if(clones.TryGetValue((GameObject)value,out var remap))field.SetValue(target,remap);continue;}
                // Arrays and lists are changed in place, entry by entry, so the container the
                // component holds stays the same object.
                if(type==typeof(GameObject[])){var list=(GameObject[])value;for(var i=0;i<list.Length;i++)if(list[i]!=null&&clones.TryGetValue(list[i],out var remap))list[i]=remap;continue;}
                if(type==typeof(List<GameObject>)){var list=(List<GameObject>)value;for(var i=0;i<list.Count;i++)if(list[i]!=null&&clones.TryGetValue(list[i],out var remap))list[i]=remap;continue;}
                // Arrays of walkable element types are walked element by element, one level
                // deeper.
                if(type.IsArray&&Walkable(type.GetElementType())){foreach(var element in (Array)value)Remap(element,clones,depth+1);continue;}
                // A walkable generic type that is enumerable has its elements walked, and any
                // other walkable object has its own fields walked.
                if(Walkable(type)){if(value is IEnumerable enumerable&&type.IsGenericType)foreach(var element in enumerable)Remap(element,clones,depth+1);else Remap(value,clones,depth+1);}
            }
        }
        /// <summary>
        /// Only reference types outside the System namespaces are walked; strings, Unity objects
        /// and delegates are excluded, so the walk stays within plain data classes.
        /// </summary>
        static bool Walkable(Type type)=>type.IsClass&&type!=typeof(string)&&!typeof(UnityEngine.Object).IsAssignableFrom(type)&&!typeof(Delegate).IsAssignableFrom(type)&&type.Namespace?.StartsWith("System",StringComparison.Ordinal)!=true;
        /// <summary>
        /// Spawns a registered prefab as a purely local visual under parent. Returns null while a
        /// replay is running or when the prefab is not registered, so callers must handle null.
        /// </summary>
        internal static GameObject LocalVisual(string prefabName,Transform parent,Vector3 position,Quaternion rotation)
        {
            if(CameraToolsReplay.Replaying)return null;
            var prefab=PrefabManager.Instance.GetPrefab(prefabName);if(prefab==null){Debug.LogWarning("[Valheim Endgame] Uber boss visual missing: "+prefabName);return null;}
            // The flag is set only around the Instantiate call, so any ZNetView on the visual
            // skips its network setup; the finally clears it even if Instantiate throws, so later
            // spawns are unaffected.
            ZNetView.m_forceDisableInit=true;
            try{var visual=UnityEngine.Object.Instantiate(prefab,position,rotation,parent);visual.name=prefabName;CameraToolsReplay.Visual(visual,prefabName);return visual;}finally{ZNetView.m_forceDisableInit=false;}
        }
    }
    internal sealed class UberBossDefinition
    {
        /// <summary>
        /// ShortName drops the first five characters, so "Uber Eikthyr" becomes "Eikthyr"; a
        /// display name shorter than five characters makes Substring throw.
        /// </summary>
        internal UberBossDefinition(string prefab,string displayName,string vanillaTrophy){Prefab=prefab;DisplayName=displayName;ShortName=displayName.Substring("Uber ".Length);VanillaTrophy=vanillaTrophy;}
        internal string Prefab{get;}internal string DisplayName{get;}internal string ShortName{get;}internal string VanillaTrophy{get;}
    }
    internal static class UberBossCatalog
    {
        /// <summary>
        /// All holds one definition per boss registered in UberBossAssets, each paired with the
        /// trophy prefab of its vanilla counterpart.
        /// </summary>
        internal const int Tier=15;internal static readonly IReadOnlyList<UberBossDefinition>All=Array.AsReadOnly(new[]{new UberBossDefinition(UberBossAssets.EikthyrName,"Uber Eikthyr","TrophyEikthyr"),new UberBossDefinition(UberBossAssets.ElderName,"Uber Elder","TrophyTheElder"),new UberBossDefinition(UberBossAssets.BonemassName,"Uber Bonemass","TrophyBonemass"),new UberBossDefinition(UberBossAssets.ModerName,"Uber Moder","TrophyDragonQueen"),new UberBossDefinition(UberBossAssets.YagluthName,"Uber Yagluth","TrophyGoblinKing"),new UberBossDefinition(UberBossAssets.QueenName,"Uber Queen","TrophySeekerQueen"),new UberBossDefinition(UberBossAssets.FaderName,"Uber Fader","TrophyFader")});
        /// <summary>
        /// Returns null both for a null prefab and for a name that is not in All.
        /// </summary>
        internal static UberBossDefinition Find(string prefab)=>prefab==null?null:All.FirstOrDefault(boss=>boss.Prefab==prefab);
        /// <summary>
        /// Unknown prefabs fall back to their raw name, so callers always get a string back unless
        /// prefab itself is null.
        /// </summary>
        internal static string DisplayName(string prefab)=>Find(prefab)?.DisplayName??prefab;
        /// <summary>
        /// Returns null when there is no plugin, catalog, room configuration, Uber room map, or
        /// entry for this prefab.
        /// </summary>
        internal static string RoomFor(string prefab)=>Plugin.Instance?.Catalog?.Rooms is {UberBossRooms:var rooms}&&rooms!=null&&rooms.TryGetValue(prefab,out var room)?room:null;
        /// <summary>
        /// Returns null when the boss can be fought, or else one message for the first failed
        /// check, in this order: known boss, rooms loaded, arena assigned, arena loaded, creature
        /// resolvable.
        /// </summary>
        internal static string Problem(string prefab)
        {
            var boss=Find(prefab);if(boss==null)return "Unknown Uber boss: "+(prefab??"none");var catalog=Plugin.Instance?.Catalog;if(catalog?.Rooms==null)return "Room configuration is unavailable.";
            var room=RoomFor(boss.Prefab);if(room==null)return boss.DisplayName+" has no arena in rooms.yaml.";if(!RoomAssets.HasRoom(room))return "The arena for "+boss.DisplayName+" is not loaded: "+room;if(!catalog.CanResolveUber(boss.Prefab))return boss.DisplayName+" is missing from creatures.yaml.";return null;
        }
    }
}
