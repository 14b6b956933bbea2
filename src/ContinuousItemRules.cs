/*
 * Replaces the game's per-stack item formulas with linear or uncapped versions while the item
 * rules are active. Stat bonuses come through the RecalculateStatsAPI hook that Install adds and
 * Uninstall removes. Everything else is a Harmony prefix, postfix or transpiler that either
 * overwrites a result or splices calls to the private static helpers of this class into the game's
 * IL. Those helpers check Active on every call and hand back the game's own value or formula when
 * it is false, so the patched IL stays valid whether or not the rules are on. Two transpilers
 * count the sites they rewrite and throw when the game's code no longer has the expected shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace NoLimits
{
    internal static class ContinuousItemRules
    {
        /// <summary>
        /// Evaluated on every access rather than cached, so switching the difficulty or the item
        /// module applies at the next stat recalculation or patched call.
        /// </summary>
        private static bool Active => DifficultyManager.Active && Rules.Enabled(Module.Items);

        /// <summary>
        /// Attaches only the stat hook; the nested Harmony classes are not touched here.
        /// </summary>
        internal static void Install()
        {
            RecalculateStatsAPI.GetStatCoefficients += Stats;
        }

        internal static void Uninstall()
        {
            // Detaches the same Stats delegate that Install attached.
            RecalculateStatsAPI.GetStatCoefficients -= Stats;
        }

        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Bodies without an inventory get no bonus; Unity's bool test also treats a destroyed
            // inventory as missing.
            if (!Active || !body.inventory)
                return;

            // Each of these items gains 5 crit chance per stack beyond the first. For example, 3
            // stacks of one item add 5 * (3 - 1) = 10, and the Math.Max keeps zero or one stack
            // from adding anything.
            ItemDef[] critItems = [RoR2Content.Items.AttackSpeedOnCrit, RoR2Content.Items.HealOnCrit, RoR2Content.Items.BleedOnHitAndExplode];
            for (int i = 0; i < critItems.Length; i++)
            {
                ItemDef item = critItems[i];
                args.critAdd += 5f * Math.Max(0, body.inventory.GetItemCountEffective(item) - 1);
            }

            // While the cloak speed buff is up, each Phasing stack past the first adds 0.4 to the
            // movement speed multiplier, so 4 stacks give +1.2.
            if (body.HasBuff(RoR2Content.Buffs.CloakSpeed))
                args.moveSpeedMultAdd += 0.4f * Math.Max(0, body.inventory.GetItemCountEffective(RoR2Content.Items.Phasing) - 1);
        }

        /// <summary>
        /// Hyperbolic stacking that equals basis at one stack but never reaches zero. With basis
        /// 0.85 and 2 stacks, the ratio (1 - 0.85) / 0.85 ≈ 0.176 is doubled to 0.353, giving 1 /
        /// 1.353 ≈ 0.739 instead of the exponential 0.85^2 = 0.7225. Zero or negative stacks give
        /// 1, meaning no reduction. When inactive it is the plain Mathf.Pow the game used.
        /// </summary>
        internal static float LinearCooldown(float basis, float stacks)
            => Active ? (stacks <= 0f ? 1f : (float)(1d / (1d + ((1d - basis) / basis) * stacks))) : Mathf.Pow(basis, stacks);

        /// <summary>
        /// Stands in for the first Mathf.Pow in the equipment cooldown formula and has the same
        /// float, float to float shape, so the IL stack is unchanged.
        /// </summary>
        private static float GearPower(float basis, float stacks) => LinearCooldown(basis, stacks);

        /// <summary>
        /// When active the basis is ignored and only the exponent matters: 0 gives 1, 1 gives 2/3
        /// and 2 gives 0.5, with negative exponents treated as 0.
        /// </summary>
        private static float GesturePower(float basis, float exponent)
            => Active ? 2f / (Math.Max(0f, exponent) + 2f) : Mathf.Pow(basis, exponent);

        /// <summary>
        /// Receives a loop's per-pass multiplier and the item count. When active it returns the
        /// whole stacked factor at once; when inactive it returns the multiplier untouched, so the
        /// game's loop keeps applying it once per pass.
        /// </summary>
        private static float LoopFactor(float basis, int stacks) => Active ? LinearCooldown(basis, stacks) : basis;

        /// <summary>
        /// Replaces a loop's upper bound. When active, any positive count becomes 1, so the body
        /// runs once and LoopFactor supplies the full stacked factor in that single pass; a count
        /// of zero or less gives 0, so the body does not run.
        /// </summary>
        private static int LoopBound(int count) => !Active ? count : count <= 0 ? 0 : 1;

        /// <summary>
        /// Receives the clamped result and the value before clamping. When active, the clamp's
        /// range is dropped and only a floor of zero is kept, but a NaN or infinite raw value falls
        /// back to the clamped result.
        /// </summary>
        private static float Unclamp(float original, float raw)
            => Active && !float.IsNaN(raw) && !float.IsInfinity(raw) ? Math.Max(0f, raw) : original;

        /// <summary>
        /// Spliced right after a cap value is loaded; when active it lifts the cap to int.MaxValue.
        /// </summary>
        private static int Cap(int cap) => Active ? int.MaxValue : cap;

        /// <summary>
        /// Receives the result of Mathf.Max and a copy of that call's second argument; when active
        /// the result becomes that argument floored at zero, regardless of the first argument.
        /// </summary>
        private static float FlatPlate(float original, float raw) => Active ? Math.Max(0f, raw) : original;

        /// <summary>
        /// Stands in for the game's percentage conversion; when active the stacked percentage
        /// passes through unconverted.
        /// </summary>
        private static float RawChance(float percent)
            => Active ? percent : Util.ConvertAmplificationPercentageIntoReductionPercentage(percent);

        private static float StunChance(float percent, DamageReport report)
        {
            if (!Active)
                return Util.ConvertAmplificationPercentageIntoReductionPercentage(percent);

            // Extra chance applies only when there is an attacker master with an inventory and a
            // live victim; otherwise the percentage passes through unconverted.
            if (report != null && report.attackerMaster && report.attackerMaster.inventory && report.victim)
            {
                int enemyCensers = report.attackerMaster.inventory.GetItemCountEffective(RoR2.DLC4Content.Items.VileCenser);
                // Censers past the first add 25 points, scaled by the victim's missing health and
                // the proc coefficient. With 3 censers, a victim at 40% health and coefficient 1,
                // that is 25 * 2 * 0.6 = 30.
                if (enemyCensers > 1)
                    percent += 25f * (enemyCensers - 1) * (1f - Mathf.Clamp01(report.victim.combinedHealthFraction))
                        * report.damageInfo.procCoefficient;
            }

            return percent;
        }

        /// <summary>
        /// Lengthens a stun in proportion to how often its proc would activate.
        /// </summary>
        private static float StunDuration(float duration, DamageReport report)
        {
            if (!Active || report == null || !report.attackerMaster || !report.attackerMaster.inventory)
                return duration;

            Inventory inventory = report.attackerMaster.inventory;
            // Rebuilds the stun chance from scratch: 5 per stun item plus 25 per censer scaled by
            // missing health, then all of it scaled by proc coefficient. For example, 4 stun items
            // and no censer at coefficient 0.5 give 10.
            float chance = 5f * inventory.GetItemCountEffective(RoR2Content.Items.StunChanceOnHit);
            // Without a victim the censer part is left out.
            if (report.victim)
                chance += 25f * inventory.GetItemCountEffective(RoR2.DLC4Content.Items.VileCenser)
                    * (1f - Mathf.Clamp01(report.victim.combinedHealthFraction));
            chance *= report.damageInfo.procCoefficient;
            // Multiplies the duration by the activation count that NativeProcOverflow reports for
            // this chance and master.
            return duration * NativeProcOverflow.ActivationCount(true, chance, report.attackerMaster);
        }

        /// <summary>
        /// When active, an exponent of exactly 0.5 skips the power and returns basis unchanged; any
        /// other exponent, or inactive rules, uses Mathf.Pow.
        /// </summary>
        private static float TitanPower(float basis, float exponent)
            => !Active || exponent != 0.5f ? Mathf.Pow(basis, exponent) : basis;

        /// <summary>
        /// Spliced after the int.MaxValue assigned to maxToTransform; when active the assigned
        /// value becomes 1.
        /// </summary>
        private static int ConsumeOne(int original) => Active ? 1 : original;

        /// <summary>
        /// Scales the flat heal constant by the Medkit count, with at least 1, so with 3 Medkits a
        /// flat 20 becomes 60.
        /// </summary>
        private static float MedkitFlat(float original, CharacterBody body)
        {
            if (!Active || !body || !body.inventory)
                return original;
            return original * Math.Max(1, body.inventory.GetItemCountEffective(RoR2Content.Items.Medkit));
        }

        /// <summary>
        /// When active, lifts the limit read from maxStacks to uint.MaxValue.
        /// </summary>
        private static uint StackCap(uint original) => Active ? uint.MaxValue : original;

        /// <summary>
        /// When active and the master holds at least one of the item, the stacking-bonus sum is
        /// replaced by 0.12 per item, so 3 items give 0.36. Without the item, the game's sum is
        /// kept.
        /// </summary>
        private static float BondFactor(float original, CharacterMaster master)
        {
            if (!Active || !master || !master.inventory
                || master.inventory.GetItemCountEffective(RoR2.DLC2Content.Items.OnLevelUpFreeUnlock) <= 0)
                return original;
            return 0.12f * master.inventory.GetItemCountEffective(RoR2.DLC2Content.Items.OnLevelUpFreeUnlock);
        }

        /// <summary>
        /// Stands in for conv.u8 in the bond money code. NaN and non-positive values give 0, and
        /// anything from 2^64 up saturates at ulong.MaxValue rather than relying on an out-of-range
        /// cast; inactive rules keep the plain cast.
        /// </summary>
        internal static ulong BondExperience(double value)
            => !Active ? (ulong)value : double.IsNaN(value) || value <= 0d ? 0UL
            : value >= 18446744073709551616d ? ulong.MaxValue : (ulong)value;

        /// <summary>
        /// Rewrites Inventory.CalculateEquipmentCooldownScale so that its first two Mathf.Pow calls
        /// go to GearPower and GesturePower and the third is kept.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CalculateEquipmentCooldownScale")]
        private static class GearCooldown
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                var method = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow), [typeof(float), typeof(float)]);
                // Counts every Pow call seen, including the third one that is left alone, so the
                // final check can confirm the formula's shape.
                int replaced = 0;
                foreach (CodeInstruction instruction in input)
                {
                    if (instruction.Calls(method))
                    {
                        replaced++;
                        if (replaced <= 2)
                        {
                            // Call is set explicitly because the helpers are static methods; their
                            // matching signature keeps the stack balanced.
                            instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                            instruction.operand = AccessTools.Method(typeof(ContinuousItemRules),
                                replaced == 1 ? nameof(GearPower) : nameof(GesturePower));
                        }
                    }

                    yield return instruction;
                }

                // Runs only after every instruction has been yielded, so Harmony sees the
                // exception when it finishes reading the enumerator. Any count other than 3 means
                // the game's formula differs from the one these replacements expect.
                if (replaced != 3)
                    throw new InvalidOperationException("Equipment cooldown formula changed: " + replaced);
            }
        }

        /// <summary>
        /// Rewrites skill cooldown stacking in CharacterBody.RecalculateStats using three passes
        /// over a buffered copy of the IL.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBody), "RecalculateStats")]
        private static class Skills
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input,
                System.Reflection.Emit.ILGenerator generator)
            {
                // Buffered because the passes look both backwards and forwards, and the final
                // emission uses indices found by the earlier passes.
                List<CodeInstruction> code = input.ToList();
                // Maps a local slot to the name of the ItemDef field whose count was stored in it,
                // such as the slot holding the AlienHead count.
                var localItem = new Dictionary<int, string>();
                for (int i = 1; i + 1 < code.Count; i++)
                {
                    // Matches the sequence load ItemDef field, call
                    // Inventory.GetItemCountEffective, store local. The slot comes from
                    // AffineItemRules.Local with true, and negative or non-int results are
                    // ignored. A later match for the same slot overwrites the name.
                    if (code[i - 1].operand is System.Reflection.FieldInfo item && item.FieldType == typeof(ItemDef)
                        && code[i].operand is System.Reflection.MethodInfo method
                        && method.DeclaringType == typeof(Inventory) && method.Name == nameof(Inventory.GetItemCountEffective)
                        && AffineItemRules.Local(code[i + 1], true) is int index && index >= 0)
                        localItem[index] = item.Name;
                }

                // Both maps are keyed by instruction index: starts are emitted before that
                // instruction and effects after it. A later entry at the same index replaces an
                // earlier one.
                var starts = new Dictionary<int, List<CodeInstruction>>();
                var effects = new Dictionary<int, List<CodeInstruction>>();
                for (int i = 2; i < code.Count; i++)
                {
                    // A for loop compiled with its test at the bottom ends in a blt back to its
                    // body. Only loops whose bound is a local holding an AlienHead or
                    // HalfAttackSpeedHalfCooldowns count are taken.
                    if (code[i].opcode != System.Reflection.Emit.OpCodes.Blt && code[i].opcode != System.Reflection.Emit.OpCodes.Blt_S)
                        continue;
                    if (!(AffineItemRules.Local(code[i - 1], false) is var loaded) || loaded < 0
                        || !localItem.TryGetValue(loaded, out string skillItem) || skillItem is not ("AlienHead" or "HalfAttackSpeedHalfCooldowns"))
                        continue;

                    // The branch target is the first instruction of the loop body; if no
                    // instruction carries that label, the loop is skipped.
                    var bodyStart = (System.Reflection.Emit.Label)code[i].operand;
                    int branch = code.FindIndex(c => c.labels.Contains(bodyStart));
                    if (branch < 0)
                        continue;
                    // The per-pass multiplier that each item's loop is expected to contain.
                    float multiplier = skillItem == "AlienHead" ? 0.75f : 0.5f;
                    // Only the first matching constant inside the body is rewritten. The bound is
                    // changed only when such a constant is found, so a loop without one keeps the
                    // game's behaviour.
                    for (int site = branch; site < i; site++)
                        if (code[site].opcode == System.Reflection.Emit.OpCodes.Ldc_R4
                            && Math.Abs((float)code[site].operand - multiplier) < 0.00001f)
                        {
                            // After the constant, the code pushes the count and calls LoopFactor,
                            // turning the multiplier into the stacked factor.
                            effects[site] =
                            [
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, (short)loaded),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                                    AccessTools.Method(typeof(ContinuousItemRules), nameof(LoopFactor)))
                            ];
                            // Before the blt the count is on top of the stack, so LoopBound turns
                            // it into 1. With two AlienHead stacks the factor becomes 1 / (1 +
                            // (0.25 / 0.75) * 2) = 0.6 instead of 0.75 * 0.75 = 0.5625.
                            starts[i] = [new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                                AccessTools.Method(typeof(ContinuousItemRules), nameof(LoopBound)))];
                            break;
                        }
                }

                var clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), [typeof(float), typeof(float), typeof(float)]);
                for (int i = 0; i < code.Count; i++)
                {
                    // The constants 2/3 and 0.67 are tied to the named items. When a slot for that
                    // item was recorded, the constant is followed by the count and a LoopFactor
                    // call, so it stacks through LinearCooldown.
                    if (code[i].opcode == System.Reflection.Emit.OpCodes.Ldc_R4)
                    {
                        string skillItem = Math.Abs((float)code[i].operand - 2f / 3f) < 0.000001f
                            ? nameof(RoR2Content.Items.UtilitySkillMagazine)
                            : Math.Abs((float)code[i].operand - 0.67f) < 0.000001f
                                ? "EquipmentMagazineVoid" : null;
                        // If several slots hold the same item, the first in dictionary enumeration
                        // order is used; no slot gives -1 and leaves the constant as it is.
                        int localIndex = skillItem is null ? -1
                            : localItem.Where(p => p.Value == skillItem).Select(p => p.Key).DefaultIfEmpty(-1).First();
                        if (localIndex >= 0)
                            effects[i] =
                            [
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, (short)localIndex),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                                    AccessTools.Method(typeof(ContinuousItemRules), nameof(LoopFactor)))
                            ];
                    }

                    // A float Clamp counts as the cooldown floor only when minCooldownCoefficient
                    // is referenced within the up to five instructions before it.
                    if (code[i].Calls(clamp))
                    {
                        var neighbourhood = code.Skip(Math.Max(0, i - 5)).Take(Math.Min(5, i));
                        if (neighbourhood.Any(c => c.operand is System.Reflection.FieldInfo field
                            && field.Name == "minCooldownCoefficient"))
                        {
                            var original = generator.DeclareLocal(typeof(float));
                            var raw = generator.DeclareLocal(typeof(float));
                            var preserved = generator.DeclareLocal(typeof(float));
                            // The stack holds the value, the lower bound and the upper bound. The
                            // prefix pops the upper bound into the local named original and the
                            // lower bound into raw, copies the value into preserved, then reloads
                            // both bounds so Clamp receives its arguments unchanged.
                            starts[i] =
                            [
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, original),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, raw),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Dup),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, preserved),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, raw),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, original)
                            ];
                            // After Clamp, Unclamp receives the clamped result and the preserved
                            // value, so when active neither bound applies.
                            effects[i] =
                            [
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, preserved),
                                new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                                    AccessTools.Method(typeof(ContinuousItemRules), nameof(Unclamp)))
                            ];
                        }
                    }

                    // For each index the output order is prefix, then the game's instruction, then
                    // suffix.
                    if (starts.TryGetValue(i, out var prefix))
                        foreach (CodeInstruction transformed in prefix)
                            yield return transformed;

                    yield return code[i];

                    if (effects.TryGetValue(i, out var suffix))
                        foreach (CodeInstruction transformed in suffix)
                            yield return transformed;
                }
            }
        }

        /// <summary>
        /// Lifts the cap used in the nested FocusConvergenceController's DoUpdate.
        /// </summary>
        [HarmonyPatch]
        private static class Convergence
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                // The type is private and nested, so it is looked up by name with NonPublic.
                var type = typeof(HoldoutZoneController).GetNestedType("FocusConvergenceController",
                    System.Reflection.BindingFlags.NonPublic);
                return AccessTools.Method(type, "DoUpdate");
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                var cap = AccessTools.Method(typeof(ContinuousItemRules), nameof(Cap));
                foreach (CodeInstruction instruction in input)
                {
                    yield return instruction;
                    // Every instruction that references a field named cap is followed by Cap,
                    // which replaces the value just loaded.
                    if (instruction.operand is System.Reflection.FieldInfo field && field.Name == "cap")
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, cap);
                }
            }
        }

        /// <summary>
        /// After the nested RepeatHealComponent recomputes its stats, its healing rate is
        /// overwritten.
        /// </summary>
        [HarmonyPatch]
        private static class Corpsebloom
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                var type = typeof(HealthComponent).GetNestedType("RepeatHealComponent",
                    System.Reflection.BindingFlags.NonPublic);
                return AccessTools.Method(type, "RecalculateStats");
            }

            private static void Postfix(object __instance)
            {
                if (!Active)
                    return;
                Type type = __instance.GetType();
                // Both fields are private, so they are read and written by reflection on each
                // call.
                CharacterBody body = AccessTools.Field(type, "body").GetValue(__instance) as CharacterBody;
                // Sets healthFractionToRestorePerSecond to 0.1 per RepeatHeal stack, with at least
                // one, so 3 stacks give 0.3.
                if (body && body.inventory)
                    AccessTools.Field(type, "healthFractionToRestorePerSecond").SetValue(__instance,
                        0.1f * Math.Max(1, body.inventory.GetItemCountEffective(RoR2Content.Items.RepeatHeal)));
            }
        }

        /// <summary>
        /// When active, the duration getter returns 15 divided by the stack count (at least 1), so
        /// 3 stacks give 5.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Items.DroneShockDamageBodyBehavior), "get_duration")]
        private static class ShockAura
        {
            private static void Postfix(RoR2.Items.DroneShockDamageBodyBehavior __instance, ref float __result)
            {
                if (Active)
                    __result = 15f / Math.Max(1, __instance.stack);
            }
        }

        /// <summary>
        /// Adjusts timed buff durations before the game applies them.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBody), "AddTimedBuff", [typeof(BuffDef), typeof(float)])]
        private static class Stealth
        {
            private static void Prefix(CharacterBody __instance, BuffDef __0, ref float __1)
            {
                if (!Active)
                    return;

                // Nullified is handled before the inventory check, so it is adjusted even for
                // bodies without an inventory; its duration is replaced by
                // NativeProcOverflow.RootDuration.
                if (__0 == RoR2Content.Buffs.Nullified)
                {
                    __1 = NativeProcOverflow.RootDuration(__1);
                    return;
                }

                if (!__instance.inventory)
                    return;

                // The cooldown is divided by the LowHealthOrbSpawner count, with at least 1.
                if (__0 == RoR2.DLC4Content.Buffs.LowHealthOrbSpawnerCooldown)
                    __1 /= Math.Max(1, __instance.inventory.GetItemCountEffective(RoR2.DLC4Content.Items.LowHealthOrbSpawner));
                else if (__0 == RoR2Content.Buffs.PhasingCooldown)
                {
                    int phasing = __instance.inventory.GetItemCountEffective(RoR2Content.Items.Phasing);
                    // The Phasing cooldown becomes 35 divided by the stack count, so 5 stacks give
                    // 7; with no stacks the game's duration is kept.
                    if (phasing > 0)
                        __1 = 35f / phasing;
                }
            }
        }

        /// <summary>
        /// When active, allows three projectiles per LunarSun stack. The product is computed in
        /// long and clamped to int.MaxValue so it cannot overflow.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.LunarSunBehavior), "GetMaxProjectiles")]
        private static class OrbitCount
        {
            private static void Postfix(Inventory __0, ref int __result)
            {
                if (Active)
                    __result = (int)Math.Min(int.MaxValue, 3L * __0.GetItemCountEffective(RoR2.DLC1Content.Items.LunarSun));
            }
        }

        /// <summary>
        /// When active, sets the private maxCharacterCount to three times UpdateValues' first
        /// argument, with negatives treated as zero and the result clamped to int.MaxValue.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.AttackSpeedPerNearbyCollider), "UpdateValues")]
        private static class NearbyCapacity
        {
            private static void Postfix(RoR2.AttackSpeedPerNearbyCollider __instance, int __0)
            {
                if (Active)
                    AccessTools.Field(typeof(RoR2.AttackSpeedPerNearbyCollider), "maxCharacterCount")
                        .SetValue(__instance, (int)Math.Min(int.MaxValue, 3L * Math.Max(0, __0)));
            }
        }

        /// <summary>
        /// Removes the percentage conversion from proc chances in two methods; in the stun method
        /// the chance and the duration are also reshaped.
        /// </summary>
        [HarmonyPatch]
        private static class HyperbolicProcCurves
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(GlobalEventManager), "ProcessHitEnemy");
                yield return AccessTools.Method(typeof(SetStateOnHurt), "OnTakeDamageServer");
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input,
                System.Reflection.MethodBase __originalMethod)
            {
                var reduction = AccessTools.Method(typeof(Util), nameof(Util.ConvertAmplificationPercentageIntoReductionPercentage));
                // Identifies the SetStateOnHurt target, whose conversion call gets an extra damage
                // report argument.
                bool stun = __originalMethod.DeclaringType == typeof(SetStateOnHurt);
                // Ensures that only the first SetStun call has its duration rewritten.
                bool durationArgument = false;
                foreach (CodeInstruction instruction in input)
                {
                    if (instruction.Calls(reduction))
                    {
                        // Loads the method's first argument as the DamageReport that StunChance
                        // takes as its second parameter.
                        if (stun)
                            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ContinuousItemRules),
                            stun ? nameof(StunChance) : nameof(RawChance));
                    }

                    // Checked after the replacement above, so a rewritten conversion call never
                    // matches here. The duration on top of the stack passes through StunDuration
                    // with the same report before SetStun consumes it.
                    if (instruction.operand is System.Reflection.MethodInfo method && stun && !durationArgument
                        && method.DeclaringType == typeof(SetStateOnHurt) && method.Name == nameof(SetStateOnHurt.SetStun))
                    {
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(ContinuousItemRules), nameof(StunDuration)));
                        durationArgument = true;
                    }

                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Lets the armor plate result in TakeDamageProcess go below the floor set by Mathf.Max.
        /// </summary>
        [HarmonyPatch(typeof(HealthComponent), "TakeDamageProcess")]
        private static class ArmorPlate
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input,
                System.Reflection.Emit.ILGenerator generator)
            {
                List<CodeInstruction> code = input.ToList();
                var maximum = AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), [typeof(float), typeof(float)]);
                for (int i = 0; i < code.Count; i++)
                {
                    // A float Max counts only when armorPlate is referenced within the nine
                    // instructions before it.
                    bool armor = code[i].Calls(maximum) && code.Skip(Math.Max(0, i - 9)).Take(Math.Min(9, i))
                        .Any(c => c.operand is System.Reflection.FieldInfo field && field.Name == "armorPlate");
                    System.Reflection.Emit.LocalBuilder raw = null;
                    if (armor)
                    {
                        raw = generator.DeclareLocal(typeof(float));
                        // Copies Max's second argument into a fresh local before the call.
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Dup);
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, raw);
                    }
                    yield return code[i];
                    if (armor)
                    {
                        // After Max, FlatPlate receives the result and the copy. When active this
                        // gives the copy floored at zero, so an argument of 0.4 stays 0.4 whatever
                        // the first argument was.
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, raw);
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(ContinuousItemRules), nameof(FlatPlate)));
                    }
                }
            }
        }

        /// <summary>
        /// Sends every float Pow call in TryStartChannelingTitansServer to TitanPower.
        /// </summary>
        [HarmonyPatch(typeof(GoldTitanManager), "TryStartChannelingTitansServer")]
        private static class Titan
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                var method = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow), [typeof(float), typeof(float)]);
                foreach (CodeInstruction instruction in input)
                {
                    if (instruction.Calls(method))
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ContinuousItemRules), nameof(TitanPower));
                    }

                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Scales the Medkit flat heal in RemoveBuffInternal.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBody), "RemoveBuffInternal")]
        private static class Medkit
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                bool medkit = false;
                foreach (CodeInstruction instruction in input)
                {
                    // Arms the rewrite when the Medkit item field is referenced; the next 20f
                    // constant after that is treated as the flat heal.
                    if (instruction.operand is System.Reflection.FieldInfo field && field.DeclaringType == typeof(RoR2.RoR2Content.Items)
                        && field.Name == nameof(RoR2.RoR2Content.Items.Medkit))
                        medkit = true;

                    yield return instruction;

                    if (medkit && instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && (float)instruction.operand == 20f)
                    {
                        // Loads the CharacterBody instance for MedkitFlat. The flag is then
                        // cleared, so only one constant changes per Medkit reference.
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(ContinuousItemRules), nameof(MedkitFlat)));
                        medkit = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lengthens a bleed when it comes from a permanent bleed source.
        /// </summary>
        [HarmonyPatch(typeof(DotController), "InflictDot",
            [typeof(GameObject), typeof(GameObject), typeof(HurtBox), typeof(ProcChainMask),
                typeof(DotController.DotIndex), typeof(float), typeof(float), typeof(uint?)])]
        private static class GuaranteedBleed
        {
            private static void Prefix(GameObject __1, DotController.DotIndex __4, ref float __6)
            {
                // The damage currently tracked by NativeProcOverflow. The prefix acts only on the
                // server, and only for a Bleed inflicted by that damage's own attacker.
                DamageInfo info = NativeProcOverflow.CurrentInfo;
                if (!Active || !DifficultyManager.Server || __4 != DotController.DotIndex.Bleed
                    || info == null || info.attacker != __1 || !__1)
                    return;

                CharacterBody body = __1.GetComponent<CharacterBody>();
                if (!body || !body.inventory)
                    return;
                // A source is permanent when the damage carries the BleedOnHit flag, or when it
                // crit while the attacker holds BleedOnHitAndExplode.
                bool permanent = (ulong)(info.damageType & DamageType.BleedOnHit) != 0UL
                    || (info.crit && body.inventory.GetItemCountEffective(RoR2Content.Items.BleedOnHitAndExplode) > 0);
                // The second float argument is multiplied by the activation count for the body's
                // bleed chance times the proc coefficient.
                if (permanent)
                    __6 *= NativeProcOverflow.ActivationCount(true, body.bleedChance * info.procCoefficient, body.master);
            }
        }

        /// <summary>
        /// On the server, after each FixedUpdate, widens the healing ward by 1.5 per stack beyond
        /// the first, so 3 stacks add 3.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Items.MushroomBodyBehavior), "FixedUpdate")]
        private static class MushroomRadius
        {
            private static void Postfix(RoR2.Items.MushroomBodyBehavior __instance)
            {
                if (!Active || !DifficultyManager.Server || __instance.stack <= 1)
                    return;

                // The field is private and read by reflection; a missing or destroyed ward is
                // skipped.
                var ward = AccessTools.Field(typeof(RoR2.Items.MushroomBodyBehavior), "mushroomHealingWard")
                    .GetValue(__instance) as HealingWard;
                if (ward)
                    ward.Networkradius += 1.5f * (__instance.stack - 1);
            }
        }

        /// <summary>
        /// For each Icicle stack beyond the first, adds baseIcicleMax minus icicleMaxPerStack to
        /// the game's maximum, computed in long and clamped to int.MaxValue. For example, with base
        /// 6 and 3 per stack, three stacks add 2 * 3 = 6.
        /// </summary>
        [HarmonyPatch(typeof(IcicleAuraController), "get_maxIcicleCount")]
        private static class IcicleMaximum
        {
            private static void Postfix(IcicleAuraController __instance, ref int __result)
            {
                if (!Active || !__instance.owner)
                    return;

                CharacterBody body = __instance.owner.GetComponent<CharacterBody>();
                if (!body || !body.inventory)
                    return;
                int stacked = body.inventory.GetItemCountEffective(RoR2Content.Items.Icicle);
                __result = (int)Math.Min(int.MaxValue,
                    __result + (long)Math.Max(0, stacked - 1)
                    * (__instance.baseIcicleMax - __instance.icicleMaxPerStack));
            }
        }

        /// <summary>
        /// Returning false skips LevelThresholdCheck entirely while active; when inactive the
        /// game's method runs.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Items.OnLevelUpFreeUnlockBehavior), "LevelThresholdCheck")]
        private static class BondLifetime
        {
            private static bool Prefix() => !Active;
        }

        /// <summary>
        /// Reshapes bond money in GiveMoneyWithOnLevelUpFreeUnlock.
        /// </summary>
        [HarmonyPatch(typeof(CharacterMaster), "GiveMoneyWithOnLevelUpFreeUnlock")]
        private static class BondScaling
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                bool bonus = false;
                foreach (CodeInstruction instruction in input)
                {
                    // Every conv.u8 is replaced by BondExperience, which takes the double being
                    // converted.
                    if (instruction.opcode == System.Reflection.Emit.OpCodes.Conv_U8)
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ContinuousItemRules),
                            nameof(BondExperience));
                    }

                    yield return instruction;

                    var field = instruction.operand as System.Reflection.FieldInfo;
                    // Each read of maxStacks is followed by StackCap.
                    if (field != null && field.DeclaringType == typeof(CharacterMaster) && field.Name == "maxStacks")
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(ContinuousItemRules), nameof(StackCap)));

                    // After stackingBonus is referenced, the sum from the next add goes to
                    // BondFactor, with the master loaded from argument 0; the flag then resets.
                    if (field != null && field.DeclaringType == typeof(CharacterMaster) && field.Name == "stackingBonus")
                        bonus = true;
                    if (bonus && instruction.opcode == System.Reflection.Emit.OpCodes.Add)
                    {
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(ContinuousItemRules), nameof(BondFactor)));
                        bonus = false;
                    }
                }
            }
        }

        /// <summary>
        /// Every literal 3 in AddFreeChestBuff is followed by Cap, which lifts it to int.MaxValue
        /// when active.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBody), "AddFreeChestBuff")]
        private static class BondUnlocks
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                var cap = AccessTools.Method(typeof(ContinuousItemRules), nameof(Cap));
                foreach (CodeInstruction instruction in input)
                {
                    yield return instruction;
                    if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_3)
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, cap);
                }
            }
        }

        /// <summary>
        /// When active, the normalized roll chance becomes 0.1 per stack, so 4 stacks give 0.4 and
        /// 10 or more give 1 or above.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Items.LowHealthOrbSpawnerBehavior), "GetRollChanceNormalized")]
        private static class RestorationChance
        {
            private static void Postfix(RoR2.Items.LowHealthOrbSpawnerBehavior __instance, ref float __result)
            {
                if (Active)
                    __result = 0.1f * __instance.stack;
            }
        }

        /// <summary>
        /// When active, makes the value assigned to maxToTransform 1 instead of int.MaxValue.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Items.LowHealthOrbSpawnerBehavior), "ProcessRestoration")]
        private static class RestorationCost
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                List<CodeInstruction> code = input.ToList();
                int consumeAssignments = 0;
                for (int i = 0; i < code.Count; i++)
                {
                    yield return code[i];
                    // Matches the int.MaxValue literal immediately followed by a call to
                    // set_maxToTransform, and adds ConsumeOne right after the literal.
                    if (code[i].opcode == System.Reflection.Emit.OpCodes.Ldc_I4 && (int)code[i].operand == int.MaxValue
                        && i + 1 < code.Count && code[i + 1].operand is System.Reflection.MethodInfo method
                        && method.Name == "set_maxToTransform")
                    {
                        consumeAssignments++;
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                            AccessTools.Method(typeof(ContinuousItemRules), nameof(ConsumeOne)));
                    }
                }

                // Exactly one such assignment is expected; any other count throws once all the IL
                // has been read.
                if (consumeAssignments != 1)
                    throw new InvalidOperationException("Dream Crucible consume boundary changed: " + consumeAssignments);
            }
        }
    }
}
