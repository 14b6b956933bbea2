/*
 * Runs repeated proc effects over several frames under a per-frame budget. Compile copies a slice
 * of a patched method's IL into a DynamicMethod that reads its arguments and locals from two
 * object arrays and writes the locals back at the end. Snapshot emits the IL that builds those
 * arrays, and Actions holds the compiled delegates by id. Inline decides how many repetitions may
 * run right away. Enqueue and the Schedule methods queue repetitions as jobs, and Tick drains that
 * queue each frame, spending from the same budget Inline draws on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;
namespace NoLimits
{
 internal static class DeferredEffects
 {
  /// <summary>
  /// args holds the method's arguments, with the instance first for instance methods, and locals
  /// holds its local slots by index, in the layouts given by ArgumentTypes and LocalTypes.
  /// </summary>
  internal delegate void Effect(object[] args, object[] locals);
  static readonly List<Effect> Actions = new List<Effect>();
  static readonly Queue<Job> Jobs = new Queue<Job>();
  /// <summary>
  /// Total repetitions still queued across all jobs. Each amount added when a job is queued is
  /// taken off again as repetitions run or jobs are dropped.
  /// </summary>
  internal static long Pending;
  /// <summary>
  /// spent counts the budget used in frame. NewFrame resets it once Time.frameCount moves on, so
  /// Inline and Tick share one budget per frame.
  /// </summary>
  static int frame = -1, spent;
  /// <summary>
  /// One queued effect with its remaining repetitions. The same Locals array is passed on every
  /// run, so each run starts from the locals left by the previous one. Stage and Attacker let Tick
  /// drop the job after a stage change or once the attacker is gone; World jobs skip the attacker
  /// check.
  /// </summary>
  sealed class Job
  {
   internal int Remaining;
   internal Effect Action;
   internal object[] Args;
   internal object[] Locals;
   internal DamageInfo Info;
   internal CharacterBody Attacker;
   internal int Stage;
   internal bool World;
  }
  static int Budget => NoLimitsPlugin.Settings.ExtraProcBudgetPerFrame.Value;
  static void NewFrame()
  {
   if (frame != Time.frameCount) { frame = Time.frameCount; spent = 0; }
  }
  internal static int Inline(int count)
  {
   NewFrame();
   // The first repetition is always granted and is not charged to the budget; further ones are
   // granted only while budget remains. Example: count 5, budget 10, spent 8 gives can = min(4, 2)
   // = 2, spent becomes 10 and 3 is returned. A count of 0 returns 0.
   int can = Math.Min(Math.Max(0, count - 1), Math.Max(0, Budget - spent));
   spent += can;
   return count <= 0 ? 0 : can + 1;
  }
  internal static void Enqueue(int id, int remaining, object[] args, object[] locals)
  {
   if (remaining <= 0) return;
   // Takes the first DamageInfo argument, or else the damageInfo of the first DamageReport. If
   // neither is found, Attacker is null and Tick drops the job as a non-world job.
   DamageInfo info = args.OfType<DamageInfo>().FirstOrDefault() ?? args.OfType<DamageReport>().FirstOrDefault()?.damageInfo;
   Jobs.Enqueue(new Job { Action = Actions[id], Remaining = remaining, Args = args, Locals = locals,
    Info = info, Attacker = info?.attacker ? info.attacker.GetComponent<CharacterBody>() : null,
    Stage = Run.instance ? Run.instance.stageClearCount : 0 });
   Pending += remaining;
  }
  internal static void Schedule(Effect action, int count, object[] args, DamageInfo info)
  {
   // Unlike Enqueue, a missing info or attacker rejects the job here instead of leaving it for
   // Tick to drop.
   if (count <= 0 || info == null || !info.attacker) return;
   Jobs.Enqueue(new Job { Action = action, Remaining = count, Args = args,
    Locals = new object[0], Info = info, Attacker = info.attacker.GetComponent<CharacterBody>(),
    Stage = Run.instance ? Run.instance.stageClearCount : 0 });
   Pending += count;
  }
  internal static void ScheduleWorld(Effect action, int count, params object[] args)
  {
   // World jobs carry no damage info or attacker, so only the stage check applies to them.
   if (count <= 0 || !Run.instance) return;
   Jobs.Enqueue(new Job { Action = action, Remaining = count, Args = args, Locals = new object[0],
    Stage = Run.instance.stageClearCount, World = true });
   Pending += count;
  }
  internal static void Tick()
  {
   // Off the server, or with the items module disabled, all queued work is thrown away and Pending
   // is reset.
   if (!DifficultyManager.Server || !Rules.Enabled(Module.Items)) { Clear(); return; }
   NewFrame();
   // Each pass runs one repetition and puts the job back at the tail. Several jobs therefore
   // advance in turn, so one job cannot use up the whole budget.
   while (Jobs.Count > 0 && spent < Budget)
   {
    Job j = Jobs.Dequeue();
    // A stale job is dropped whole: all its remaining repetitions leave Pending, and nothing is
    // charged to the budget.
    if ((!j.World && !j.Attacker) || !Run.instance || j.Stage != Run.instance.stageClearCount) { Pending -= j.Remaining; continue; }
    spent++; j.Remaining--; Pending--;
    // The job's damage info is handed to NativeProcOverflow for the length of the call, and the
    // previous frame is restored in finally even if the effect throws.
    NativeProcOverflow.Frame old = NativeProcOverflow.EnterDeferred(j.Info);
    try { j.Action(j.Args, j.Locals); }
    catch (Exception e) { NoLimitsPlugin.Log.LogError("Deferred native effect failed; remaining branch cancelled: " + e); Pending -= j.Remaining; j.Remaining = 0; }
    finally { NativeProcOverflow.ExitDeferred(old); }
    if (j.Remaining > 0) Jobs.Enqueue(j);
   }
  }
  internal static void Clear() { Jobs.Clear(); Pending = 0; }
  static int Argument(CodeInstruction c)
  {
   if (c.opcode == OpCodes.Ldarg_0) return 0;
   if (c.opcode == OpCodes.Ldarg_1) return 1;
   if (c.opcode == OpCodes.Ldarg_2) return 2;
   if (c.opcode == OpCodes.Ldarg_3) return 3;
   if (c.opcode != OpCodes.Ldarg && c.opcode != OpCodes.Ldarg_S && c.opcode != OpCodes.Ldarga && c.opcode != OpCodes.Ldarga_S && c.opcode != OpCodes.Starg && c.opcode != OpCodes.Starg_S) return -1;
   ParameterInfo p = c.operand as ParameterInfo;
   // A ParameterInfo position does not count the implicit this, so 1 is added for instance methods
   // to match the args layout. Any other operand is taken as a raw slot number.
   return p != null ? p.Position + (((MethodBase)p.Member).IsStatic ? 0 : 1) : Convert.ToInt32(c.operand);
  }
  static int Local(CodeInstruction c)
  {
   // Load and store forms are resolved by AffineItemRules.Local. Only the address forms are
   // handled here, from a LocalBuilder, a LocalVariableInfo or a raw index.
   int ld = AffineItemRules.Local(c, false); if (ld >= 0) return ld;
   int st = AffineItemRules.Local(c, true); if (st >= 0) return st;
   if (c.opcode != OpCodes.Ldloca && c.opcode != OpCodes.Ldloca_S) return -1;
   LocalBuilder b = c.operand as LocalBuilder; if (b != null) return b.LocalIndex;
   LocalVariableInfo i = c.operand as LocalVariableInfo; return i != null ? i.LocalIndex : Convert.ToInt32(c.operand);
  }
  internal static Type[] LocalTypes(MethodBase method, List<CodeInstruction> codes)
  {
   // Slot types come from the declared locals, overridden by any LocalBuilder operand so
   // transpiler-added locals are included; gaps become object. Example: declared slots 0 and 1
   // plus a LocalBuilder at 3 give four slots, with slot 2 typed object.
   Dictionary<int, Type> map = method.GetMethodBody().LocalVariables.ToDictionary(v => v.LocalIndex, v => v.LocalType);
   foreach (CodeInstruction c in codes) if (c.operand is LocalBuilder b) map[b.LocalIndex] = b.LocalType;
   int max = map.Count == 0 ? -1 : map.Keys.Max();
   Type[] t = new Type[max + 1];
   for (int i = 0; i < t.Length; i++) t[i] = map.TryGetValue(i, out Type v) ? v : typeof(object);
   // Every slot must be boxable so the locals array can be unboxed and written back uniformly;
   // by-reference and pointer locals cannot be boxed.
   if (t.Any(x => x.IsByRef || x.IsPointer)) throw new InvalidOperationException("Unboxable proc local in " + method.Name);
   return t;
  }
  internal static Type[] ArgumentTypes(MethodBase method)
  {
   List<Type> t = new List<Type>();
   if (!method.IsStatic) t.Add(method.DeclaringType);
   t.AddRange(method.GetParameters().Select(p => p.ParameterType));
   return t.ToArray();
  }
  internal static int Compile(MethodBase method, List<CodeInstruction> codes, int start, int end, Type[] types)
  {
   string name = "NoLimitsDeferred_" + method.Name + "_" + Actions.Count;
   // The delegate takes (args, locals). Visibility checks are skipped so the copied IL can reach
   // non-public members.
   DynamicMethod dm = new DynamicMethod(name, typeof(void), new[] { typeof(object[]), typeof(object[]) }, typeof(DeferredEffects).Module, true);
   ILGenerator il = dm.GetILGenerator();
   LocalBuilder[] loc = types.Select(t => il.DeclareLocal(t)).ToArray();
   Type[] args = ArgumentTypes(method);
   LocalBuilder[] arg = args.Select(t => il.DeclareLocal(t)).ToArray();
   // Prologue: unbox every local and argument into fresh typed locals. Unbox_Any on a reference
   // type acts as a cast.
   for (int i = 0; i < loc.Length; i++) { il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldelem_Ref); il.Emit(OpCodes.Unbox_Any, types[i]); il.Emit(OpCodes.Stloc, loc[i]); }
   for (int i = 0; i < arg.Length; i++) { il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldelem_Ref); il.Emit(OpCodes.Unbox_Any, args[i]); il.Emit(OpCodes.Stloc, arg[i]); }
   Label exit = il.DefineLabel();
   Dictionary<Label, Label> labels = new Dictionary<Label, Label>();
   // All labels in the slice are created before emitting, so forward branches inside it resolve. A
   // branch to any label outside start..end goes to exit instead.
   for (int i = start; i < end; i++) foreach (Label l in codes[i].labels) if (!labels.ContainsKey(l)) labels[l] = il.DefineLabel();
   for (int i = start; i < end; i++)
   {
    CodeInstruction c = codes[i]; foreach (Label l in c.labels) il.MarkLabel(labels[l]);
    if (c.blocks.Count > 0) throw new InvalidOperationException("Exception region inside deferred effect " + method.Name);
    int a = Argument(c), local = Local(c);
    // Argument and local accesses are rewritten onto the fresh locals and keep their load, store
    // or address form. Starg only changes the copy, since arguments are never written back.
    if (a >= 0) il.Emit(c.opcode == OpCodes.Ldarga || c.opcode == OpCodes.Ldarga_S ? OpCodes.Ldloca : c.opcode == OpCodes.Starg || c.opcode == OpCodes.Starg_S ? OpCodes.Stloc : OpCodes.Ldloc, arg[a]);
    else if (local >= 0) il.Emit(c.opcode == OpCodes.Ldloca || c.opcode == OpCodes.Ldloca_S ? OpCodes.Ldloca : AffineItemRules.Local(c, true) >= 0 ? OpCodes.Stloc : OpCodes.Ldloc, loc[local]);
    else if (c.opcode == OpCodes.Ret) il.Emit(OpCodes.Br, exit);
    else
    {
     object o = c.operand;
     OpCode op = c.opcode;
     // Branches are emitted in long form because the rewritten slice can grow, for example ldarg.0
     // becoming a full ldloc, which could push a short offset out of range.
     if (o is Label l) il.Emit(Long(op), labels.ContainsKey(l) ? labels[l] : exit);
     else if (o is Label[] ls) il.Emit(op, ls.Select(x => labels.ContainsKey(x) ? labels[x] : exit).ToArray());
     else if (o == null) il.Emit(op);
     else if (o is MethodInfo mi) il.Emit(op, mi);
     else if (o is ConstructorInfo ci) il.Emit(op, ci);
     else if (o is FieldInfo fi) il.Emit(op, fi);
     else if (o is Type ty) il.Emit(op, ty);
     else if (o is string s) il.Emit(op, s);
     else if (o is float f) il.Emit(op, f);
     else if (o is double d) il.Emit(op, d);
     else if (o is long lo) il.Emit(op, lo);
     else if (o is sbyte sb) il.Emit(op, sb);
     else if (o is byte by) il.Emit(op, by);
     else if (o is short sh) il.Emit(op, sh);
     else if (o is int io) il.Emit(op, io);
     else throw new InvalidOperationException("Unsupported effect operand " + o.GetType() + " at " + method.Name);
    }
   }
   // Epilogue, reached at the end of the slice, at a ret, or by a branch leaving the slice. It
   // writes every local back into the locals array, boxing value types, so the next run of the
   // same job sees the changes.
   il.MarkLabel(exit);
   for (int i = 0; i < loc.Length; i++) { il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldloc, loc[i]); if (types[i].IsValueType) il.Emit(OpCodes.Box, types[i]); il.Emit(OpCodes.Stelem_Ref); }
   il.Emit(OpCodes.Ret);
   Effect e = (Effect)dm.CreateDelegate(typeof(Effect));
   // The returned id indexes Actions and is the id that Enqueue looks up.
   int id = Actions.Count; Actions.Add(e); return id;
  }
  internal static OpCode Long(OpCode op)
  {
   // Maps a short opcode to its long form by name: "bge.un.s" becomes "bge_un", which matches
   // OpCodes.Bge_Un case-insensitively. Opcodes without ".s", or with no match, are returned
   // unchanged.
   if (!op.Name.EndsWith(".s", StringComparison.Ordinal)) return op;
   string n = op.Name.Substring(0, op.Name.Length - 2).Replace('.', '_');
   foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
    if (string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)) return (OpCode)f.GetValue(null);
   return op;
  }
  internal static IEnumerable<CodeInstruction> Snapshot(Type[] args, Type[] locals)
  {
   // Emits IL that leaves two object arrays on the stack, arguments first and then locals, with
   // value types boxed, in the layout Compile unboxes. Locals are read by index, so the locals
   // types must come from LocalTypes for the same method.
   yield return new CodeInstruction(OpCodes.Ldc_I4, args.Length); yield return new CodeInstruction(OpCodes.Newarr, typeof(object));
   for (int i = 0; i < args.Length; i++) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Ldc_I4, i); yield return new CodeInstruction(OpCodes.Ldarg, (short)i); if (args[i].IsValueType) yield return new CodeInstruction(OpCodes.Box, args[i]); yield return new CodeInstruction(OpCodes.Stelem_Ref); }
   yield return new CodeInstruction(OpCodes.Ldc_I4, locals.Length); yield return new CodeInstruction(OpCodes.Newarr, typeof(object));
   for (int i = 0; i < locals.Length; i++) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Ldc_I4, i); yield return new CodeInstruction(OpCodes.Ldloc, (short)i); if (locals[i].IsValueType) yield return new CodeInstruction(OpCodes.Box, locals[i]); yield return new CodeInstruction(OpCodes.Stelem_Ref); }
  }
 }
}
