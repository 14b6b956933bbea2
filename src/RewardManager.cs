/*
 * Replaces the gold and experience from a server-side kill with random amounts from 1 to 1000. A
 * prefix on OnKilledServer opens a per-thread scope with the rolled values, the rewritten body
 * sends its money and experience awards through KillGold and KillXp, and the finalizer restores
 * the outer scope.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace NoLimits {
    internal static class RewardManager {
        [System.ThreadStatic]
        static RewardScope current;
        internal sealed class RewardScope { internal uint Gold; internal ulong Xp; internal RewardScope Previous; internal bool GoldUsed; internal bool XpUsed; }
        /// <summary>
        /// Only the first award in a scope is replaced; later calls, or calls with no scope, keep
        /// the native amount.
        /// </summary>
        static uint KillGold(uint original) { if (current == null || current.GoldUsed) return original; current.GoldUsed = true; return current.Gold; }
        static ulong KillXp(ulong original) { if (current == null || current.XpUsed) return original; current.XpUsed = true; return current.Xp; }
        [HarmonyPatch(typeof(DeathRewards), nameof(DeathRewards.OnKilledServer))] static class Kill {
            static void Prefix(DeathRewards __instance, DamageReport __0, out RewardScope __state) {
                // The outer scope is saved before any early return, and current is cleared so an
                // ineligible or nested kill never reuses an outer kill's values.
                __state = new RewardScope { Previous = current }; current = null;
                if (!DifficultyManager.Server || !Rules.Enabled(Module.Rewards) || __0 == null || !__0.victimBody || !__0.attackerBody || __0.victimTeamIndex == TeamIndex.Player || __0.victimTeamIndex == TeamIndex.Neutral) return;
                CharacterBody victim = __0.victimBody; string name = victim.name.Replace("(Clone)", "");
                // Champions count only when their name without the clone suffix is in BossBodies.
                if (victim.isChampion && !ContentPool.BossBodies.Contains(name)) return;
                __state.Gold = (uint)RandomSource.Inclusive(1, 1000); __state.Xp = (ulong)RandomSource.Inclusive(1, 1000); current = __state;
            }
            /// <summary>
            /// Runs even when the original throws, restoring the saved scope and rethrowing any
            /// exception unchanged.
            /// </summary>
            static System.Exception Finalizer(System.Exception __exception, RewardScope __state) { if (__state != null) current = __state.Previous; return __exception; }
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input, ILGenerator generator) {
                int money = 0, exp = 0; LocalBuilder used = null;
                foreach (CodeInstruction instruction in input) {
                    MethodInfo method = instruction.operand as MethodInfo;
                    // The top stack value is parked in a bool local so KillGold can replace the
                    // uint beneath it, then pushed back before GiveTeamMoney runs.
                    if (method != null && method.DeclaringType == typeof(TeamManager) && method.Name == "GiveTeamMoney")
                    { used = generator.DeclareLocal(typeof(bool)); yield return new CodeInstruction(OpCodes.Stloc, used); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RewardManager), "KillGold")); yield return new CodeInstruction(OpCodes.Ldloc, used); money++; }
                    if (method != null && method.DeclaringType == typeof(ExperienceManager) && method.Name == "AwardExperience")
                    { yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RewardManager), "KillXp")); exp++; }
                    yield return instruction;
                }
                // Patching fails unless exactly one money call and one experience call were found.
                if (money != 1 || exp != 1) throw new System.InvalidOperationException($"Native death reward sites changed: {money}/{exp}");
            }
        }
        /// <summary>
        /// While a scope is open, the getter reports the rolled gold even after KillGold has used
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(DeathRewards), "get_goldReward")]
        static class PositiveGold { static void Postfix(ref uint __result) { if (current != null) __result = current.Gold; } }
    }
}
