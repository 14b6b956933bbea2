/*
 * Raises Death Mark's damage multiplier with the applying attacker's item stacks, on the server
 * with the Items module enabled. ProcDeathMark hooks record the attacker's effective count on a
 * victim newly gaining the buff; the transpiler then passes the 1.5 constant after the buff check,
 * plus the damaged HealthComponent, through Factor. Each stack past the first adds 0.5: three
 * stacks give 1.5 + 1.0 = 2.5.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Reflection.Emit; using HarmonyLib; using RoR2; using UnityEngine; namespace NoLimits { internal static class DeathMarkRule { internal static float Factor(float original, HealthComponent target) { if (!DifficultyManager.Server || !Rules.Enabled(Module.Items) || !target) return original; AppliedMark applied = target.GetComponent<AppliedMark>(); return original + .5f * Math.Max(0, applied ? applied.Stacks - 1 : 0); }
        /// <summary>
        /// Per-victim count, overwritten only by the next fresh application.
        /// </summary>
        private sealed class AppliedMark : MonoBehaviour { internal int Stacks; }
        [HarmonyPatch(typeof(GlobalEventManager), "ProcDeathMark")]
        private static class Applied { private static void Prefix(CharacterBody victimBody, out bool __state) { __state = victimBody && victimBody.HasBuff(RoR2Content.Buffs.DeathMark); }
            /// <summary>
            /// __state is true if the victim already had the buff, so re-procs keep the earlier
            /// count.
            /// </summary>
            private static void Postfix(CharacterBody victimBody, CharacterMaster attackerMaster, bool __state) { if (!DifficultyManager.Server || !Rules.Enabled(Module.Items) || __state || !victimBody || !attackerMaster || !attackerMaster.inventory || !victimBody.HasBuff(RoR2Content.Buffs.DeathMark)) return;
                AppliedMark applied = victimBody.GetComponent<AppliedMark>(); if (!applied) applied = victimBody.gameObject.AddComponent<AppliedMark>();
                applied.Stacks = attackerMaster.inventory.GetItemCountEffective(RoR2Content.Items.DeathMark);
            }
        }
        /// <summary>
        /// Throws unless exactly one 1.5 follows a Death Mark reference, failing at patch time
        /// rather than scaling another value.
        /// </summary>
        [HarmonyPatch(typeof(HealthComponent), "TakeDamageProcess")]
        private static class Damage { private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) { bool anchored = false; int matches = 0; foreach (CodeInstruction instruction in input) { if (instruction.operand is FieldInfo field && field.DeclaringType == typeof(RoR2Content.Buffs) && field.Name == "DeathMark") anchored = true; yield return instruction; if (anchored && instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 1.5f) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DeathMarkRule), "Factor")); anchored = false; matches++; } } if (matches != 1) throw new InvalidOperationException("Death Mark damage anchor changed: " + matches); } } }
}
