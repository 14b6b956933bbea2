/*
 * Changes item behavior on the server when the Items rule is enabled, by Harmony-patching
 * HealthComponent.TakeDamageProcess and a CharacterBody getter. A prefix pushes a per-thread Frame
 * for each damage call, and a hook after the CritGlassesVoid roll records how many activations
 * went beyond the first. The executed-character event turns that surplus, or a Guillotine-based
 * roll on elites, into deferred executions of the nearest eligible enemy. A second transpiler
 * routes the BearVoid power calls to VoidBearPower and passes each crit multiplier through
 * AdjustCrit, so crit chance above 100% adds extra multiplier steps.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using RoR2;
using UnityEngine;

namespace NoLimits
{
    internal static class ExecutionOverflowRules
    {
        /// <summary>
        /// Gates lens and execution work on being the server with the Items module rule on;
        /// Guillotine's postfix checks DifficultyManager.Active instead.
        /// </summary>
        private static bool Active => DifficultyManager.Server && Rules.Enabled(Module.Items);

        /// <summary>
        /// Install and Uninstall must be paired. A double subscription would call Executed twice
        /// per event, though the Used flag keeps the second call from scheduling anything for the
        /// same frame.
        /// </summary>
        internal static void Install() => GlobalEventManager.onServerCharacterExecuted += Executed;
        internal static void Uninstall() => GlobalEventManager.onServerCharacterExecuted -= Executed;

        /// <summary>
        /// Called from the transpiled TakeDamageProcess right after the CritGlassesVoid roll, and
        /// returns the roll result unchanged so the game's own branch is unaffected. It stores
        /// activations beyond the first in the innermost frame: an ActivationCount of 3 leaves Lens
        /// at 2, while 0 or 1 leaves 0. Rolls made while Execute deals its own damage are ignored.
        /// </summary>
        private static bool LensRoll(bool original, float chance, CharacterMaster master)
        {
            if (current != null && Active && !executing)
                current.Lens = System.Math.Max(0,
                    NativeProcOverflow.ActivationCount(original, chance, master) - 1);
            return original;
        }

        /// <summary>
        /// Reads the innermost frame, so it relies on the execution event being raised inside the
        /// TakeDamageProcess call whose prefix pushed that frame.
        /// </summary>
        private static void Executed(DamageReport report, float lost)
        {
            if (!Active || executing || current == null || current.Used
                || report == null || !report.attackerBody || !report.attackerBody.inventory
                || !report.victimBody) return;
            // Marking the frame used before anything else means a second execution event in the
            // same damage call schedules nothing more.
            current.Used = true;
            int lens = current.Lens;
            bool elite = false;
            // Fallback when the lens gave no surplus: an elite victim lets Guillotine stacks roll
            // at 13% per stack (3 stacks roll 39%). Surplus activations from that roll target
            // elites only.
            if (lens == 0 && report.victimBody.isElite)
            {
                int guillotine = report.attackerBody.inventory
                    .GetItemCountEffective(RoR2Content.Items.ExecuteLowHealthElite);
                if (guillotine > 0)
                {
                    lens = System.Math.Max(0, NativeProcOverflow.ActivationCount(true, 13f * guillotine,
                        report.attackerMaster) - 1);
                    elite = true;
                }
            }
            // Position and attacker are captured now because the work runs later; Execute
            // re-checks that the attacker object still has a CharacterBody.
            if (lens > 0)
                DeferredEffects.Schedule(Execute, lens, new object[]
                {
                    new Work
                    {
                        Position = report.victimBody.corePosition,
                        Attacker = report.attackerBody.gameObject,
                        EliteOnly = elite,
                    }
                }, report.damageInfo);
        }

        /// <summary>
        /// Excludes bodies whose object name begins with any listed prefix. The ordinal,
        /// case-sensitive prefix test also matches names that have a suffix appended.
        /// </summary>
        private static bool Story(CharacterBody body)
        {
            string name = body.name;
            return name.StartsWith("Brother", System.StringComparison.Ordinal)
                || name.StartsWith("VoidRaidCrab", System.StringComparison.Ordinal)
                || name.StartsWith("FalseSonBoss", System.StringComparison.Ordinal)
                || name.StartsWith("Providence", System.StringComparison.Ordinal)
                || name.StartsWith("SolusHeart", System.StringComparison.Ordinal)
                || name.StartsWith("SolusWing", System.StringComparison.Ordinal)
                || name.StartsWith("ScavLunar", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks the attacker's nearest eligible enemy within the configured radius of the original
        /// victim's position, and hits it once with a void-death damage packet.
        /// </summary>
        private static void Execute(object[] args, object[] locals)
        {
            Work work = (Work)args[0];
            CharacterBody attacker = work.Attacker
                ? work.Attacker.GetComponent<CharacterBody>() : null;
            if (!attacker) return;
            CharacterBody target = null;
            float range = NoLimitsPlugin.Settings.ExecutionOverflowRadius.Value;
            // Squared so it can be compared with squared distances without square roots; a radius
            // of 20 becomes 400.
            range *= range;
            TeamMask enemies = TeamMask.GetEnemyTeams(attacker.teamComponent.teamIndex);
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate || !candidate.healthComponent || !candidate.healthComponent.alive
                    || candidate.healthComponent.godMode || !candidate.teamComponent)
                    continue;
                // Players and neutral teams are skipped even if they count as enemies, as are
                // listed bodies and bodies flagged immune to executes or void death.
                if (!enemies.HasTeam(candidate.teamComponent.teamIndex)
                    || candidate.teamComponent.teamIndex == TeamIndex.Player
                    || candidate.teamComponent.teamIndex == TeamIndex.Neutral
                    || Story(candidate)
                    || (candidate.bodyFlags & (CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.ImmuneToVoidDeath)) != 0) continue;
                // Elite-only work needs an elite target, while ordinary lens work never targets
                // bosses.
                if (work.EliteOnly ? !candidate.isElite : candidate.isBoss) continue;
                float distance = (candidate.corePosition - work.Position).sqrMagnitude;
                if (distance >= range) continue;
                // Shrinking range to each accepted distance means later candidates qualify only if
                // strictly closer, so the loop ends holding the nearest one.
                range = distance;
                target = candidate;
            }
            if (!target) return;
            // The flag stays set across the nested damage call, so that call's lens roll and any
            // execution event it raises are ignored and no chain forms. The finally block clears
            // it even if TakeDamage throws.
            executing = true;
            try
            {
                // Damage of 1 with a zero proc coefficient relies on the VoidDeath type to kill.
                // The proc chain mask is copied from NativeProcOverflow's current damage info.
                target.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = work.Attacker, damage = 1f, procCoefficient = 0f,
                    procChainMask = NativeProcOverflow.CurrentInfo.procChainMask,
                    damageType = DamageType.BypassArmor | DamageType.BypassBlock
                        | DamageType.VoidDeath | DamageType.BypassOneShotProtection,
                    position = target.corePosition,
                });
                // Counts only targets that actually died, since checks inside TakeDamage can leave
                // them alive.
                if (!target.healthComponent.alive) Completed++;
            }
            finally { executing = false; }
        }

        /// <summary>
        /// One frame per TakeDamageProcess call; Previous links nested calls into a stack whose top
        /// is current.
        /// </summary>
        private sealed class Frame
        {
            internal Frame Previous;
            internal int Lens;
            internal bool Used;
        }

        /// <summary>
        /// Thread-static, so each thread keeps its own frame stack and executing flag.
        /// </summary>
        [ThreadStatic]
        private static Frame current;
        [ThreadStatic]
        private static bool executing;

        /// <summary>
        /// Running total of extra executions that killed their target; unlike the fields above, it
        /// is shared across threads.
        /// </summary>
        internal static int Completed;

        private sealed class Work
        {
            internal Vector3 Position;
            internal GameObject Attacker;
            internal bool EliteOnly;
        }

        [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.executeEliteHealthFraction),
            MethodType.Getter)]
        private static class Guillotine
        {
            /// <summary>
            /// Adds to the elite execute threshold the gap between 13% per Guillotine stack taken
            /// linearly and the same percentage converted to a reduction by Util. With no stacks,
            /// percent is 0.
            /// </summary>
            private static void Postfix(CharacterBody __instance, ref float __result)
            {
                if (!DifficultyManager.Active || !Rules.Enabled(Module.Items)
                    || !__instance.inventory) return;
                float percent = 13f
                    * __instance.inventory.GetItemCountEffective(RoR2Content.Items.ExecuteLowHealthElite);
                __result += percent / 100f - Util.ConvertAmplificationPercentageIntoReductionPercentage(percent) / 100f;
            }
        }

        [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamageProcess))]
        private static class Lens
        {
            /// <summary>
            /// Pushes a fresh frame for this damage call and hands it to the finalizer through
            /// __state.
            /// </summary>
            private static void Prefix(out Frame __state)
            {
                current = __state = new Frame { Previous = current };
            }

            /// <summary>
            /// Restores the previous frame whether or not the method threw, and returns the
            /// exception unchanged so Harmony rethrows it.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Frame __state)
            {
                if (__state != null) current = __state.Previous;
                return __exception;
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> input, ILGenerator generator)
            {
                // Set once the CritGlassesVoid item field is referenced, so the next
                // LocalCheckRoll call is taken as the lens roll.
                bool lens = false;
                int matched = 0;
                foreach (CodeInstruction instruction in input)
                {
                    if (instruction.operand is FieldInfo { DeclaringType: not null } field
                        && field.DeclaringType == typeof(DLC1Content.Items)
                        && field.Name == "CritGlassesVoid") lens = true;
                    if (lens && instruction.operand is MethodInfo method
                        && method.Name.Contains("g__LocalCheckRoll"))
                    {
                        // The roll's arguments, already on the stack, are saved to fresh locals
                        // and reloaded, so the call runs as before and copies remain for LensRoll.
                        LocalBuilder[] spill = method.GetParameters()
                            .Select(p => generator.DeclareLocal(p.ParameterType)).ToArray();
                        // Each store pops the last pushed argument first, so this loop runs
                        // backward.
                        for (int i = spill.Length - 1; i >= 0; i--)
                            yield return new CodeInstruction(OpCodes.Stloc, spill[i]);
                        for (int i = 0; i < spill.Length; i++)
                            yield return new CodeInstruction(OpCodes.Ldloc, spill[i]);
                        yield return instruction;
                        // After the roll, the first two saved arguments follow its bool result to
                        // match LensRoll's chance and master parameters. This assumes the local
                        // function's parameters begin with a float and a CharacterMaster.
                        yield return new CodeInstruction(OpCodes.Ldloc, spill[0]);
                        yield return new CodeInstruction(OpCodes.Ldloc, spill[1]);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                            typeof(ExecutionOverflowRules), nameof(LensRoll)));
                        lens = false;
                        matched++;
                        continue;
                    }
                    yield return instruction;
                }
                // Exactly one anchor must match; any other count aborts the patch rather than
                // hooking the wrong roll.
                if (matched != 1) throw new System.InvalidOperationException(
                    $"Lost Seer roll anchor changed: {matched}");
            }
        }
    }

    /// <summary>
    /// Stacking rules applied inside TakeDamageProcess; unless the server and the Items rule are
    /// active, each helper returns the game's own value.
    /// </summary>
    internal static class ItemStackingManager
    {
        /// <summary>
        /// When active, basis is ignored and only stacks matter: 1 stack gives 13.5/15 = 0.9 and 3
        /// stacks give 0.3. Large counts floor at Time.fixedDeltaTime/15, and stacks below 1 count
        /// as 1.
        /// </summary>
        internal static float VoidBearPower(float basis, float stacks)
        {
            if (!DifficultyManager.Server || !Rules.Enabled(Module.Items))
                return Mathf.Pow(basis, stacks);
            return Mathf.Max(Time.fixedDeltaTime, 13.5f / Mathf.Max(1f, stacks)) / 15f;
        }

        internal static float OverflowCritMultiplier(CharacterBody attacker)
            => AdjustCrit(attacker.critMultiplier, attacker);

        /// <summary>
        /// Each whole 100% of crit chance over 100 adds one step of original - 1, and the
        /// fractional remainder becomes the percent chance of one more step. For example, crit 250
        /// with original 2 gives chances 1.5: one sure step plus a 50% roll, so the result is 3 or
        /// 4. The result is clamped to float.MaxValue.
        /// </summary>
        internal static float AdjustCrit(float original, CharacterBody attacker)
        {
            if (!DifficultyManager.Server || !Rules.Enabled(Module.Items)
                || attacker.crit <= 100f) return original;
            double chances = (attacker.crit - 100d) / 100d;
            double multiplier = System.Math.Floor(chances);
            if (Util.CheckRoll((float)((chances - multiplier) * 100d), attacker.master))
                multiplier++;
            double added = original + multiplier * (original - 1f);
            return (float)System.Math.Min(float.MaxValue, added);
        }

        internal static float ApplyCritOverflow(float original, DamageInfo info)
        {
            // With no attacker, or an attacker without a CharacterBody, the multiplier passes
            // through unchanged.
            CharacterBody attacker = info != null && info.attacker
                ? info.attacker.GetComponent<CharacterBody>() : null;
            if (!attacker) return original;
            return AdjustCrit(original, attacker);
        }

        [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamageProcess))]
        private static class DamageRules
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> input)
            {
                // Only the (float, float) overload of Mathf.Pow is matched.
                MethodInfo fpow = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow),
                    new[] { typeof(float), typeof(float) });
                MethodInfo criticalMultiplier = AccessTools.PropertyGetter(
                    typeof(CharacterBody), nameof(CharacterBody.critMultiplier));
                int crits = 0, pows = 0;
                bool voidBear = false;
                foreach (CodeInstruction instruction in input)
                {
                    if (instruction.operand is FieldInfo { DeclaringType: not null } field
                        && field.DeclaringType == typeof(DLC1Content.Items)
                        && field.Name == "BearVoid") voidBear = true;
                    // After the BearVoid field is seen, the next two Pow calls are redirected.
                    // VoidBearPower takes the same (float, float) arguments, so the stack is
                    // unchanged.
                    if (voidBear && instruction.Calls(fpow))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ItemStackingManager),
                            nameof(VoidBearPower));
                        if (++pows == 2) voidBear = false;
                    }
                    yield return instruction;
                    // Each critMultiplier read leaves its value on the stack. Loading argument 1,
                    // the DamageInfo of this instance method, lets ApplyCritOverflow replace that
                    // value in place.
                    if (!instruction.Calls(criticalMultiplier)) continue;
                    crits++;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ItemStackingManager), nameof(ApplyCritOverflow)));
                }
                // Exactly one crit read and two Pow calls must be found; otherwise the patch
                // throws instead of applying only in part.
                if (crits != 1 || pows != 2) throw new System.InvalidOperationException(
                    $"Item IL changed: crit={crits} voidBear={pows}");
            }
        }
    }
}
