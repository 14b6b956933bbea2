/*
 * Registers two extra difficulties and gates a set of gameplay modules on them, with settings read
 * from the BepInEx config file. Awake builds the config, registers the difficulties and the sync
 * message, applies every Harmony patch in the assembly and installs the managers, while run start
 * and destroy events reseed the random source and clear per-run state. While a server runs one of
 * the two difficulties, Update broadcasts a settings snapshot with team experience once per
 * unscaled second; clients adopt it, and Rules.Enabled then prefers the received module mask over
 * local config. After the game finishes loading, coroutines wait for the optional quality plugin
 * and use reflection to map its quality variants back to base items.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace NoLimits;
/// <summary>
/// Static fields hold the last values a client accepted, and instance fields are the wire payload.
/// The layout is fixed: two floats, two bools, one byte of module flags, then six ulongs of
/// experience.
/// </summary>
public sealed class SettingsSnapshot:INetMessage {
/// <summary>
/// Deserialize reads exactly experience.Length values, so the array length must match on both ends.
/// Six covers team indices 0 through 5.
/// </summary>
float xp,enemy;bool playerCap,enemyCap;Module modules;ulong[] experience=new ulong[6];
internal static Module Modules;internal static bool Received;internal static float Xp,Enemy;
internal static bool RemovePlayerCap,RemoveEnemyCap;
/// <summary>
/// The networking API needs this parameterless constructor to create an instance before it calls
/// Deserialize.
/// </summary>
public SettingsSnapshot(){}
/// <summary>
/// The bool argument only selects this overload. It reads the current config, and reads team
/// experience only when a TeamManager exists; otherwise the six entries stay zero.
/// </summary>
internal SettingsSnapshot(bool capture){
xp=NoLimitsPlugin.Settings.PlayerXpRequirementMultiplier.Value;enemy=NoLimitsPlugin.Settings.EnemyLevelScalingMultiplier.Value;
playerCap=NoLimitsPlugin.Settings.RemovePlayerLevelCap.Value;enemyCap=NoLimitsPlugin.Settings.RemoveEnemyLevelCap.Value;
modules=NoLimitsPlugin.Settings.Modules;
if(TeamManager.instance)for(int a=0;a<experience.Length;a++)experience[a]=TeamManager.instance.GetTeamExperience((TeamIndex)a);}
/// <summary>
/// The write order must match Deserialize field for field. The module mask is cast to a byte, so
/// only flags within the low eight bits reach clients.
/// </summary>
public void Serialize(NetworkWriter w){w.Write(xp);w.Write(enemy);w.Write(playerCap);w.Write(enemyCap);w.Write((byte)modules);foreach(ulong x in experience)w.Write(x);}
public void Deserialize(NetworkReader r){xp=r.ReadSingle();enemy=r.ReadSingle();playerCap=r.ReadBoolean();enemyCap=r.ReadBoolean();modules=(Module)r.ReadByte();for(int a=0;a<experience.Length;a++)experience[a]=r.ReadUInt64();}
public void OnReceived(){
if(NetworkServer.active||xp<.001f||xp>1000||enemy<.001f||enemy>1000||float.IsNaN(xp)||float.IsNaN(enemy))return;
// This is true for the first message after Reset or when any setting differs. Experience is not
// compared, so experience updates alone never count as a change.
bool changed=!Received||Xp!=xp||Enemy!=enemy||RemovePlayerCap!=playerCap||RemoveEnemyCap!=enemyCap||Modules!=modules;
Xp=xp;Enemy=enemy;RemovePlayerCap=playerCap;RemoveEnemyCap=enemyCap;Received=true;Modules=modules;
// Each team's experience is pushed through reflection, and the method is looked up again on every
// message. This only happens while the run uses one of the two difficulties.
if(DifficultyManager.Active&&TeamManager.instance)for(int a=0;a<experience.Length;a++)AccessTools.Method(typeof(TeamManager),"SetTeamExperience")
.Invoke(TeamManager.instance,new object[]{(TeamIndex)a,experience[a]});
// Stats are marked dirty only when settings changed, so bodies recalculate with the new
// multipliers without doing so every second.
if(changed)foreach(CharacterBody body in CharacterBody.readOnlyInstancesList)if(body)body.MarkAllStatsDirty();
}
/// <summary>
/// Called at run end, so the next run's first snapshot counts as changed and Rules.Enabled falls
/// back to local config until that snapshot arrives.
/// </summary>
internal static void Reset()=>Received=false;
}

/// <summary>
/// Owns every bound config entry. Modules rebuilds the flag mask from the entries on each access,
/// so edits to the config file take effect at the next read.
/// </summary>
internal sealed class NoLimitsConfig {
internal ConfigEntry<int> TeleporterBossMin,TeleporterBossMax,ChestDropMin,ChestDropMax,ExtraProcBudgetPerFrame;
internal ConfigEntry<float> ExecutionOverflowRadius;
internal ConfigEntry<float> ChestCreditMultiplier,LiteMonsterCreditMultiplier,TrueMonsterCreditMultiplier,LiteSpawnIntervalMultiplier,TrueSpawnIntervalMultiplier,PlayerXpRequirementMultiplier,EnemyLevelScalingMultiplier;
internal ConfigEntry<bool> AllowLegendaryChestsEverywhere,TrueAllowCrossStageMonsters,TrueAllowRegularBossesEverywhere,RemovePlayerLevelCap,RemoveEnemyLevelCap;
internal ConfigEntry<bool> EnableItemRules,EnableChestLoot,EnableChestSpawns,EnableRewards,EnableLevels,EnableDirector,EnableTeleporterBosses;
/// <summary>
/// Each enabled toggle contributes its flag. With everything on except EnableDirector, the mask
/// holds every flag but Module.Director.
/// </summary>
internal Module Modules=>
(EnableItemRules.Value?Module.Items:0)|(EnableChestLoot.Value?Module.Loot:0)|(EnableChestSpawns.Value?Module.Chests:0)
|(EnableRewards.Value?Module.Rewards:0)|(EnableLevels.Value?Module.Levels:0)|(EnableDirector.Value?Module.Director:0)
|(EnableTeleporterBosses.Value?Module.Bosses:0);
internal NoLimitsConfig(ConfigFile c){
EnableItemRules=c.Bind("Modules","EnableItemRules",true,"Enable linear stacking and proc overflow on No Limits difficulties.");
EnableChestLoot=c.Bind("Modules","EnableChestLoot",true,"Enable independent multi-drop chest loot.");
EnableChestSpawns=c.Bind("Modules","EnableChestSpawns",true,"Enable extra chest generation.");
EnableRewards=c.Bind("Modules","EnableRewards",true,"Replace ordinary kill gold and XP rewards.");
EnableLevels=c.Bind("Modules","EnableLevels",true,"Enable extended player and ambient progression.");
EnableDirector=c.Bind("Modules","EnableDirector",true,"Enable accelerated and expanded native Directors.");
EnableTeleporterBosses=c.Bind("Modules","EnableTeleporterBosses",true,"Enable native teleporter boss count selection.");
// Defaults to 32 extra proc executions per frame and accepts 1 to 4096.
ExtraProcBudgetPerFrame=c.Bind("Performance","ExtraProcBudgetPerFrame",32,new ConfigDescription("Additional native proc executions per rendered server frame. Excess waits in a compact queue; no enemy count cap.",new AcceptableValueRange<int>(1,4096)));
ExecutionOverflowRadius=Float(c,"Items","ExecutionOverflowRadius",60);
TeleporterBossMin=c.Bind("Bosses","TeleporterBossMin",1,new ConfigDescription("Inclusive minimum, rolled once by server for the native teleporter event.",new AcceptableValueRange<int>(1,128)));
TeleporterBossMax=c.Bind("Bosses","TeleporterBossMax",4,new ConfigDescription("Inclusive maximum; each integer is equally likely. No ambient Lite event.",new AcceptableValueRange<int>(1,128)));
ChestDropMin=c.Bind("Loot","ChestDropMin",1,new ConfigDescription("Inclusive independent chest rolls.",new AcceptableValueRange<int>(1,128)));
ChestDropMax=c.Bind("Loot","ChestDropMax",8,new ConfigDescription("Inclusive independent chest rolls.",new AcceptableValueRange<int>(1,128)));
ChestCreditMultiplier=Float(c,"Loot","ChestCreditMultiplier",5);
AllowLegendaryChestsEverywhere=c.Bind("Loot","AllowLegendaryChestsEverywhere",true,"Add legendary chests to ordinary stage chest categories.");
LiteMonsterCreditMultiplier=Float(c,"Director","LiteMonsterCreditMultiplier",8);
TrueMonsterCreditMultiplier=Float(c,"Director","TrueMonsterCreditMultiplier",12);
LiteSpawnIntervalMultiplier=Float(c,"Director","LiteSpawnIntervalMultiplier",.2f);
TrueSpawnIntervalMultiplier=Float(c,"Director","TrueSpawnIntervalMultiplier",.15f);
TrueAllowCrossStageMonsters=c.Bind("Director","TrueAllowCrossStageMonsters",true,"Use verified ordinary stage cards across stages in True.");
TrueAllowRegularBossesEverywhere=c.Bind("Director","TrueAllowRegularBossesEverywhere",true,"Include allowlisted ordinary bosses in True ambient and teleporter pools.");
PlayerXpRequirementMultiplier=Float(c,"Levels","PlayerXpRequirementMultiplier",.4f);
// Bound directly rather than through Float so it carries its own description, but it uses the same
// .001 to 1000 range.
EnemyLevelScalingMultiplier=c.Bind("Levels","EnemyLevelScalingMultiplier",10f,new ConfigDescription("Monster progression through ambient level. 10 = 1000% of normal growth; 1 = 100%, 0.5 = 50%, 20 = 2000%. Does not multiply player XP or kill rewards. Applies only to No Limits difficulties while EnableLevels is true.",new AcceptableValueRange<float>(.001f,1000)));
RemovePlayerLevelCap=c.Bind("Levels","RemovePlayerLevelCap",true,"Use monotone quadratic XP progression beyond the native table.");
RemoveEnemyLevelCap=c.Bind("Levels","RemoveEnemyLevelCap",true,"Remove ambient level 99 cap, bounded only by native int/float representation.");
}
/// <summary>
/// Gives every float setting the same description and the .001 to 1000 range that OnReceived also
/// enforces on synced values.
/// </summary>
static ConfigEntry<float> Float(ConfigFile c,string s,string key,float value)=>c.Bind(s,key,value,new ConfigDescription("Applies only to No Limits difficulties.",new AcceptableValueRange<float>(.001f,1000)));
}

internal static class Rules {
/// <summary>
/// Once a snapshot is received, the server's mask wins. If a received mask lacks Items,
/// Enabled(Items) is false even when the local config enables it. The server returns early in
/// OnReceived, so it never sets Received and always uses its own config.
/// </summary>
internal static bool Enabled(Module module)=>((SettingsSnapshot.Received?SettingsSnapshot.Modules:NoLimitsPlugin.Settings.Modules)&module)!=0;
}

/// <summary>
/// All players must have the same mod version, which lets both sides assume the same snapshot
/// layout and Module flags.
/// </summary>
[BepInPlugin(Guid,"No Limits","0.2.1")][BepInDependency("com.bepis.r2api.language")][BepInDependency("com.bepis.r2api.director")][BepInDependency("com.bepis.r2api.difficulty")][BepInDependency("com.bepis.r2api.networking")][BepInDependency("com.bepis.r2api.proctype")][BepInDependency("com.bepis.r2api.recalculatestats")][BepInDependency("com.Gorakh.ItemQualities",BepInDependency.DependencyFlags.SoftDependency)][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class NoLimitsPlugin:BaseUnityPlugin {
/// <summary>
/// Log and Settings are assigned at the start of Awake, and the static helpers read them from then
/// on.
/// </summary>
public const string Guid="local.example.nolimits";internal static BepInEx.Logging.ManualLogSource Log;internal static NoLimitsConfig Settings;
Harmony harmony;float syncAt;
/// <summary>
/// Settings is created before anything that reads it, and the message type is registered before
/// Update can send. Run and load events are hooked last, after the managers are installed.
/// </summary>
void Awake(){Log=Logger;Settings=new(Config);DifficultyManager.Register();NativeProcOverflow.Initialize();NetworkingAPI.RegisterMessageType<SettingsSnapshot>();harmony=new(Guid);harmony.PatchAll(typeof(NoLimitsPlugin).Assembly);MonsterDirectorManager.Install();ChestSpawnManager.Install();ContinuousItemRules.Install();ExecutionOverflowRules.Install();Run.onRunStartGlobal+=Begin;Run.onRunDestroyGlobal+=End;RoR2Application.onLoadFinished+=Loaded;Logger.LogInfo("No Limits loaded; native teleporter wave quotas, no Lite boss timer.");}
/// <summary>
/// DeferredEffects ticks on every frame. syncAt starts at zero, so the first snapshot goes out on
/// the first qualifying frame and then at most once per unscaled second, unaffected by time scale.
/// </summary>
void Update(){DeferredEffects.Tick();if(DifficultyManager.Server&&Time.unscaledTime>=syncAt){syncAt=Time.unscaledTime+1;new SettingsSnapshot(true).Send(R2API.Networking.NetworkDestination.Clients);}}
/// <summary>
/// Runs after game content has loaded. The three coroutines are driven by this plugin's
/// MonoBehaviour.
/// </summary>
void Loaded(){StartCoroutine(QualityCompatibility.Initialize());StartCoroutine(NativeProcOverflow.Install(harmony));StartCoroutine(ContentPool.Load());}
/// <summary>
/// The random source is reseeded from the run seed only on the two difficulties, so rolls repeat
/// for the same seed.
/// </summary>
static void Begin(Run run){if(!DifficultyManager.Active)return;RandomSource.Reset(run.seed);Log.LogInfo("Selected "+(DifficultyManager.True?"No Limits True":"No Limits Lite"));}
/// <summary>
/// Clears per-run state after every run, whatever the difficulty.
/// </summary>
static void End(Run run){TeleporterBossManager.Clear();MonsterDirectorManager.Clear();DeferredEffects.Clear();SettingsSnapshot.Reset();}
/// <summary>
/// Unhooks events and uninstalls managers before removing the Harmony patches. The null-conditional
/// covers an Awake that stopped before the Harmony instance was created.
/// </summary>
void OnDestroy(){Run.onRunStartGlobal-=Begin;Run.onRunDestroyGlobal-=End;RoR2Application.onLoadFinished-=Loaded;MonsterDirectorManager.Uninstall();ChestSpawnManager.Uninstall();ContinuousItemRules.Uninstall();ExecutionOverflowRules.Uninstall();NativeProcOverflow.Uninstall();harmony?.UnpatchAll(Guid);ContentPool.Dispose();}
}

internal static class DifficultyManager {
internal static DifficultyIndex Lite,TrueIndex;
/// <summary>
/// False whenever no run exists, as are True and Server.
/// </summary>
internal static bool Active=>Run.instance&&(Run.instance.selectedDifficulty==Lite||Run.instance.selectedDifficulty==TrueIndex);
internal static bool True=>Run.instance&&Run.instance.selectedDifficulty==TrueIndex;
internal static bool Server=>NetworkServer.active&&Active;
/// <summary>
/// True only for ordinary stage scenes that are not the final stage. It is false when the scene
/// info, its scene definition or either check fails.
/// </summary>
internal static bool Stage=>SceneInfo.instance&&SceneInfo.instance.sceneDef&&SceneInfo.instance.sceneDef.sceneType==SceneType.Stage&&!SceneInfo.instance.sceneDef.isFinalStage;
internal static void Register(){
LanguageAPI.Add("NOLIMITS_LITE_NAME","No Limits Lite");LanguageAPI.Add("NOLIMITS_TRUE_NAME","No Limits True");
LanguageAPI.Add("NOLIMITS_LITE_DESCRIPTION","Accelerated local enemies. Native teleporter event: 1–4 bosses. Increased loot and progression.");
LanguageAPI.Add("NOLIMITS_TRUE_DESCRIPTION","Cross-stage enemies and ordinary bosses in the Director. Teleporter event: 1–4 bosses. Increased loot and progression.");
// The returned indices are what Active and True compare against, so Register must run before any
// run starts.
Lite=DifficultyAPI.AddDifficulty(new(3,"NOLIMITS_LITE_NAME","Textures/DifficultyIcons/texDifficultyHardIcon","NOLIMITS_LITE_DESCRIPTION",new Color(.8f,.3f,1),"NL-Lite",true));
TrueIndex=DifficultyAPI.AddDifficulty(new(3,"NOLIMITS_TRUE_NAME","Textures/DifficultyIcons/texDifficultyHardIcon","NOLIMITS_TRUE_DESCRIPTION",new Color(1,.15f,.2f),"NL-True",true));
}
}

/// <summary>
/// Uses a fixed seed until a run starts, then a seed derived from the run seed. Inclusive adds one
/// because RangeInt excludes its maximum: Inclusive(1,4) calls RangeInt(1,5) and yields 1 to 4.
/// </summary>
internal static class RandomSource {static Xoroshiro128Plus rng=new(7812341UL);internal static void Reset(ulong seed)=>rng=new(seed^5651820073064166515UL);internal static int Inclusive(int min,int max)=>rng.RangeInt(min,max+1);internal static float Unit()=>rng.nextNormalizedFloat;}
internal static class QualityCompatibility {
internal const string Guid="com.Gorakh.ItemQualities";internal static bool Enabled,Ready;internal static string Version="absent";
static readonly Dictionary<ItemIndex,ItemIndex> BaseItems=new();internal static readonly List<DirectorCard> ChestCards=new();
static MethodInfo itemOfQuality,pickupQuality,pickupOfQuality;static Type qualityTier;
internal static IEnumerator Initialize(){
// Without the quality plugin, Ready is set while Enabled stays false, so BaseItem, Variant and
// PreserveQuality pass their inputs through.
if(!Chainloader.PluginInfos.TryGetValue(Guid,out BepInEx.PluginInfo info)){Ready=true;yield break;}
Version=info.Metadata.Version.ToString();var assembly=info.Instance.GetType().Assembly;
var catalog=assembly.GetType("ItemQualities.QualityCatalog");qualityTier=assembly.GetType("ItemQualities.QualityTier");
if(catalog==null||qualityTier==null){NoLimitsPlugin.Log.LogError("Quality catalog API unavailable: "+Version);Ready=true;yield break;}
var availabilityField=catalog.GetField("Availability",BindingFlags.Public|BindingFlags.Static);
// Waits one frame at a time until the catalog reports itself available. If the field is missing,
// it continues at once.
if(availabilityField!=null)while(!((ResourceAvailability)availabilityField.GetValue(null)).available)yield return null;
itemOfQuality=catalog.GetMethod("GetItemIndexOfQuality",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(ItemIndex),qualityTier},null);
pickupQuality=catalog.GetMethod("GetQualityTier",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(PickupIndex)},null);
pickupOfQuality=catalog.GetMethod("GetPickupIndexOfQuality",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(PickupIndex),qualityTier},null);
if(itemOfQuality==null){NoLimitsPlugin.Log.LogError("Quality item mapping API changed: "+Version);Ready=true;yield break;}
// Each item is queried with the tier value -1. An item is recorded only when the result is neither
// None nor the item itself, so items that map to themselves are left out of the table.
for(int i=0;i<ItemCatalog.itemCount;i++){var item=(ItemIndex)i;var baseItem=(ItemIndex)itemOfQuality.Invoke(null,new object[]{item,Enum.ToObject(qualityTier,-1)});if(baseItem!=ItemIndex.None&&baseItem!=item)BaseItems[item]=baseItem;}
// The '+' in the name addresses a nested type through reflection.
var spawnCards=assembly.GetType("ItemQualities.ItemQualitiesContent+SpawnCards");
if(spawnCards!=null)foreach(string name in new[]{"QualityChest1","QualityChest2"}){
var field=spawnCards.GetField(name,BindingFlags.Public|BindingFlags.Static);
var card=field==null?null:field.GetValue(null)as SpawnCard;
// Only cards whose prefab has a ChestBehavior are kept, each with weight 1 and no stage-completion
// requirement.
if(card&&card.prefab&&card.prefab.GetComponent<ChestBehavior>())ChestCards.Add(new DirectorCard{spawnCard=card,selectionWeight=1,minimumStageCompletions=0});}
Enabled=true;Ready=true;NoLimitsPlugin.Log.LogInfo("Quality "+Version+" compatibility active: "+BaseItems.Count+" variants, "+ChestCards.Count+" quality chest cards. Effective counts remain owned by Quality.");
}
internal static ItemIndex BaseItem(ItemIndex index)=>Enabled&&BaseItems.TryGetValue(index,out var baseItem)?baseItem:index;
/// <summary>
/// Calls the catalog through reflection on every use, converting the int tier to the plugin's enum.
/// </summary>
internal static ItemIndex Variant(ItemIndex baseItem,int tier)=>Enabled?(ItemIndex)itemOfQuality.Invoke(null,new object[]{baseItem,Enum.ToObject(qualityTier,tier)}):baseItem;
/// <summary>
/// Compares by reference against each cached card.
/// </summary>
internal static bool IsQualityChest(SpawnCard card){foreach(var item in ChestCards)if(item.GetSpawnCard()==card)return true;return false;}
/// <summary>
/// The replacement pickup is never given a lower quality than the original. If the original is tier
/// 2 and the next is tier 0, next becomes its tier-2 counterpart; if next is already tier 3, it is
/// returned unchanged.
/// </summary>
internal static UniquePickup PreserveQuality(UniquePickup original,UniquePickup next){
if(!Enabled||pickupQuality==null||pickupOfQuality==null)return next;
var originalQuality=pickupQuality.Invoke(null,new object[]{original.pickupIndex});
if(Convert.ToInt32(originalQuality)>Convert.ToInt32(pickupQuality.Invoke(null,new object[]{next.pickupIndex})))next=next.WithPickupIndex((PickupIndex)pickupOfQuality.Invoke(null,new object[]{next.pickupIndex,originalQuality}));
return next;
}
}
