/*
 * Gives player-owned summons, on the server, copies of the owner's eligible permanent items: REX
 * flowers, Engineer turrets, Squid turrets, purchased Gunner turrets, and Operator-owned drones
 * and turrets. It also gives flowers and Engineer turrets the owner's equipment. Each new
 * CharacterMaster starts two coroutines: one strips Goobo equipment from gummy clones, the other
 * waits for body and ownership, classifies the summon by name, reconciles items through
 * RefreshInheritedItems and records the summon in per-role owner maps. FixedUpdate then works over
 * those maps: it tethers distant gunners, re-syncs Operator drones when the owner's
 * eligible-inventory fingerprint changes, and prunes destroyed masters. A hotkey IMGUI window
 * lists owned minions and their inventories on any client.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace SummonSnapshotMod{
[BepInPlugin("com.dradalio.summonsnapshot","Summon Snapshot","0.3.4")]
public sealed class Plugin:BaseUnityPlugin{
 /// <summary>
 /// Feature switches, read when they are used; rexFlowers and engineerEquipment are also read once
 /// at load to decide which body prefabs get patched.
 /// </summary>
 ConfigEntry<bool> rexFlowers,engineerEquipment,squidItems,allowGooboOnSummons,stationaryGunnerItems,operatorDroneItems,optimizeEffects,tricornSafety,enableSummonLimits,enableItemBlacklist,useDefaultItemBlacklist,operatorPurchasedTurrets;
 ConfigEntry<int> maxRexOffshoots,maxEngineerTurrets;
 ConfigEntry<float> equipmentCheckSeconds,gunnerTetherDistance,gunnerTetherSeconds,operatorInventoryCheckSeconds,inspectorScale;
 /// <summary>
 /// Time.fixedTime deadlines for the three periodic jobs in FixedUpdate; since they start at zero,
 /// all three run on the first server fixed step.
 /// </summary>
 float nextTetherCheck,nextCleanup,nextOperatorInventoryCheck;
 /// <summary>
 /// Masters InitializeSummon has already handled, so each master is set up at most once; also the
 /// population ExceedsCap counts. Destroyed entries are pruned by CleanupMissingSummons.
 /// </summary>
 readonly HashSet<CharacterMaster> processed=new HashSet<CharacterMaster>();
 /// <summary>
 /// Item indices granted to each summon, used to find that summon's inheritedCounts keys when it is
 /// cleaned up.
 /// </summary>
 readonly Dictionary<CharacterMaster,List<ItemIndex>> inheritedItems=new Dictionary<CharacterMaster,List<ItemIndex>>();
 /// <summary>
 /// Summon-to-owner maps: gunners feed tethering and the stage-start refresh, while Operator drones
 /// and turrets feed the fingerprint re-sync.
 /// </summary>
 readonly Dictionary<CharacterMaster,CharacterMaster> ownedStationaryTurrets=new Dictionary<CharacterMaster,CharacterMaster>(),ownedOperatorDrones=new Dictionary<CharacterMaster,CharacterMaster>();
 /// <summary>
 /// Scratch list reused by CleanupMissingSummons so dead entries can be removed from processed
 /// after its enumeration ends.
 /// </summary>
 readonly List<CharacterMaster> staleMasters=new List<CharacterMaster>();
 /// <summary>
 /// Case-insensitive set built from CustomBlacklist and matched exactly against an item's name or
 /// name token.
 /// </summary>
 readonly HashSet<string> customBlockedNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Last eligible-inventory hash per Operator owner; a matching hash means no drone refresh.
 /// Cleared whenever a blacklist setting changes, so the next check resyncs each owner.
 /// </summary>
 readonly Dictionary<CharacterMaster,int> operatorInventoryFingerprints=new Dictionary<CharacterMaster,int>();
 /// <summary>
 /// Master/body name pairs already logged, so each unmatched Operator minion is reported once.
 /// </summary>
 readonly HashSet<string> loggedOperatorCandidates=new HashSet<string>();
 /// <summary>
 /// Masters seen on this client in start order; the inspector shows only owned ones and drops
 /// destroyed entries while drawing.
 /// </summary>
 readonly List<CharacterMaster> inspectorMasters=new List<CharacterMaster>();
 /// <summary>
 /// inspectorSelected holds the instance ID of the single expanded inspector row; 0 means no row is
 /// expanded.
 /// </summary>
 bool inspectorOpen;Vector2 inspectorScroll;int inspectorSelected;
 ConfigEntry<KeyboardShortcut> inspectorHotkey;
 ConfigEntry<string> defaultBlacklistContents,customItemBlacklist;
 readonly Dictionary<CharacterMaster,CharacterMaster> ownedOperatorPurchases=new Dictionary<CharacterMaster,CharacterMaster>();
 /// <summary>
 /// Binds the config entries, builds the custom blacklist, then subscribes to setting and game
 /// events; OnDestroy removes the same handlers.
 /// </summary>
 void Awake(){
  // OperatorPurchasedTurrets: purchased Operator turrets (non-Engi)
  // inherit eligible permanent items. No equipment changes are made.
  // Unsafe items remain excluded via the same ShouldSkipInheritedItem path
  // used for REX/Engi/Gunner.
  rexFlowers=Config.Bind("Summons","RexFlowers",true,"Snapshot items and equipment to REX Proliferation flowers.");
  engineerEquipment=Config.Bind("Summons","EngineerEquipment",true,"Automatically use Engineer turret equipment when ready.");
  squidItems=Config.Bind("Summons","SquidPolyp",true,"Copy the spawning player's items once to Squid Polyp turrets.");equipmentCheckSeconds=Config.Bind("Equipment","CheckIntervalSeconds",0.25f,"How often turrets check equipment readiness.");
  allowGooboOnSummons=Config.Bind("Safety","AllowGooboOnSummons",false,"EXPERIMENTAL: Let flowers/turrets activate Goobo Jr. once. Leave false until clone-loop testing is complete.");
  stationaryGunnerItems=Config.Bind("Summons","StationaryGunnerItems",true,"Purchased stationary Gunner Turrets inherit safe permanent items.");
  operatorDroneItems=Config.Bind("Summons","OperatorDroneItems",true,"Operator-owned skill and purchased drones inherit eligible items.");
  operatorPurchasedTurrets=Config.Bind("Summons","OperatorPurchasedTurrets",true,"Operator-owned purchased turrets inherit eligible items (no equipment).");
  enableSummonLimits=Config.Bind("Limits","EnableSummonLimits",false,"EXPERIMENTAL / NOT ENFORCED: Capacity hooks are not implemented yet. Limit values below are informational until supported.");
  maxRexOffshoots=Config.Bind("Limits","MaxRexOffshoots",6,"Maximum active REX offshoots per owner. 0 disables the limit.");maxEngineerTurrets=Config.Bind("Limits","MaxEngineerTurrets",6,"Maximum active Engineer turrets per owner. 0 disables the limit.");
  gunnerTetherDistance=Config.Bind("GunnerTurrets","TetherDistanceMeters",100f,"Distance beyond which a grounded purchased gunner turret is repositioned near its owner.");gunnerTetherSeconds=Config.Bind("GunnerTurrets","TetherCheckSeconds",10f,"How often purchased gunner turret tether distance is checked.");
  optimizeEffects=Config.Bind("Performance","AvoidRedundantSnapshots",true,"Avoid unnecessary inventory changes when refreshing inherited items. Does not suppress combat VFX.");
  tricornSafety=Config.Bind("Safety","SharedTricorn",true,"Block independent Tricorn activations until atomic owner-consumption support is implemented.");
  enableItemBlacklist=Config.Bind("ItemInheritance","EnableBlacklist",true,"Exclude unsafe inherited items from all Summon Snapshot item grants.");
  useDefaultItemBlacklist=Config.Bind("ItemInheritance","UseDefaultBlacklist",true,"Default: Squid, Beetle/Queen Gland, Empathy Cores, Defense Nucleus, Drone Parts, Proliferation, Goobo, Warbanner and recursive summon patterns. Strongly recommended.");
  defaultBlacklistContents=Config.Bind("ItemInheritance","DefaultBlacklistContents","Squid Polyp, Beetle Gland, Queen's Gland, Empathy Cores, Defense Nucleus, Drone Parts, Proliferation/Offshoot, Goobo/Gummy, Warbanner; plus internal names containing summon, spawnally, allyspawn, spawnminion, constructonkill, minorconstructonkill, roboballbuddy, droneweapons","READ ONLY REFERENCE: built-in default blacklist patterns. Editing this field does not change the blacklist; use CustomBlacklist to add entries.");
  customItemBlacklist=Config.Bind("ItemInheritance","CustomBlacklist","","Comma-separated internal ItemDef names or name tokens to block. Exact matches, case-insensitive.");
  operatorInventoryCheckSeconds=Config.Bind("Performance","OperatorInventoryCheckSeconds",10f,"Interval for checking Operator inventory changes; unchanged inventories cause no item writes.");
  inspectorHotkey=Config.Bind("Inspector","ToggleHotkey",new KeyboardShortcut(KeyCode.F8),"Toggle the read-only summon inventory inspector. Shows actual replicated minion inventory, not the owner's items.");
  // The acceptable range keeps the stored scale within 1 to 3; OnGUI clamps it again and may lower
  // it further to fit the screen.
  inspectorScale=Config.Bind("Inspector","UIScale",3f,new ConfigDescription("F8 inspector size multiplier (default 3x). The window fits within your screen.",new AcceptableValueRange<float>(1f,3f)));
  // The set is built here because SettingChanged only fires on later edits; any of the three
  // blacklist settings rebuilds it and clears the Operator fingerprints.
  RebuildCustomBlacklist();customItemBlacklist.SettingChanged+=OnBlacklistSettingChanged;
  useDefaultItemBlacklist.SettingChanged+=OnBlacklistSettingChanged;enableItemBlacklist.SettingChanged+=OnBlacklistSettingChanged;
  // onLoad patches prefabs once the body catalog is filled; OnMasterStarted runs for masters on
  // each client, and gates its server-only work itself.
  RoR2Application.onLoad+=PatchSummonBodyPrefabs;Stage.onStageStartGlobal+=OnStageStart;CharacterMaster.onStartGlobal+=OnMasterStarted;
  Logger.LogInfo("Summon Snapshot v0.3.4 experimental prefab equipment-slot patch installed");
  // Called after all Bind calls so the entries above are already in Config when it is enumerated.
  TryRegisterRiskOfOptions();
 }
 void OnDestroy(){customItemBlacklist.SettingChanged-=OnBlacklistSettingChanged;useDefaultItemBlacklist.SettingChanged-=OnBlacklistSettingChanged;enableItemBlacklist.SettingChanged-=OnBlacklistSettingChanged;RoR2Application.onLoad-=PatchSummonBodyPrefabs;Stage.onStageStartGlobal-=OnStageStart;CharacterMaster.onStartGlobal-=OnMasterStarted;}
 /// <summary>
 /// Finds the options assembly by name and builds controls purely through reflection, so the plugin
 /// runs without it; any exception ends registration with one warning.
 /// </summary>
 void TryRegisterRiskOfOptions(){
  // Strictly optional: this does not reference Risk of Options types.
  try{
   // Only assemblies already loaded at Awake are searched.
   var modsAssembly=Array.Find(AppDomain.CurrentDomain.GetAssemblies(),a=>a.GetName().Name=="RiskOfOptions");
   if(modsAssembly==null){Logger.LogInfo("[OPTIONS] RiskOfOptions not loaded; BepInEx config remains available.");return;}
   var managerType=modsAssembly.GetType("RiskOfOptions.ModSettingsManager");if(managerType==null)return;
   int registered=0;
   // Entries are mapped by setting type: bool to a checkbox, int to a step slider, float to a
   // slider, string to a text field; other types such as the hotkey get no control.
   foreach(var entry in Config){
    if(entry.Key.Key=="DefaultBlacklistContents")continue; // read-only reference; not shown in Risk
    Type t=entry.Value.SettingType;
    bool numeric=t==typeof(float)||t==typeof(int);
    string optionType=t==typeof(bool)?"RiskOfOptions.Options.CheckBoxOption":(numeric?(t==typeof(int)?"RiskOfOptions.Options.StepSliderOption":"RiskOfOptions.Options.SliderOption"):(t==typeof(string)?"RiskOfOptions.Options.StringInputFieldOption":null));
    if(optionType==null)continue;
    Type opt=modsAssembly.GetType(optionType);if(opt==null)continue;
    // Numeric controls need a slider config from BuildSliderConfig, which returns null for keys it
    // has no range for.
    object cfg=numeric?BuildSliderConfig(modsAssembly,entry.Key.Key,t==typeof(int)):null;
    // Skip numeric controls when config creation fails.
    if(numeric&&cfg==null){Logger.LogWarning("[OPTIONS] Numeric control skipped (no SliderConfig): "+entry.Key.Key);continue;}
    object option=null;
    // Choose the Risk constructor by parameter shape.
    foreach(var c in opt.GetConstructors()){
     var cp=c.GetParameters();if(cp.Length<1||!cp[0].ParameterType.IsInstanceOfType(entry.Value))continue;
     var args=new object[cp.Length];args[0]=entry.Value;bool ok=true;bool sliderArgOk=false;
     for(int i=1;i<cp.Length;i++){
      if(numeric&&cfg!=null&&cp[i].ParameterType.IsInstanceOfType(cfg)){args[i]=cfg;sliderArgOk=true;}
      else if(cp[i].HasDefaultValue)args[i]=cp[i].DefaultValue;
      else if(!cp[i].ParameterType.IsValueType)args[i]=null;
      else{ok=false;break;}
     }
     if(!ok||(numeric&&!sliderArgOk))continue;
     try{option=c.Invoke(args);break;}catch(Exception ex){Logger.LogWarning("[OPTIONS] Constructor rejected "+entry.Key.Key+": "+(ex.InnerException?.Message??ex.Message));}
    }
    if(option==null){Logger.LogWarning("[OPTIONS] Could not register: "+entry.Key.Key+" (check StepSliderOption constructor compatibility)");continue;}
    // Uses the first public static three-parameter AddOption whose first parameter accepts the
    // option, passing the plugin GUID and display name; an overload that throws is ignored and the
    // next is tried.
    foreach(var m in managerType.GetMethods(BindingFlags.Public|BindingFlags.Static)){
     if(m.Name!="AddOption")continue;var p=m.GetParameters();if(p.Length!=3||!p[0].ParameterType.IsInstanceOfType(option))continue;
     try{m.Invoke(null,new object[]{option,"com.dradalio.summonsnapshot","Summon Snapshot"});registered++;break;}catch{}
    }
   }
   Logger.LogInfo("[OPTIONS] Registered "+registered+" RiskOfOptions controls.");
  }catch(Exception ex){Logger.LogWarning("[OPTIONS] Optional RiskOfOptions registration failed: "+ex.Message);}
 }
 /// <summary>
 /// Returns a StepSliderConfig for integers or a SliderConfig for floats, or null when that type is
 /// absent, the key has no range below, or construction fails. For example TetherDistanceMeters
 /// gets 10 to 500 with one decimal and an m suffix. Integer sliders also get an increment of 1.
 /// </summary>
 object BuildSliderConfig(Assembly asm,string key,bool integer){
  // Step sliders should use StepSliderConfig so integer values remain integral.
  var configType=asm.GetType(integer?"RiskOfOptions.OptionConfigs.StepSliderConfig":"RiskOfOptions.OptionConfigs.SliderConfig");
  if(configType==null)return null;
  float min=0f,max=100f;string fmt="{0:0.##}";
  switch(key){
   case"UIScale":min=1f;max=3f;fmt="{0:0.##}x";break;
   case"CheckIntervalSeconds":min=.1f;max=5f;fmt="{0:0.##} s";break;
   case"OperatorInventoryCheckSeconds":min=1f;max=60f;fmt="{0:0.##} s";break;
   case"TetherCheckSeconds":min=1f;max=60f;fmt="{0:0.##} s";break;
   case"TetherDistanceMeters":min=10f;max=500f;fmt="{0:0.#} m";break;
   case"MaxRexOffshoots":case"MaxEngineerTurrets":min=0f;max=24f;fmt="{0:0}";break;
   default:return null;
  }
  object cfg;try{cfg=Activator.CreateInstance(configType);}catch{return null;}
  SetSliderMember(configType,cfg,"min",min);SetSliderMember(configType,cfg,"max",max);SetSliderMember(configType,cfg,"formatString",fmt);
  if(integer)SetSliderMember(configType,cfg,"increment",1f);
  return cfg;
 }
 /// <summary>
 /// Writes a public instance field if one exists, else a writable public property, converting the
 /// value with Convert.ChangeType to the member's declared type; a missing member is skipped
 /// without error.
 /// </summary>
 static void SetSliderMember(Type type,object instance,string name,object value){
  var field=type.GetField(name,BindingFlags.Public|BindingFlags.Instance);
  if(field!=null){field.SetValue(instance,Convert.ChangeType(value,field.FieldType));return;}
  var prop=type.GetProperty(name,BindingFlags.Public|BindingFlags.Instance);
  if(prop!=null&&prop.CanWrite)prop.SetValue(instance,Convert.ChangeType(value,prop.PropertyType),null);
 }
 /// <summary>
 /// Runs once at catalog load and adds an EquipmentSlot to flower and Engineer turret body prefabs
 /// that lack one, so bodies spawned from them carry that component. Matching is by lowercase
 /// substring of the prefab name; toggling the switches later neither adds nor removes slots.
 /// </summary>
 void PatchSummonBodyPrefabs(){int patched=0;for(int i=0;i<BodyCatalog.bodyCount;i++){
  var prefab=BodyCatalog.GetBodyPrefab((BodyIndex)i);if(!prefab)continue;string n=prefab.name.ToLowerInvariant();
  // Restrict ONLY known flower and Engineer-turret prefabs; never SquidTurret.
  // This is load-time work and runs at most once per body prefab.
  bool isFlower=n.Contains("proliferationflowerturret")||n.Contains("rexflower");
  bool isEngi=n.Contains("engiturret")||n.Contains("engiwalker");
  if(!(isFlower&&rexFlowers.Value)&&!(isEngi&&engineerEquipment.Value))continue;
  if(!prefab.GetComponent<EquipmentSlot>()){prefab.AddComponent<EquipmentSlot>();patched++;Logger.LogInfo("[PREFAB PATCH] EquipmentSlot added to "+prefab.name);}
 }
 Logger.LogInfo("[PREFAB PATCH] Finished. Patched "+patched+" body prefabs.");}
 /// <summary>
 /// Each master is recorded for the inspector on every client, but the Goobo guard and summon setup
 /// start only on the server.
 /// </summary>
 void OnMasterStarted(CharacterMaster master){
  if(!master)return;
  if(!inspectorMasters.Contains(master))inspectorMasters.Add(master);
  if(!NetworkServer.active)return;
  StartCoroutine(GuardGooboClone(master));
  StartCoroutine(InitializeSummon(master));
 }
 /// <summary>
 /// Substring test on master name, body name and display name; a null master or body contributes an
 /// empty string, so it cannot match.
 /// </summary>
 static bool IsGummyClone(CharacterMaster master,CharacterBody body){
  string mn=master?master.name.ToLowerInvariant():"";
  string bn=body?body.name.ToLowerInvariant():"";
  string dn=body?body.GetDisplayName().ToLowerInvariant():"";
  return mn.Contains("gummy")||mn.Contains("goob")||bn.Contains("gummy")||bn.Contains("goob")||dn.Contains("gummy")||dn.Contains("goobo");
 }
 /// <summary>
 /// Matches the lowercase internal name or name token; a null def is never treated as Goobo.
 /// </summary>
 static bool IsGooboEquipment(EquipmentDef def){
  if(!def)return false;string n=(def.name??"").ToLowerInvariant();string tok=(def.nameToken??"").ToLowerInvariant();
  return n.Contains("gummyclone")||n.Contains("goobo")||tok.Contains("gummyclone")||tok.Contains("goobo");
 }
 /// <summary>
 /// Polls once per frame for up to 180 frames. If the body turns out to be a gummy clone within
 /// that window, it clears equipment on the master inventory and on a separate body inventory,
 /// destroys any AutoEquipment, and stops. It ends quietly if the master is destroyed or the window
 /// runs out.
 /// </summary>
 System.Collections.IEnumerator GuardGooboClone(CharacterMaster master){
  for(int i=0;i<180;i++){
   if(!master)yield break;
   CharacterBody body=master.GetBody();
   if(body && IsGummyClone(master,body)){
    if(master.inventory)master.inventory.SetEquipmentIndex(EquipmentIndex.None);
    if(body.inventory && body.inventory!=master.inventory)body.inventory.SetEquipmentIndex(EquipmentIndex.None);
    var active=body.GetComponent<AutoEquipment>();if(active)Destroy(active);
    Logger.LogInfo("[GOOBO GUARD] Clone equipment removed: "+body.GetDisplayName());
    yield break;
   }
   yield return null;
  }
 }
 IEnumerator InitializeSummon(CharacterMaster summon){
  // Procedure: detect master -> wait briefly for body/inventory -> check ownership
  // -> inherit items -> set up equipment (only for enabled switches).
  bool flowerDebug=summon.name.ToLowerInvariant().Contains("proliferationflowerturret");
  if(flowerDebug)Logger.LogInfo("[FLOWER DEBUG] master started: "+summon.name);
  for(int i=0;i<120;i++){ // bounded wait for late body/ownership hookup
   if(!summon)yield break;
   var ownership=summon.minionOwnership;
   CharacterMaster owner=ownership?ownership.ownerMaster:null;
   var body=summon.GetBody();
   // Owner, body and both inventories must all exist before anything is decided; until then the
   // loop yields a frame and retries, up to 120 frames.
   if(owner&&body&&owner.inventory&&summon.inventory){
    // HashSet.Add returns false for a master already handled, so a repeat coroutine for the same
    // master does nothing.
    if(!processed.Add(summon))yield break;
    if(flowerDebug)Logger.LogInfo("[FLOWER DEBUG] resolved owner="+owner.name+" body="+body.name);
    string name=body.name.ToLowerInvariant();
    if(IsGummyClone(summon,body)){
     // Gummy clones never receive equipment; remove the slot and any
     // AutoEquipment activator.
     summon.inventory.SetEquipmentIndex(EquipmentIndex.None);
     var active=body.GetComponent<AutoEquipment>();if(active)Destroy(active);
     Logger.LogInfo("[GOOBO GUARD] Clone skipped: "+body.GetDisplayName());
     yield break;
    }
    // An owner that itself has an owner marks a summon of a summon: only Goobo equipment on it is
    // cleared, and nothing is inherited.
    bool ownerIsSummon=owner.minionOwnership&&owner.minionOwnership.ownerMaster;
    if(ownerIsSummon){
     EquipmentIndex summonEquipment=summon.inventory.currentEquipmentIndex;
     EquipmentDef summonDef=EquipmentCatalog.GetEquipmentDef(summonEquipment);
     if(IsGooboEquipment(summonDef))summon.inventory.SetEquipmentIndex(EquipmentIndex.None);
     Logger.LogInfo("[GOOBO GUARD] Nested summon skipped: "+summon.name+" owner="+owner.name);
     yield break;
    }
    // Only summons owned by a player are handled.
    bool playerOwned=owner.GetComponent<PlayerCharacterMasterController>();
    if(!playerOwned){
     Logger.LogInfo("[SAFETY] Non-player-owned summon skipped: "+summon.name);
     yield break;
    }
    // Roles come from lowercase substrings of the body name; a body can match more than one role,
    // and each matching role applies its own switch below.
    bool isFlower=name.Contains("proliferationflowerturret")||name.Contains("offshoot")||name.Contains("rexflower");
    bool isEngi=name.Contains("engiturret")||name.Contains("engiwalker");
    bool isSquid=name.Contains("squidturret")||name.Contains("squidpolyp");
    bool isPurchasedGunner=IsPurchasedGunner(summon,body);
    bool isOperatorDrone=IsOperatorDrone(summon,body,owner);
    // The other roles are ruled out first, so a summon already classed as flower, Engineer, Squid
    // or gunner never counts as an Operator purchased turret.
    bool isOperatorPurchasedTurret=operatorPurchasedTurrets.Value&&IsOperatorOwner(owner)&&!isFlower&&!isEngi&&!isSquid&&!isPurchasedGunner&&IsOperatorPurchasedTurret(summon,body);
    // Item inheritance is independent of the equipment switches.
    if((isFlower&&ExceedsCap(owner,"rex",maxRexOffshoots.Value))||(isEngi&&ExceedsCap(owner,"engi",maxEngineerTurrets.Value)))Logger.LogWarning("[LIMIT] Capacity exceeded for "+summon.name+"; no destructive enforcement (capacity hook pending).");
    // Any enabled role reconciles items against the owner's permanent counts; on the first call no
    // counts are recorded yet, so this acts as a plain grant.
    if((isFlower&&rexFlowers.Value)||(isSquid&&squidItems.Value)||(isPurchasedGunner&&stationaryGunnerItems.Value)||(isOperatorDrone&&operatorDroneItems.Value)||(isOperatorPurchasedTurret&&operatorPurchasedTurrets.Value)){
     int granted=RefreshInheritedItems(owner.inventory,summon.inventory,summon);
     if(isFlower)Logger.LogInfo("[FLOWER DEBUG] owner="+owner.name+" body="+body.name+" itemsCopied="+granted+" inventory="+summon.inventory.name);
    }
    if(isPurchasedGunner&&stationaryGunnerItems.Value)ownedStationaryTurrets[summon]=owner; // distance governance is network-server only
    // Drones and Operator purchased turrets share one map, so both are re-synced when the owner's
    // fingerprint changes.
    if((isOperatorDrone&&operatorDroneItems.Value)||isOperatorPurchasedTurret){
     ownedOperatorDrones[summon]=owner;
     Logger.LogInfo("[OPERATOR DRONE] Detected "+summon.name+" body="+body.name+" owner="+owner.name+" actualInventory="+summon.inventory.name);
    }else if(owner.GetBody()&&owner.GetBody().name.ToLowerInvariant().Contains("operator")){
     string candidate=summon.name+"/"+body.name;if(loggedOperatorCandidates.Add(candidate))Logger.LogInfo("[OPERATOR CANDIDATE] Unmatched owned minion master="+summon.name+" body="+body.name+" display="+body.GetDisplayName());
    }
    // Equipment is mirrored only to flowers and Engineer turrets whose switch is on; the owner's
    // current equipment index is copied and the owner's inventory is left unchanged.
    if((isFlower&&rexFlowers.Value)||(isEngi&&engineerEquipment.Value)){
     EquipmentIndex equipment=owner.inventory.currentEquipmentIndex;
     EquipmentDef def=EquipmentCatalog.GetEquipmentDef(equipment);
     // Unsafe equipment (Goobo unless allowed, Tricorn with safety on) is
     // replaced by no equipment on the turret/flower.
     if((IsGooboEquipment(def)&&!allowGooboOnSummons.Value)||(tricornSafety.Value&&IsTricorn(def))){equipment=EquipmentIndex.None;Logger.LogInfo("[SAFETY] Unsafe equipment excluded from "+body.name);}summon.inventory.SetEquipmentIndex(equipment);
     // Reuses an existing AutoEquipment or adds one, then passes it the check interval and the
     // Goobo permission.
     var activator=body.GetComponent<AutoEquipment>();if(!activator)activator=body.gameObject.AddComponent<AutoEquipment>();
     activator.Initialize(equipmentCheckSeconds.Value,allowGooboOnSummons.Value);
     Logger.LogInfo("Turret equipment enabled: "+body.name+" / "+equipment);
     if(isFlower)Logger.LogInfo("[FLOWER DEBUG] equipment owner="+equipment+" flower="+summon.inventory.currentEquipmentIndex+" activator="+(activator!=null));
    }
    yield break;
   }
   yield return null;
  }
  if(flowerDebug)Logger.LogWarning("[FLOWER DEBUG] Initialization timed out: master="+summon.name+" body="+(summon.GetBody()!=null?summon.GetBody().name:"null")+" owner="+((summon.minionOwnership&&summon.minionOwnership.ownerMaster)?summon.minionOwnership.ownerMaster.name:"null")+" inventory="+(summon.inventory!=null?"yes":"no"));
 }
 /// <summary>
 /// Handler shared by the three blacklist settings: rebuilds the name set and forgets fingerprints,
 /// so Operator drones are reconciled against the new rules at the next check.
 /// </summary>
 void OnBlacklistSettingChanged(object sender,EventArgs e){RebuildCustomBlacklist();operatorInventoryFingerprints.Clear();}
 /// <summary>
 /// Splits CustomBlacklist on commas, trims each piece and drops empty ones; for example " Foo ,
 /// ,Bar" yields Foo and Bar.
 /// </summary>
 void RebuildCustomBlacklist(){
  customBlockedNames.Clear();
  foreach(var raw in (customItemBlacklist.Value??"").Split(',')){string n=raw.Trim();if(n.Length>0)customBlockedNames.Add(n);}
  Logger.LogInfo("[ITEM FILTER] Custom blocked item names: "+customBlockedNames.Count);
 }
 /// <summary>
 /// Null and hidden items are always skipped, even with the blacklist off. Otherwise the default
 /// patterns apply when enabled, followed by exact custom names matched against name or token.
 /// </summary>
 bool ShouldSkipInheritedItem(ItemDef def){
  if(!def||def.hidden)return true;if(!enableItemBlacklist.Value)return false;
  if(useDefaultItemBlacklist.Value&&IsUnsafeSummonItem(def))return true;
  return customBlockedNames.Contains(def.name??"")||customBlockedNames.Contains(def.nameToken??"");
 }
 /// <summary>
 /// Order-sensitive hash over eligible items with a nonzero permanent count, taken in catalog
 /// order. One item of index 5 with count 2 gives 17*31+5=532, then 532*31+2=16494; unchecked lets
 /// large inventories wrap instead of throwing. An equal hash is treated as no change.
 /// </summary>
 int EligibleInventoryFingerprint(Inventory inventory){int value=17;foreach(var def in ItemCatalog.allItemDefs){if(ShouldSkipInheritedItem(def))continue;int count=inventory.GetItemCountPermanent(def.itemIndex);if(count==0)continue;unchecked{value=value*31+(int)def.itemIndex;value=value*31+count;}}return value;}
 /// <summary>
 /// Lowercase substring match over name and token joined by a space. Null or hidden items count as
 /// unsafe. The Happiest Mask patterns are tested first and return false before the blocked list is
 /// consulted.
 /// </summary>
 static bool IsUnsafeSummonItem(ItemDef def){
  if(!def||def.hidden)return true;
  string n=(def.name??"").ToLowerInvariant();string tok=(def.nameToken??"").ToLowerInvariant();string joined=n+" "+tok;
  // Default blacklist: ward/buff, recursive-summon and summon-spawning patterns
  // are not inherited from an owner into a summon. Happiest Mask is always allowed.
  string[] blocked={"wardbanner","warbanner","squid","beetlegland","queensgland","roboballbuddy","empathycores","empathycore","minorconstructonkill","constructonkill","droneparts","droneweapons","defensenucleus","defencenucleus","proliferation","offshoot","gummy","goobo","spawnminion","summon","allyspawn","spawnally"};
  if(joined.Contains("happiestmask")||joined.Contains("ghostonkill")||joined.Contains("ghostmask"))return false;
  foreach(string b in blocked)if(joined.Contains(b))return true;return false;
 }
 /// <summary>
 /// Adds the owner's full permanent count of each eligible item and returns the number of stacks
 /// added, without recording what was given.
 /// </summary>
 int CopyItemsOnce(Inventory owner,Inventory summon){int n=0;foreach(var def in ItemCatalog.allItemDefs){if(ShouldSkipInheritedItem(def))continue;int c=owner.GetItemCountPermanent(def.itemIndex);if(c>0){summon.GiveItemPermanent(def.itemIndex,c);n+=c;}}return n;}
 /// <summary>
 /// Counts processed masters of this owner whose name matches the role and reports whether that
 /// count exceeds cap; with limits off or cap at 0 or below it always returns false. The new summon
 /// is already in processed, so with cap 6 the seventh flower gives 7 and returns true; the caller
 /// only logs it.
 /// </summary>
 bool ExceedsCap(CharacterMaster owner,string type,int cap){
  if(!enableSummonLimits.Value||cap<=0)return false;int n=0;
  foreach(var m in processed){if(!m||!m.minionOwnership||m.minionOwnership.ownerMaster!=owner)continue;string n2=m.name.ToLowerInvariant();if(type=="rex"&&(n2.Contains("proliferationflowerturret")||n2.Contains("rexflower")))n++;if(type=="engi"&&(n2.Contains("engiturret")||n2.Contains("engiwalker")))n++;}
  return n>cap;
 }
 /// <summary>
 /// A null master or body contributes an empty part, so the test then rests on the other name
 /// alone.
 /// </summary>
 static bool IsPurchasedGunner(CharacterMaster master,CharacterBody body){
  string s=(( master?master.name:"")+" "+(body?body.name:"")).ToLowerInvariant();
  // Stationary Gunner Turret bodies are named GunnerTurret/Turret1;
  // exclude every Engineer and REX pattern so independent roles remain untouched.
  return (s.Contains("gunnerturret")||s.Contains("turret1"))&&!s.Contains("engi")&&!s.Contains("walker")&&!s.Contains("proliferation");
 }
 /// <summary>
 /// Requires a live owner body whose name or display name contains operator; the summon qualifies
 /// by drone in its names or display name, with turret in neither.
 /// </summary>
 static bool IsOperatorDrone(CharacterMaster master,CharacterBody body,CharacterMaster owner){
  CharacterBody ownerBody=owner?owner.GetBody():null;if(!ownerBody)return false;
  string ownerText=(ownerBody.name+" "+ownerBody.GetDisplayName()).ToLowerInvariant();
  string summonText=((master?master.name:"")+" "+(body?body.name:"")).ToLowerInvariant();
  string display=body?body.GetDisplayName().ToLowerInvariant():"";
  // A broad name scheme bound to an Operator owner; turrets are kept out.
  return ownerText.Contains("operator")&&(summonText.Contains("drone")||display.Contains("drone"))&&!summonText.Contains("turret")&&!display.Contains("turret");
 }
 /// <summary>
 /// True only when the owner has a body whose name or display name contains operator; an owner with
 /// no body at the moment is not counted.
 /// </summary>
 static bool IsOperatorOwner(CharacterMaster owner){
  CharacterBody b=owner?owner.GetBody():null;
  return b&&(b.name+" "+b.GetDisplayName()).ToLowerInvariant().Contains("operator");
 }
 static bool IsOperatorPurchasedTurret(CharacterMaster master,CharacterBody body){
  // Exclude the independent feature roles (Engi, REX flower, Squid).
  // Gunner is already rejected by the caller.
  string s=((master?master.name:"")+" "+(body?body.name:"")+" "+(body?body.GetDisplayName():"")).ToLowerInvariant();
  return s.Contains("turret")&&!s.Contains("engi")&&!s.Contains("walker")&&!s.Contains("proliferation")&&!s.Contains("squid")&&!s.Contains("offshoot");
 }
 /// <summary>
 /// Lowercase match on name plus token; a null name or token concatenates as empty.
 /// </summary>
 static bool IsTricorn(EquipmentDef def){if(!def)return false;string s=(def.name+" "+def.nameToken).ToLowerInvariant();return s.Contains("boss hunter")||s.Contains("bosshunter")||s.Contains("tricorn");}
 /// <summary>
 /// Reconciles one summon so that each eligible item's count matches the owner's permanent count,
 /// and skipped items target zero. inheritedCounts remembers the last target, so only the
 /// difference moves. For example, owner 3 with 1 recorded gives 2 more; owner 0 with 3 recorded
 /// removes up to 3, capped by what the summon still holds. Returns net stacks added, negative when
 /// more were removed.
 /// </summary>
 int RefreshInheritedItems(Inventory owner,Inventory summon,CharacterMaster summonMaster){
  // Grants missing inherited items and removes inherited surplus, so the same
  // operation serves the first spawn and later refreshes.
  if(!owner||!summon||!summonMaster)return 0;
  List<ItemIndex> inherited;if(!inheritedItems.TryGetValue(summonMaster,out inherited)){inherited=new List<ItemIndex>();inheritedItems[summonMaster]=inherited;}
  int granted=0;
  foreach(var def in ItemCatalog.allItemDefs){
   // old is 0 when no record exists; skipped items with no record are ignored entirely, while
   // recorded ones fall through with target 0 and are taken back.
   if(!def)continue;SnapshotKey key=new SnapshotKey(summonMaster,def.itemIndex);int old;inheritedCounts.TryGetValue(key,out old);
   if(old==0&&ShouldSkipInheritedItem(def))continue;
   int target=ShouldSkipInheritedItem(def)?0:owner.GetItemCountPermanent(def.itemIndex);
   if(target>old){int add=target-old;summon.GiveItemPermanent(def.itemIndex,add);granted+=add;}
   else if(target<old){int r=Math.Min(old-target,summon.GetItemCountPermanent(def.itemIndex));if(r>0){summon.RemoveItemPermanent(def.itemIndex,r);granted-=r;}}
   // Records the new target and adds the index to the per-summon list on its first grant; a zero
   // target drops the record.
   if(target>0){inheritedCounts[key]=target;if(old==0)inherited.Add(def.itemIndex);}else inheritedCounts.Remove(key);
  }
  return granted;
 }
 // After a stage start, run one short server-side refresh of the stationary
 // gunners so the item reconciler fills any missing item.
 void OnStageStart(Stage stage){
  if(!NetworkServer.active)return;
  StartCoroutine(RefreshGunnersAfterStageLoad());
 }
 /// <summary>
 /// Waits one second after the stage starts, then reconciles each gunner whose master, owner and
 /// both inventories still exist.
 /// </summary>
 IEnumerator RefreshGunnersAfterStageLoad(){
  yield return new WaitForSeconds(1f);
  foreach(var pair in ownedStationaryTurrets){if(pair.Key&&pair.Value&&pair.Key.inventory&&pair.Value.inventory)RefreshInheritedItems(pair.Value.inventory,pair.Key.inventory,pair.Key);}
 }
 /// <summary>
 /// The hotkey only flips the flag; drawing happens in OnGUI.
 /// </summary>
 void Update(){if(inspectorHotkey!=null&&inspectorHotkey.Value.IsDown())inspectorOpen=!inspectorOpen;}
 void OnGUI(){
  if(!inspectorOpen)return;
  // Clamped again in case the stored value is outside the range.
  float scale=Mathf.Clamp(inspectorScale.Value,1f,3f);
  // Keep the F8 window useful but on-screen. The panel is laid out in logical
  // GUI coordinates and scaled by the configured multiplier.
  float logicalWidth=Mathf.Min(760f,Screen.width/scale-24f);
  float logicalHeight=Mathf.Min(560f,Screen.height/scale-24f);
  // If the scaled window would fall below 250 by 180 logical units, scale is lowered to what the
  // screen allows; 274 and 204 are those minimums plus the 24 margin. At 800x600 with scale 3 the
  // width is 242.7, so scale drops to 800/274≈2.92, giving width 250 and height about 181.5.
  if(logicalWidth<250f||logicalHeight<180f){
   scale=Mathf.Min(scale,Mathf.Min(Screen.width/274f,Screen.height/204f));
   logicalWidth=Mathf.Min(760f,Screen.width/scale-24f);
   logicalHeight=Mathf.Min(560f,Screen.height/scale-24f);
  }
  if(logicalWidth<250f||logicalHeight<180f)return; // cannot fit safely.
  // Scales all layout that follows; the previous matrix is restored at the end of the method.
  var oldMatrix=GUI.matrix;
  GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1f))*oldMatrix;
  GUILayout.BeginArea(new Rect(12f,12f,logicalWidth,logicalHeight),GUI.skin.box);GUILayout.BeginHorizontal();GUILayout.Label("SUMMON SNAPSHOT — ACTUAL INVENTORY INSPECTOR",GUILayout.ExpandWidth(true));if(GUILayout.Button("Close (F8)",GUILayout.Width(110f)))inspectorOpen=false;GUILayout.EndHorizontal();
  GUILayout.Label("Read-only. Item counts are read from each summon master inventory, never from its owner.");
  GUILayout.Label("Multiplayer: requires the game's replicated minion inventory to be visible on this client.");
  inspectorScroll=GUILayout.BeginScrollView(inspectorScroll);int count=0;
  // Walks backwards so RemoveAt on destroyed masters does not shift entries still to be visited;
  // only masters with a live owner are listed.
  for(int i=inspectorMasters.Count-1;i>=0;--i){
   var master=inspectorMasters[i];if(!master){inspectorMasters.RemoveAt(i);continue;}
   if(!master.minionOwnership||!master.minionOwnership.ownerMaster)continue;
   var body=master.GetBody();string mn=master.name??"";string bn=body?body.name:"";string hull=body?body.GetDisplayName():mn;
   GUILayout.BeginHorizontal(GUI.skin.box);
   bool expanded=inspectorSelected==master.GetInstanceID();
   // Clicking the expanded row collapses it by storing 0; clicking another row expands that one
   // instead.
   if(GUILayout.Button((expanded?"▼ ":"▶ ")+hull+"  ["+mn+"]",GUILayout.ExpandWidth(true)))inspectorSelected=expanded?0:master.GetInstanceID();
   GUILayout.EndHorizontal();count++;if(!expanded)continue;
   Inventory inv=master.inventory;if(!inv){GUILayout.Label("NO INVENTORY COMPONENT");continue;}
   int itemTypes=0;int totalStacks=0;
   foreach(var def in ItemCatalog.allItemDefs){
    // Shows effective counts from the minion's own inventory, unlike the permanent counts used
    // when granting.
    if(!def)continue;int c=inv.GetItemCountEffective(def.itemIndex);if(c<=0)continue;itemTypes++;totalStacks+=c;
    GUILayout.Label("    "+((def.name??def.nameToken)??"Unknown item")+"  x"+c);
   }
   if(itemTypes==0)GUILayout.Label("    EMPTY INVENTORY (0 item stacks)");else GUILayout.Label("    Total: "+totalStacks+" stacks across "+itemTypes+" item types");
   GUILayout.Label("    Master: "+mn+" | Body: "+bn);
  }
  // count tallies listed rows, expanded or not.
  if(count==0)GUILayout.Label("No owned summons detected on this client yet. Spawn a summon and reopen F8.");
  GUILayout.EndScrollView();GUILayout.EndArea();
  GUI.matrix=oldMatrix;
 }
 /// <summary>
 /// Periodic work is server-only. Each job sets its next deadline before running, with a 1-second
 /// floor on the configurable intervals; cleanup runs every second.
 /// </summary>
 void FixedUpdate(){
  if(!NetworkServer.active)return;float now=Time.fixedTime;
  if(now>=nextTetherCheck){nextTetherCheck=now+Mathf.Max(1f,gunnerTetherSeconds.Value);CheckStationaryGunnerTethers();}
  if(now>=nextOperatorInventoryCheck){nextOperatorInventoryCheck=now+Mathf.Max(1f,operatorInventoryCheckSeconds.Value);RefreshOperatorDronesOnInventoryChange();}
  if(now>=nextCleanup){nextCleanup=now+1f;CleanupMissingSummons();}
 }
 void CheckStationaryGunnerTethers(){
  // Distance has a 5 m floor; squared lengths are compared to avoid a square root, so 100 m
  // compares against 10000.
  float maxDistance=Mathf.Max(5f,gunnerTetherDistance.Value);
  foreach(var pair in ownedStationaryTurrets){
   var turretMaster=pair.Key;var ownerMaster=pair.Value;
   var turret=turretMaster?turretMaster.GetBody():null;var owner=ownerMaster?ownerMaster.GetBody():null;
   if(!turret||!owner)continue;
   if((turret.transform.position-owner.transform.position).sqrMagnitude<=maxDistance*maxDistance)continue;
   // Do not move an airborne turret; only a grounded stationary gunner is
   // repositioned, server-side.
   var motor=turret.GetComponent<CharacterMotor>();if(motor&&!motor.isGrounded)continue;
   // Without a World layer the mask is 0 and no ray could hit, so the turret is left in place.
   int layer=LayerMask.GetMask("World");if(layer==0)continue;
   RaycastHit hit;
   // The turret must have ground within 2 m below it: the ray starts 1 m above its position and is
   // 3 m long.
   if(!Physics.Raycast(turret.transform.position+Vector3.up*1f,Vector3.down,out hit,3f,layer))continue;
   RaycastHit ground;
   // The destination is probed 3 m to the owner's right, starting 2 m up and casting 12 m down;
   // the turret is placed 0.5 m above the hit point.
   Vector3 probeOrigin=owner.transform.position+owner.transform.right*3f+Vector3.up*2f;
   if(!Physics.Raycast(probeOrigin,Vector3.down,out ground,12f,layer))continue;
   TeleportHelper.TeleportBody(turret,ground.point+Vector3.up*0.5f,false);
  }
 }
 /// <summary>
 /// Collects distinct owners first, so each owner's fingerprint is computed once per check however
 /// many drones it has. A new or changed fingerprint is stored and each drone of that owner is
 /// reconciled; unchanged owners cause no item writes.
 /// </summary>
 void RefreshOperatorDronesOnInventoryChange(){
  var owners=new HashSet<CharacterMaster>();
  foreach(var pair in ownedOperatorDrones)if(pair.Value&&pair.Value.inventory)owners.Add(pair.Value);
  foreach(var owner in owners){int fp=EligibleInventoryFingerprint(owner.inventory);if(operatorInventoryFingerprints.TryGetValue(owner,out int old)&&old==fp)continue;operatorInventoryFingerprints[owner]=fp;foreach(var pair in ownedOperatorDrones){if(pair.Value!=owner||!pair.Key||!pair.Key.inventory)continue;int change=RefreshInheritedItems(owner.inventory,pair.Key.inventory,pair.Key);Logger.LogInfo("[OPERATOR DRONE] Inventory change sync: "+pair.Key.name+" granted="+change);}}
 }
 /// <summary>
 /// Removes map entries whose summon or owner was destroyed, then destroyed processed masters along
 /// with their inheritedCounts keys, then fingerprints of owners that no longer own any tracked
 /// drone.
 /// </summary>
 void CleanupMissingSummons(){
  RemoveDestroyedKeys(ownedStationaryTurrets);RemoveDestroyedKeys(ownedOperatorDrones);
  // Destroyed masters test false under Unity's object check but stay in the set as references, so
  // they are collected first and removed after enumeration.
  staleMasters.Clear();foreach(var m in processed)if(!m)staleMasters.Add(m);
  foreach(var stale in staleMasters){
   processed.Remove(stale);List<ItemIndex> inherited;
   if(inheritedItems.TryGetValue(stale,out inherited)){foreach(ItemIndex item in inherited)inheritedCounts.Remove(new SnapshotKey(stale,item));inheritedItems.Remove(stale);}
  }
  staleMasters.Clear();
  var activeOperatorOwners=new HashSet<CharacterMaster>(ownedOperatorDrones.Values);
  var inactiveOperatorOwners=new List<CharacterMaster>();
  foreach(var owner in operatorInventoryFingerprints.Keys)if(!owner||!activeOperatorOwners.Contains(owner))inactiveOperatorOwners.Add(owner);
  foreach(var owner in inactiveOperatorOwners)operatorInventoryFingerprints.Remove(owner);
 }
 /// <summary>
 /// Gathers keys first because removing from a Dictionary during foreach throws.
 /// </summary>
 static void RemoveDestroyedKeys(Dictionary<CharacterMaster,CharacterMaster> dict){
  var stale=new List<CharacterMaster>();foreach(var pair in dict)if(!pair.Key||!pair.Value)stale.Add(pair.Key);foreach(var master in stale)dict.Remove(master);
 }
 /// <summary>
 /// Key for inheritedCounts, pairing a summon master with an item index.
 /// </summary>
 struct SnapshotKey:IEquatable<SnapshotKey>{
  readonly CharacterMaster master;readonly ItemIndex item;
  public SnapshotKey(CharacterMaster m,ItemIndex i){master=m;item=i;}
  public bool Equals(SnapshotKey other){return master==other.master&&item==other.item;}
  public override bool Equals(object obj){return obj is SnapshotKey&&Equals((SnapshotKey)obj);}
  /// <summary>
  /// ReferenceEquals skips Unity's overloaded null check. The hash multiplies the instance ID by
  /// 397 and XORs the item; for example ID 10 and item 3 give 3970 XOR 3 = 3969.
  /// </summary>
  public override int GetHashCode(){return (ReferenceEquals(master,null)?0:master.GetInstanceID())*397^(int)item;}
 }
 /// <summary>
 /// The stack count last set as the target for each summon and item; RefreshInheritedItems diffs
 /// against it, and CleanupMissingSummons removes a dead summon's keys.
 /// </summary>
 readonly Dictionary<SnapshotKey,int> inheritedCounts=new Dictionary<SnapshotKey,int>();
}
}
