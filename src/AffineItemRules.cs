/*
 * Rewrites game methods when they are patched so that the constant term of a linear item-count
 * formula also grows with extra stacks. Harmony takes its target list from RuleTargets, and
 * TargetMethods fills the Behaviors and Cached maps on the way. The transpiler walks each method's
 * IL and uses Parse to read backwards from every add into the form Slope*count + Offset. After
 * each qualifying sum it appends a call to Float, Double or Integer. That call receives the
 * computed value, the count again, the offset and the item, and adds Offset*(count-1) when the
 * item and settings allow. Local slots holding a plain count are tracked in instruction order, so
 * later loads of them count as the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;

namespace NoLimits {

  // Widens only equations whose item term has a positive scalar coefficient
  // and no nonlinear use.
  internal static class AffineItemRules {
    /// <summary>
    /// Running total of rewritten expressions across all patched methods, incremented once per
    /// inserted call.
    /// </summary>
    internal static int PatchedExpressions;
    /// <summary>
    /// Items named here are never widened, even when their formula matches.
    /// </summary>
    static readonly HashSet<string> NativeLinear = new HashSet<string> {
      "Crowbar", "NearbyDamageBonus", "FragileDamageBonus", "BossDamageBonus",
      "CritDamage", "ShinyPearl", "AllStatBoost", "EquipmentMagazine",
      "StrengthenBurn", "DroneUpgradeHidden", "IncreaseHealing", "RepeatHeal" };
    /// <summary>
    /// Maps a behavior type to the ItemDef field of the item counted by its own stack field; filled
    /// by TargetMethods from RuleTargets.Behaviors.
    /// </summary>
    static readonly Dictionary<Type, FieldInfo> Behaviors = new Dictionary<Type, FieldInfo>();
    /// <summary>
    /// Maps an int field that caches a count to its item's ItemDef field; Parse matches these only
    /// when read through ldarg.0 then ldflda.
    /// </summary>
    static readonly Dictionary<FieldInfo, FieldInfo> Cached = new Dictionary<FieldInfo, FieldInfo>();

    /// <summary>
    /// A missing or destroyed item fails the Unity object test, so such items, hidden items and
    /// tierless items keep the original value.
    /// </summary>
    static bool Allowed(ItemDef item) =>
      DifficultyManager.Active && Rules.Enabled(Module.Items) && item && !item.hidden && item.tier != ItemTier.NoTier;

    /// <summary>
    /// Called by the injected IL with the formula's result still on the stack; adds offset once per
    /// stack beyond the first. Example: original 0.25, count 3, offset 0.1 gives 0.25+0.1*2=0.45.
    /// The sum is done in double and capped at float.MaxValue.
    /// </summary>
    internal static float Float(float original, int count, float offset, ItemDef item) =>
      Allowed(item) && count > 1 ? (float)Math.Min(float.MaxValue, original + offset * (count - 1d)) : original;
    internal static double Double(double original, int count, double offset, ItemDef item) =>
      Allowed(item) && count > 1 ? original + offset * (count - 1d) : original;
    /// <summary>
    /// Uses long arithmetic so the extra term cannot wrap: original 5, count 4, offset 2 gives 11,
    /// and anything above int.MaxValue is clamped.
    /// </summary>
    internal static int Integer(int original, int count, int offset, ItemDef item) =>
      Allowed(item) && count > 1 ? (int)Math.Min(int.MaxValue, original + (long)offset * (count - 1)) : original;

    /// <summary>
    /// Returns the slot a load (store false) or store (store true) touches, or -1 for any other
    /// opcode. Short forms map directly; long forms read the operand as a LocalBuilder,
    /// LocalVariableInfo or plain number.
    /// </summary>
    internal static int Local(CodeInstruction code, bool store) {
      OpCode op = code.opcode;
      if (store) {
        if (op == OpCodes.Stloc_0) return 0;
        if (op == OpCodes.Stloc_1) return 1;
        if (op == OpCodes.Stloc_2) return 2;
        if (op == OpCodes.Stloc_3) return 3;
        if (op != OpCodes.Stloc && op != OpCodes.Stloc_S) return -1;
      } else {
        if (op == OpCodes.Ldloc_0) return 0;
        if (op == OpCodes.Ldloc_1) return 1;
        if (op == OpCodes.Ldloc_2) return 2;
        if (op == OpCodes.Ldloc_3) return 3;
        if (op != OpCodes.Ldloc && op != OpCodes.Ldloc_S) return -1;
      }
      if (code.operand is LocalBuilder local) return local.LocalIndex;
      if (code.operand is LocalVariableInfo info) return info.LocalIndex;
      return Convert.ToInt32(code.operand);
    }

    /// <summary>
    /// One source of an item count: the item's ItemDef field, IL that reloads the count at the
    /// patch site, and a key deciding whether two terms are the same count.
    /// </summary>
    class Count {
      internal FieldInfo  Item;
      internal List<CodeInstruction> Load;
      internal string     Key;
    }
    /// <summary>
    /// An affine value Slope*count + Offset starting at instruction Start; Floating and Double pick
    /// the constant type and helper emitted later.
    /// </summary>
    class Expr {
      internal Count  Count;
      internal double Slope, Offset;
      internal int    Start;
      internal bool   Floating, Double;
    }
    /// <summary>
    /// A candidate rewrite covering instructions Start to End, where End is the add whose result
    /// gets widened.
    /// </summary>
    class Rule {
      internal int  Start, End;
      internal Expr Expr;
    }

    /// <summary>
    /// Decodes a constant load; floating marks ldc.r4/ldc.r8 and wide marks ldc.r8. Ldc.i4.0 to
    /// ldc.i4.8 have contiguous opcode values, so ldc.i4.5 yields 5.
    /// </summary>
    static bool Constant(CodeInstruction c, out double value, out bool floating,
        out bool wide) {
      value = 0; floating = false; wide = false;
      if (c.opcode == OpCodes.Ldc_R4 || c.opcode == OpCodes.Ldc_R8) {
        value = Convert.ToDouble(c.operand); floating = true;
        wide = c.opcode == OpCodes.Ldc_R8;
        return true;
      }
      if (c.opcode == OpCodes.Ldc_I4 || c.opcode == OpCodes.Ldc_I4_S) {
        value = Convert.ToDouble(c.operand);
        return true;
      }
      if (c.opcode == OpCodes.Ldc_I4_M1) { value = -1; return true; }
      if (c.opcode.Value >= OpCodes.Ldc_I4_0.Value &&
          c.opcode.Value <= OpCodes.Ldc_I4_8.Value) {
        value = c.opcode.Value - OpCodes.Ldc_I4_0.Value;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Reads one stack value backwards from codes[cursor] and leaves cursor on the instruction just
    /// before it. Returns null for anything not affine in a single count. Recursion stops past
    /// depth 12.
    /// </summary>
    static Expr Parse(List<CodeInstruction> codes, ref int cursor,
        Dictionary<int, Count> locals, Type owner, int depth) {
      if (cursor < 0 || depth > 12) return null;
      int end = cursor;
      CodeInstruction code = codes[cursor--];
      if (Constant(code, out double constant, out bool floating, out bool wide))
        return new Expr { Offset = constant, Start = end,
          Floating = floating, Double = wide };
      int load = Local(code, false);
      if (load >= 0 && locals.TryGetValue(load, out Count known))
        return new Expr { Count = known, Slope = 1, Start = end };
      // An inline GetItemCount call preceded by ldsfld of an ItemDef; ReferenceStart finds where
      // the inventory reference begins so the whole load can be copied. The key includes that
      // start, so two separate inline calls never merge into one term.
      if (code.operand is MethodInfo method && method.DeclaringType == typeof(Inventory) &&
          method.Name.StartsWith("GetItemCount", StringComparison.Ordinal) && cursor >= 0 &&
          codes[cursor].operand is FieldInfo item && item.FieldType == typeof(ItemDef)) {
        int start = ReferenceStart(codes, cursor - 1, 0);
        if (start >= 0) {
          var term = new Count {
            Item = item,
            Key = "inline:" + item + ":" + start,
            Load = codes.GetRange(start, end - start + 1).Select(Clone).ToList()
          };
          cursor = start - 1;
          return new Expr { Count = term, Slope = 1, Start = start };
        }
      }
      // Conversions are parsed through and retag the subexpression; the outer conversion is
      // applied last, so its type wins.
      if (code.opcode == OpCodes.Conv_R4 || code.opcode == OpCodes.Conv_R8 ||
          code.opcode == OpCodes.Conv_I4 || code.opcode == OpCodes.Conv_U4) {
        Expr sub = Parse(codes, ref cursor, locals, owner, depth + 1);
        if (sub != null) {
          sub.Floating = code.opcode == OpCodes.Conv_R4 || code.opcode == OpCodes.Conv_R8;
          sub.Double = code.opcode == OpCodes.Conv_R8;
        }
        return sub;
      }
      if (code.opcode == OpCodes.Ldfld && code.operand is FieldInfo stored &&
          stored.FieldType == typeof(int)) {
        FieldInfo natural = null; int start = -1;
        // Two patterns: a behavior's own stack field read via ldarg.0, or a cached count read via
        // ldarg.0, ldflda, ldfld. In both, start lands on the ldarg.0.
        if (stored.Name == "stack" && Behaviors.TryGetValue(owner, out natural) &&
            cursor >= 0 && codes[cursor].opcode == OpCodes.Ldarg_0) {
          start = cursor--;
        } else if (Cached.TryGetValue(stored, out natural) && cursor >= 1 &&
            codes[cursor].opcode == OpCodes.Ldflda &&
            codes[cursor - 1].opcode == OpCodes.Ldarg_0) {
          start = (cursor -= 2) + 1;
        }
        if (natural != null && start >= 0) {
          var term = new Count {
            Item = natural, Key = stored.ToString(),
            Load = codes.GetRange(start, end - start + 1).Select(Clone).ToList()
          };
          return new Expr { Count = term, Slope = 1, Start = start };
        }
      }
      if (code.opcode != OpCodes.Add && code.opcode != OpCodes.Sub &&
          code.opcode != OpCodes.Mul && code.opcode != OpCodes.Div) return null;
      // Parsing backwards meets the right operand first.
      Expr right = Parse(codes, ref cursor, locals, owner, depth + 1);
      Expr left = Parse(codes, ref cursor, locals, owner, depth + 1);
      // Terms with different count keys are rejected, so count(A)+count(B) is not treated as
      // affine.
      if (left == null || right == null || (left.Count != null && right.Count != null &&
          left.Count.Key != right.Count.Key)) return null;
      var result = new Expr { Count = left.Count ?? right.Count, Start = left.Start,
        Floating = left.Floating || right.Floating,
        Double = left.Double || right.Double };
      if (code.opcode == OpCodes.Add) {
        result.Slope = left.Slope + right.Slope;
        result.Offset = left.Offset + right.Offset;
      } else if (code.opcode == OpCodes.Sub) {
        result.Slope = left.Slope - right.Slope;
        result.Offset = left.Offset - right.Offset;
      } else if (code.opcode == OpCodes.Mul) {
        // A product of two count terms would be quadratic, so only constant factors pass;
        // (2+count)*3 gives slope 3, offset 6.
        if (left.Slope != 0 && right.Slope != 0) return null;
        result.Slope = left.Slope * right.Offset + right.Slope * left.Offset;
        result.Offset = left.Offset * right.Offset;
      } else {
        // Division is accepted only by a nonzero constant: (count+4)/2 becomes slope 0.5, offset
        // 2.
        if (right.Slope != 0 || right.Offset == 0) return null;
        result.Slope = left.Slope / right.Offset;
        result.Offset = left.Offset / right.Offset;
      }
      return result;
    }

    /// <summary>
    /// Walks back over field loads and parameterless instance property getters to the argument or
    /// local load that starts the chain. Returns that index, or -1 past depth 5 or on any other
    /// opcode.
    /// </summary>
    static int ReferenceStart(List<CodeInstruction> codes, int end, int depth) {
      if (end < 0 || depth > 5) return -1;
      CodeInstruction c = codes[end];
      if (c.opcode == OpCodes.Ldarg_0 || c.opcode == OpCodes.Ldarg_1 ||
          c.opcode == OpCodes.Ldarg_2 || c.opcode == OpCodes.Ldarg_3 ||
          c.opcode == OpCodes.Ldarg || c.opcode == OpCodes.Ldarg_S ||
          Local(c, false) >= 0) return end;
      if (c.opcode == OpCodes.Ldfld || c.opcode == OpCodes.Ldflda)
        return ReferenceStart(codes, end - 1, depth + 1);
      if (c.operand is MethodInfo m && !m.IsStatic && m.GetParameters().Length == 0 &&
          m.IsSpecialName) return ReferenceStart(codes, end - 1, depth + 1);
      return -1;
    }
    /// <summary>
    /// Copies only opcode and operand, so labels and exception blocks stay on the original
    /// instructions and are not duplicated by injected code.
    /// </summary>
    static CodeInstruction Clone(CodeInstruction c) =>
      new CodeInstruction(c.opcode, c.operand);

    [HarmonyPatch]
    static class ItemMethods {
      /// <summary>
      /// Both maps are filled before the first yield, so they are complete before any method is
      /// returned. Records are '|'-separated: behavior type, definition type, field; source type,
      /// count field, cached type, item field; type, method name. Every non-generic overload with a
      /// body is yielded once.
      /// </summary>
      static IEnumerable<MethodBase> TargetMethods() {
        Assembly server = typeof(Run).Assembly;
        foreach (string behavior in RuleTargets.Behaviors) {
          string[] a = behavior.Split('|');
          Type c = server.GetType(a[0]), d = server.GetType(a[1]);
          if (c != null && d != null) AffineItemRules.Behaviors[c] = AccessTools.Field(d, a[2]);
        }
        foreach (string cache in RuleTargets.CachedCounts) {
          string[] a = cache.Split('|');
          Type sourceType = server.GetType(a[0]);
          Type cachedType = server.GetType(a[2]);
          if (sourceType == null || cachedType == null) continue;
          FieldInfo count = AccessTools.Field(sourceType, a[1]);
          FieldInfo field = AccessTools.Field(cachedType, a[3]);
          if (count != null && field != null) AffineItemRules.Cached[count] = field;
        }
        var methods = new HashSet<MethodBase>();
        foreach (string target in RuleTargets.Methods) {
          string[] a = target.Split('|');
          Type type = server.GetType(a[0]);
          if (type == null || type.ContainsGenericParameters) continue;
          foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (m.Name == a[1] && !m.ContainsGenericParameters && m.GetMethodBody() != null && methods.Add(m))
              yield return m;
        }
      }

      /// <summary>
      /// One forward pass tracks local slots and collects candidates. A second pass copies the IL
      /// and inserts the widening call after each kept rule's add. Slot tracking follows
      /// instruction order, not branches.
      /// </summary>
      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input,
          MethodBase __originalMethod) {
        var codes = input.ToList();
        // Locals are keyed by slot; a store of anything else clears the slot.
        var locals = new Dictionary<int, Count>();
        var candidates = new List<Rule>();
        for (int i = 0; i < codes.Count; i++) {
          int store = Local(codes[i], true);
          if (store >= 0) {
            // The stored value is parsed from the instruction before the store; only a pure count
            // (slope 1, offset 0) makes the slot an alias reloaded by ldloc.
            int checkpoint = i - 1;
            Expr value = Parse(codes, ref checkpoint, locals,
              __originalMethod.DeclaringType, 0);
            if (value != null && value.Count != null && value.Slope == 1 && value.Offset == 0)
              locals[store] = new Count { Item = value.Count.Item,
                Key = store + ":" + value.Count.Item, Load = new List<CodeInstruction> {
                new CodeInstruction(OpCodes.Ldloc, (short)store) } };
            else locals.Remove(store);
          }
          // Also registers a slot stored straight from GetItemCount after an ItemDef load, even
          // when Parse could not trace the inventory reference.
          if (i > 1 && codes[i - 1].operand is MethodInfo method &&
              method.DeclaringType == typeof(Inventory) &&
              method.Name.StartsWith("GetItemCount", StringComparison.Ordinal) &&
              codes[i - 2].operand is FieldInfo item && item.FieldType == typeof(ItemDef)) {
            int localIndex = Local(codes[i], true);
            if (localIndex >= 0)
              locals[localIndex] = new Count { Item = item,
                Key = localIndex + ":" + item, Load = new List<CodeInstruction> {
                new CodeInstruction(OpCodes.Ldloc, (short)localIndex) } };
          }
          // Only add instructions start a rule, so a formula must end in an addition to be
          // widened.
          if (codes[i].opcode != OpCodes.Add) continue;
          int start = i;
          Expr expr = Parse(codes, ref start, locals, __originalMethod.DeclaringType, 0);
          // Requires a positive slope and a finite positive offset; 10 - count or count*0.5 alone
          // never qualify.
          if (expr == null || expr.Count == null || expr.Slope <= 0 ||
              expr.Offset <= 0 || double.IsNaN(expr.Offset) ||
              double.IsInfinity(expr.Offset) || NativeLinear.Contains(expr.Count.Item.Name)) continue;
          // For this item the widened offset is one less, floored at zero, so an offset of 1 adds
          // nothing per stack.
          if (expr.Count.Item.Name == "ShieldOnly")
            expr.Offset = Math.Max(0, expr.Offset - 1);
          // Skips float conversions after the add. A following div, or a Pow call within two
          // instructions, means the sum feeds a nonlinear step, so the site is left alone.
          int after = i + 1;
          while (after < codes.Count && (codes[after].opcode == OpCodes.Conv_R4 ||
              codes[after].opcode == OpCodes.Conv_R8)) after++;
            if (after < codes.Count && (codes[after].opcode == OpCodes.Div))
              continue;
            if (codes.Skip(after).Take(2).Any(c => c.operand is MethodInfo call &&
              call.Name == "Pow"))
              continue;
            candidates.Add(new Rule { Start = expr.Start, End = i, Expr = expr });
        }
        // Drops a rule nested inside a wider rule on the same count, so (a*count+b)+c is widened
        // once, with offset b+c, instead of twice.
        List<Rule> rules = candidates.Where(r => !candidates.Any(o => o != r &&
          o.Start <= r.Start && o.End > r.End && o.Expr.Count.Key == r.Expr.Count.Key)).ToList();
        for (int i = 0; i < codes.Count; i++) {
          yield return codes[i];
          // Each add yields at most one candidate, so at most one rule ends here. The pushes after
          // the original result match the helper's parameters: count, offset, item.
          foreach (Rule rule in rules.Where(r => r.End == i)) {
            foreach (CodeInstruction load in rule.Expr.Count.Load) yield return Clone(load);
            // The offset's type follows the expression: ldc.r8 for double, ldc.r4 for float,
            // otherwise ldc.i4 with the offset truncated.
            if (rule.Expr.Double) yield return new CodeInstruction(OpCodes.Ldc_R8, rule.Expr.Offset);
            else if (rule.Expr.Floating) yield return new CodeInstruction(OpCodes.Ldc_R4, (float)rule.Expr.Offset);
            else yield return new CodeInstruction(OpCodes.Ldc_I4, (int)rule.Expr.Offset);
            yield return new CodeInstruction(OpCodes.Ldsfld, rule.Expr.Count.Item);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AffineItemRules),
              rule.Expr.Double ? "Double" : rule.Expr.Floating ? "Float" : "Integer"));
            PatchedExpressions++;
          }
        }
        // Logs one summary line per patched method and one line per rule with its slope and
        // offset.
        if (rules.Count > 0) {
          NoLimitsPlugin.Log.LogInfo("LINEAR " + __originalMethod.DeclaringType.FullName + "." +
            __originalMethod.Name + " expressions=" + rules.Count);
          foreach (Rule r in rules)
            NoLimitsPlugin.Log.LogInfo("RULE item=" + r.Expr.Count.Item.Name + " site=" +
              __originalMethod.DeclaringType.FullName + "." + __originalMethod.Name +
              " slope=" + r.Expr.Slope + " offset=" + r.Expr.Offset);
        }
      }
    }
  }
}
