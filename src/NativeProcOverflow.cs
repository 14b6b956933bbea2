/*
 * Lets proc chances above 100% in on-hit and on-kill processing fire their effect more than once.
 * Harmony patches on GlobalEventManager.ProcessHitEnemy and OnCharacterDeath work together: the
 * prefix pushes a thread-static Frame holding the event's DamageInfo and its original proc mask,
 * and the finalizer restores that mask and pops the frame. The transpiler turns each rolled item
 * branch into a loop whose pass count comes from ActivationCount. Passes beyond what
 * DeferredEffects.Inline returns are compiled and queued through DeferredEffects. A reserved
 * modded proc type marks the mask of an event that overflowed, so nested events carrying it, and
 * deferred runs wrapped in EnterDeferred and ExitDeferred, keep the plain single-roll result.
 */
using HarmonyLib;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace NoLimits
{
    internal static class NativeProcOverflow
    {
        /// <summary>
        /// Reserved in Initialize, which must run before Install. Its presence in a proc mask makes
        /// a frame Secondary, which blocks further overflow.
        /// </summary>
        private static ModdedProcType lineage;

        /// <summary>
        /// One entry of the per-thread stack of events being processed. It is linked through
        /// Previous and popped by the finalizer or ExitDeferred.
        /// </summary>
        internal sealed class Frame
        {
            internal Frame Previous;
            internal DamageInfo Info;
            /// <summary>
            /// The mask as it was on entry. It is written back on exit, so the lineage tag added
            /// during the event does not outlive it.
            /// </summary>
            internal ProcChainMask Original;
            /// <summary>
            /// When true, ActivationCount returns only the native 0 or 1 result.
            /// </summary>
            internal bool Secondary;
            /// <summary>
            /// Multiplier applied by RootDuration. It is set by the SlowOnHitVoid case in ProcCount
            /// and stays at 1 otherwise.
            /// </summary>
            internal int RootDuration = 1;
        }

        /// <summary>
        /// Rewrite plan for one LocalCheckRoll call. Call is the index of that call and End is the
        /// index its brfalse jumps to. Counter holds the passes that remain.
        /// </summary>
        private sealed class Loop
        {
            internal int Call;
            internal int End;
            internal Label Start;
            internal LocalBuilder Counter;
            internal List<CodeInstruction> Before;
            internal List<CodeInstruction> After;
        }

        /// <summary>
        /// ThreadStatic, so each thread keeps its own frame stack and events on different threads
        /// never share a frame.
        /// </summary>
        [ThreadStatic] private static Frame current;
        internal static bool Ready;
        internal static DamageInfo CurrentInfo { get { return current?.Info; } }

        internal static void Initialize() { lineage = ProcTypeAPI.ReserveProcType(); }

        /// <summary>
        /// Waits until QualityCompatibility is ready and the game has loaded, then waits one more
        /// frame. With Priority.Last the transpiler runs after other transpilers and rewrites the
        /// IL they already changed.
        /// </summary>
        internal static IEnumerator Install(Harmony harmony)
        {
            while (!QualityCompatibility.Ready || !RoR2Application.loadFinished) yield return null;
            yield return null;
            foreach (string name in new[] { "ProcessHitEnemy", "OnCharacterDeath" })
            {
                MethodBase method = AccessTools.Method(typeof(GlobalEventManager), name);
                harmony.Patch(method,
                    new HarmonyMethod(AccessTools.Method(typeof(Events), "Prefix")), null,
                    new HarmonyMethod(AccessTools.Method(typeof(Events), "Transpiler"), Priority.Last),
                    new HarmonyMethod(AccessTools.Method(typeof(Events), "Finalizer")));
            }
            Ready = true;
        }

        internal static void Uninstall()
        {
            Ready = false;
            DeferredEffects.Clear();
        }

        /// <summary>
        /// Callers must pass the returned frame to ExitDeferred on the same thread, or the stack
        /// and the info's mask stay changed.
        /// </summary>
        internal static Frame EnterDeferred(DamageInfo info)
        {
            Frame frame = new Frame { Previous = current, Info = info, Secondary = true };
            // Tagging the mask makes any event processed inside this frame Secondary, so a
            // deferred pass cannot overflow again.
            if (info != null) { frame.Original = info.procChainMask; ProcChainMask m = info.procChainMask; ProcTypeAPI.AddModdedProc(ref m, lineage); info.procChainMask = m; }
            current = frame;
            return frame;
        }
        internal static void ExitDeferred(Frame frame) { if (frame.Info != null) frame.Info.procChainMask = frame.Original; current = frame.Previous; }

        /// <summary>
        /// Only Bandolier and BounceNearby get a recomputed chance, and only on the server with the
        /// items rule on and an attacker body with an inventory. BounceNearby becomes 20 per stack
        /// times the proc coefficient: 6 stacks at coefficient 1 give 120, which is one sure
        /// activation plus a 20% roll.
        /// </summary>
        private static float NormalizeChance(float chance, string item)
        {
            if (!DifficultyManager.Server || !Rules.Enabled(Module.Items) || (item != "Bandolier" && item != "BounceNearby") ||
                current == null || current.Info == null || !current.Info.attacker) return chance;
            CharacterBody b = current.Info.attacker.GetComponent<CharacterBody>();
            if (!b || !b.inventory) return chance;
            if (item == "BounceNearby") return 20f * b.inventory.GetItemCountEffective(RoR2Content.Items.BounceNearby) * current.Info.procCoefficient;
            int count = b.inventory.GetItemCountEffective(RoR2Content.Items.Bandolier);
            // This is about 20.45 per stack, so 5 stacks give about 102.3, which is one sure
            // activation plus a 2.3% roll.
            return (1f - 1f / (float)Math.Pow(2.0, 0.33)) * 100f * count;
        }

        /// <summary>
        /// Returns how many times the effect should run. Chance 250 gives raw 2.5 and floor 2, and
        /// the 50% roll on the fraction makes the count 2 or 3. At 100 or below, or when any gate
        /// fails, the native result maps to 1 or 0.
        /// </summary>
        internal static int ActivationCount(bool nativeResult, float percent, CharacterMaster master = null)
        {
            if (!DifficultyManager.Server || !Rules.Enabled(Module.Items) || (current != null && current.Secondary) || percent <= 100f || float.IsNaN(percent))
                return nativeResult ? 1 : 0;
            double raw = percent / 100.0;
            double floor = Math.Floor(raw);
            // An infinite chance floors to a value at or above int.MaxValue. The count is clamped
            // there and the fractional roll is skipped.
            int count = floor >= int.MaxValue ? int.MaxValue : (int)floor;
            if (count < int.MaxValue && Util.CheckRoll((float)((raw - floor) * 100.0), master)) count++;
            // Tags the live mask once overflow happens, so nested events reached with this info
            // become Secondary. The finalizer later restores the original mask.
            if (count > 1 && current != null && current.Info != null)
            {
                ProcChainMask mask = current.Info.procChainMask;
                ProcTypeAPI.AddModdedProc(ref mask, lineage);
                current.Info.procChainMask = mask;
            }
            return count;
        }
        private static int ProcCount(bool nativeResult, float percent, CharacterMaster master, string item)
        {
            int count = ActivationCount(nativeResult, percent, master);
            // SlowOnHitVoid runs its effect at most once. The overflow instead lengthens the root:
            // count 3 returns 1 and sets RootDuration to 3.
            if (item == "SlowOnHitVoid" && current != null) { current.RootDuration = Math.Max(1, count); return count > 0 ? 1 : 0; }
            return count;
        }
        internal static float RootDuration(float duration) { return current != null ? duration * current.RootDuration : duration; }

        private static class Events
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(GlobalEventManager), "ProcessHitEnemy");
                yield return AccessTools.Method(typeof(GlobalEventManager), "OnCharacterDeath");
            }

            /// <summary>
            /// Takes the last DamageInfo found among the arguments, either passed directly or
            /// through a DamageReport. The frame is Secondary if the mask is already tagged or the
            /// enclosing frame is Secondary.
            /// </summary>
            private static void Prefix(object[] __args, out Frame __state)
            {
                DamageInfo info = null;
                foreach (object argument in __args)
                {
                    DamageInfo direct = argument as DamageInfo;
                    if (direct != null) info = direct;
                    DamageReport report = argument as DamageReport;
                    if (report != null) info = report.damageInfo;
                }
                __state = new Frame { Previous = current, Info = info };
                if (info != null) { __state.Original = info.procChainMask; __state.Secondary = ProcTypeAPI.HasModdedProc(info.procChainMask, lineage) || (current != null && current.Secondary); }
                current = __state;
            }
            /// <summary>
            /// Runs even when the original throws. It restores the mask and pops the frame, then
            /// returns the exception so it still propagates.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Frame __state)
            {
                if (__state != null) { if (__state.Info != null) __state.Info.procChainMask = __state.Original; current = __state.Previous; }
                return __exception;
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
            {
                List<CodeInstruction> code = instructions.ToList();
                Type[] localTypes = DeferredEffects.LocalTypes(__originalMethod, code);
                Type[] argumentTypes = DeferredEffects.ArgumentTypes(__originalMethod);
                // Maps each label to its instruction index so a brfalse target can be located.
                Dictionary<Label, int> labels = new Dictionary<Label, int>();
                for (int i = 0; i < code.Count; i++)
                    foreach (Label label in code[i].labels) labels[label] = i;
                List<Loop> loops = new List<Loop>();
                // Holds the name of the last ItemDef field loaded before a roll call. It labels
                // that roll for NormalizeChance and ProcCount, and stays empty if no such field
                // came first.
                string item = "";
                for (int i = 0; i < code.Count - 1; i++)
                {
                    if (code[i].operand is FieldInfo f && f.FieldType == typeof(ItemDef)) item = f.Name;
                    MethodInfo method = code[i].operand as MethodInfo;
                    if (method == null || !method.Name.Contains("g__LocalCheckRoll")) continue;
                    if (code[i + 1].opcode != OpCodes.Brfalse && code[i + 1].opcode != OpCodes.Brfalse_S) continue;
                    // Only forward branches qualify, since the skipped range from i + 2 up to End
                    // becomes the loop body.
                    if (!(code[i + 1].operand is Label skip) || !labels.TryGetValue(skip, out int end) || end <= i + 1) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 2 || parameters[0].ParameterType != typeof(float) || parameters[1].ParameterType != typeof(CharacterMaster)) continue;
                    LocalBuilder[] arguments = parameters.Select(p => generator.DeclareLocal(p.ParameterType)).ToArray();
                    Loop loop = new Loop
                    {
                        Call = i,
                        End = end,
                        Start = generator.DefineLabel(),
                        Counter = generator.DeclareLocal(typeof(int)),
                        Before = new List<CodeInstruction>(),
                        After = new List<CodeInstruction>()
                    };
                    // Stores the call arguments from the stack in reverse push order. The chance
                    // is then replaced with the normalized value and all arguments are pushed
                    // again.
                    for (int a = parameters.Length - 1; a >= 0; a--) loop.Before.Add(new CodeInstruction(OpCodes.Stloc, arguments[a]));
                    loop.Before.Add(new CodeInstruction(OpCodes.Ldloc, arguments[0]));
                    loop.Before.Add(new CodeInstruction(OpCodes.Ldstr, item));
                    loop.Before.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeProcOverflow), "NormalizeChance")));
                    loop.Before.Add(new CodeInstruction(OpCodes.Stloc, arguments[0]));
                    for (int a = 0; a < parameters.Length; a++) loop.Before.Add(new CodeInstruction(OpCodes.Ldloc, arguments[a]));
                    // The call's bool is still on the stack, so ProcCount receives it along with
                    // the chance, the master and the item name.
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, arguments[0]));
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, arguments[1]));
                    loop.After.Add(new CodeInstruction(OpCodes.Ldstr, item));
                    loop.After.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeProcOverflow), "ProcCount")));
                    LocalBuilder count = generator.DeclareLocal(typeof(int));
                    loop.After.Add(new CodeInstruction(OpCodes.Stloc, count));
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, count));
                    // Inline's result becomes the number of in-place passes. When count exceeds
                    // it, the remainder, count minus that result, is queued with the compiled body
                    // id and a snapshot of the arguments and locals.
                    loop.After.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DeferredEffects), "Inline")));
                    loop.After.Add(new CodeInstruction(OpCodes.Stloc, loop.Counter));
                    Label done = generator.DefineLabel();
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, count));
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, loop.Counter));
                    loop.After.Add(new CodeInstruction(OpCodes.Ble, done));
                    int id = DeferredEffects.Compile(__originalMethod, code, i + 2, end, localTypes);
                    loop.After.Add(new CodeInstruction(OpCodes.Ldc_I4, id));
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, count));
                    loop.After.Add(new CodeInstruction(OpCodes.Ldloc, loop.Counter));
                    loop.After.Add(new CodeInstruction(OpCodes.Sub));
                    loop.After.AddRange(DeferredEffects.Snapshot(argumentTypes, localTypes));
                    loop.After.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DeferredEffects), "Enqueue")));
                    // Leaves Counter > 0 for the original brfalse, so a zero count skips the body
                    // as a failed roll would.
                    CodeInstruction tail = new CodeInstruction(OpCodes.Ldloc, loop.Counter);
                    tail.labels.Add(done);
                    loop.After.Add(tail);
                    loop.After.Add(new CodeInstruction(OpCodes.Ldc_I4_0));
                    loop.After.Add(new CodeInstruction(OpCodes.Cgt));
                    loops.Add(loop);
                }
                for (int i = 0; i < code.Count; i++)
                {
                    // Loops closing at the same index are emitted innermost first, and only the
                    // first countdown takes over the jump labels. An inner loop's countdown
                    // therefore falls through to the outer one.
                    foreach (Loop closing in loops.Where(l => l.End == i).OrderByDescending(l => l.Call))
                    {
                        // Every jump to the end, a nested condition's as well, counts down first;
                        // a roll that failed leaves the counter at 0, so it falls through.
                        CodeInstruction countDown = new CodeInstruction(OpCodes.Ldloc, closing.Counter);
                        countDown.labels.AddRange(code[i].labels);
                        code[i].labels.Clear();
                        yield return countDown;
                        yield return new CodeInstruction(OpCodes.Ldc_I4_1);
                        yield return new CodeInstruction(OpCodes.Sub);
                        yield return new CodeInstruction(OpCodes.Stloc, closing.Counter);
                        yield return new CodeInstruction(OpCodes.Ldloc, closing.Counter);
                        yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                        yield return new CodeInstruction(OpCodes.Bgt, closing.Start);
                    }
                    Loop loop = loops.Find(l => l.Call == i);
                    if (loop != null)
                    {
                        // Labels on the call move to the inserted prologue, so jumps to the call
                        // also run the argument rewrite.
                        loop.Before[0].labels.AddRange(code[i].labels);
                        code[i].labels.Clear();
                        foreach (CodeInstruction extra in loop.Before) yield return extra;
                    }
                    // Short branches become their long forms, since the inserted code can push
                    // targets beyond the one-byte offset range of the short forms. For example,
                    // brfalse.s maps to Brfalse and bgt.un.s maps to Bgt_Un.
                    if (code[i].operand is Label target && code[i].opcode.Name.EndsWith(".s", StringComparison.Ordinal))
                    {
                        string name = code[i].opcode.Name.Substring(0, code[i].opcode.Name.Length - 2).Replace('.', '_');
                        foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                            if (string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)) { code[i].opcode = (OpCode)field.GetValue(null); break; }
                    }
                    yield return code[i];
                    if (loop != null) foreach (CodeInstruction extra in loop.After) yield return extra;
                    Loop opening = loops.Find(l => l.Call + 1 == i);
                    // The loop start sits right after the original brfalse, so each repeat reruns
                    // the body without rolling again.
                    if (opening != null) { CodeInstruction first = new CodeInstruction(OpCodes.Nop); first.labels.Add(opening.Start); yield return first; }
                }
                NoLimitsPlugin.Log.LogInfo("Native overflow: " + __originalMethod.Name + " effect branches=" + loops.Count);
            }
        }
    }
}
