using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace NoLimits {
    /// <summary>
    /// Tracks one quota wave per teleporter boss director, keyed by the director, so the spawn
    /// patches act only on directors that have an entry.
    /// </summary>
    internal static class TeleporterBossManager {
        // CombatDirectors are registered for the lifetime of the scene; live instances remove
        // their entry when the teleporter is destroyed.
        private static readonly Dictionary<CombatDirector, Wave> Waves=new Dictionary<CombatDirector,Wave>();
        internal static void Clear(){Waves.Clear();}
        /// <summary>
        /// Returns null for a destroyed director as well as an unregistered one, so every patch
        /// treats both as "no quota".
        /// </summary>
        internal static Wave Get(CombatDirector d){Wave w;return d&&Waves.TryGetValue(d,out w)?w:null;}
        /// <summary>
        /// Spawned only grows on a successful Spawn; Target is fixed when the wave begins;
        /// FailedAttempts drives the range widening.
        /// </summary>
        internal sealed class Wave { internal int Target, Spawned, FailedAttempts; internal DirectorCard Card; }

        // Teleporter companions look like bosses but use a separate director.
        // While a quota wave is active, disable it so it never consumes the regular quota.
        [HarmonyPatch(typeof(CombatDirector),nameof(CombatDirector.SetNextSpawnAsBoss))]
        static class CompanionQuota { static bool Prefix(CombatDirector __instance){
            var t=TeleporterInteraction.instance;
            // Skipping the original leaves the companion director with no credit and disabled for
            // as long as the boss director holds a wave.
            if(DifficultyManager.Server&&t&&__instance==t.companionBoss&&Get(t.bossDirector)!=null){
                __instance.monsterCredit=0; __instance.enabled=false; return false;
            } return true;
        } }

        // Create a quota only for a regular boss; a special teleporter boss is left
        // completely vanilla. Apply quota before the native wave seeds its spawn credit.
        [HarmonyPatch(typeof(CombatDirector),nameof(CombatDirector.SetNextSpawnAsBoss))]
        static class BeginWave {
            static void Prefix(CombatDirector __instance){
                var t=TeleporterInteraction.instance;
                // ContainsKey keeps a repeated SetNextSpawnAsBoss from re-rolling the quota or the
                // True card.
                if(!DifficultyManager.Server||!Rules.Enabled(Module.Bosses)||!DifficultyManager.Stage||!t||__instance!=t.bossDirector||Waves.ContainsKey(__instance))return;
                var cfg=NoLimitsPlugin.Settings;
                // Min/Max tolerate swapped settings; with min 5 and max 2 the target is drawn from
                // 2 to 5 inclusive.
                var w=new Wave{Target=RandomSource.Inclusive(Math.Min(cfg.TeleporterBossMin.Value,cfg.TeleporterBossMax.Value),Math.Max(cfg.TeleporterBossMin.Value,cfg.TeleporterBossMax.Value))};
                if(DifficultyManager.True&&cfg.TrueAllowRegularBossesEverywhere.Value){
                    // Keep True on the regular teleporter pool, but never substitute one of
                    // the rare, hidden-realm, or permanent companion bosses, nor replace a special
                    // encounter already set as the override.
                    var bosses=ContentPool.Cards.FindAll(ContentPool.TeleporterEligible);
                    // Returning before Waves.Add leaves no entry, so the postfix and the spawn
                    // patches all fall through to native behaviour.
                    if(bosses.Count==0){NoLimitsPlugin.Log.LogError("True boss pool unavailable; leaving native teleporter event unchanged."); return;}
                    var over=(DirectorCard)AccessTools.Field(typeof(CombatDirector),"_bossOverride").GetValue(__instance);
                    if(over==null||ContentPool.IsOrdinaryBoss(over.GetSpawnCard())) t.bossDirector.OverrideNextBossCard(bosses[RandomSource.Inclusive(0,bosses.Count-1)],false);
                }
                Waves.Add(__instance,w);
            }
            static void Postfix(CombatDirector __instance){
                var w=Get(__instance); if(w==null)return;
                // Read after the original runs so the card is the one the native code actually
                // chose, including any override.
                w.Card=(DirectorCard)AccessTools.Field(typeof(CombatDirector),"currentMonsterCard").GetValue(__instance);
                var over=(DirectorCard)AccessTools.Field(typeof(CombatDirector),"_bossOverride").GetValue(__instance);
                // Limit quota changes to a normal teleporter boss. Special events retain their exact
                // vanilla spawn request rather than risking an invalid multi-squad encounter.
                if(w.Card==null||(over!=null&&!ContentPool.IsOrdinaryBoss(w.Card.GetSpawnCard()))){
                    NoLimitsPlugin.Log.LogWarning("Special or unavailable teleporter encounter: native event preserved."); Waves.Remove(__instance); return;
                }
                // Both caps are set to the target so neither native limit stops the wave early.
                __instance.maximumNumberToSpawnBeforeSkipping=w.Target;
                __instance.maximumNumberOfSpawnsPerWaveOverride=w.Target;
                __instance.maxSquadCount=0u; __instance.ignoreTeamSizeLimit=true; __instance.skipSpawnIfTooCheap=false;
                __instance.resetMonsterCardIfFailed=false;
                // Private method, invoked by reflection.
                float elite=(float)AccessTools.Method(typeof(CombatDirector),"GetNextActiveEliteMultiplier").Invoke(__instance,null);
                // Match the native initial credit, but scale by the requested monster count.
                __instance.monsterCredit=Math.Max(1,w.Card.cost)*Math.Max(1f,elite)*w.Target+1f;
                __instance.minSeriesSpawnInterval=__instance.maxSeriesSpawnInterval=0.1f;
                NoLimitsPlugin.Log.LogInfo("TELEPORTER quota="+w.Target+" card="+w.Card.GetSpawnCard().name+" mode="+(DifficultyManager.True?"True":"Lite"));
            }
        }
        // Prevent a sequence from spending credit after the target is reached.
        [HarmonyPatch(typeof(CombatDirector),nameof(CombatDirector.AttemptSpawnOnTarget))]
        static class EnforceQuota {
            static bool Prefix(CombatDirector __instance,ref bool __result){
                var w=Get(__instance); if(!DifficultyManager.Server||w==null)return true;
                // Zeroing credit as well as refusing the attempt stops the series from continuing
                // once the target is met.
                if(w.Spawned>=w.Target){__instance.monsterCredit=0;__result=false;return false;} return true;
            }
            static void Postfix(CombatDirector __instance,bool __result){
                var w=Get(__instance); if(!DifficultyManager.Server||w==null||__result||w.Spawned>=w.Target)return;
                // Placement may fail on a crowded map; restart the wave and widen the spawn
                // distance every few failures.
                AccessTools.Field(typeof(CombatDirector),"hasStartedWave").SetValue(__instance,false); w.FailedAttempts++;
                // Every 8th failure multiplies the distance by 1.25, capped at 8: 1, 1.25, 1.5625
                // and so on.
                if(w.FailedAttempts%8==0){ __instance.minSpawnRange=0f; __instance.spawnDistanceMultiplier=Math.Min(8f,Math.Max(1f,__instance.spawnDistanceMultiplier)*1.25f); __instance.increaseSpawnDistanceOnFailure=true; }
            }
        }
        [HarmonyPatch(typeof(CombatDirector),nameof(CombatDirector.Spawn),new Type[]{typeof(CombatDirector.SpawnArgs)})]
        static class CountSuccess {
            static bool Prefix(CombatDirector __instance,ref CombatDirector.SpawnArgs __0,ref bool __result){
                var w=Get(__instance); if(!DifficultyManager.Server||w==null)return true;
                // Keeps the Swarms artifact from doubling each counted spawn, which would
                // overshoot the quota.
                if(__0.placementRule!=null) __0.placementRule.IgnoreSwarmsArtifact=true;
                // Second gate at Spawn itself, in case a spawn arrives without passing through
                // AttemptSpawnOnTarget.
                if(w.Spawned<w.Target)return true; __result=false; return false;
            }
            static void Postfix(CombatDirector __instance,bool __result){
                var w=Get(__instance); if(!DifficultyManager.Server||w==null||!__result)return;
                w.Spawned++; NoLimitsPlugin.Log.LogInfo("TELEPORTER spawned="+w.Spawned+"/"+w.Target);
            }
        }
        [HarmonyPatch(typeof(TeleporterInteraction),"OnDestroy")]
        static class Cleanup { static void Prefix(TeleporterInteraction __instance){if(__instance.bossDirector)Waves.Remove(__instance.bossDirector);} }
    }
}
