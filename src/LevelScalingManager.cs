/*
 * Replaces the game's player experience curve and ambient level clamp with configurable versions.
 * Threshold gives the experience needed for a level, and Level inverts it by binary search. Two
 * prefixes send TeamManager's table and inverse lookups to these methods while Extended holds, and
 * otherwise let the game's own methods run. One transpiler wraps each hardExpCap load in
 * SetTeamExperience with ExperienceCap, and another swaps the Mathf.Min call after the
 * ambientLevelCap load for AmbientClamp. Both transpilers throw if the expected IL is not found,
 * so patching fails instead of quietly doing nothing.
 */
namespace NoLimits;

using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using R2API;
using RoR2;

/// <summary>
/// Player and ambient level scaling. While Extended, the experience table and its inverse are
/// computed in decimal precision from the configured requirement multiplier, and the hard
/// experience cap in SetTeamExperience is lifted. The ambient level clamp in the run difficulty
/// recalculation is replaced by a scaled growth with an optional cap.
/// </summary>
static class LevelScalingManager
{
    /// <summary>
    /// Computes multiplier × (10n² + 10n) in decimal, with n = level − 1, so levels 0 and 1 both
    /// need 0. For example, multiplier 1.5 at level 3 gives 1.5 × (40 + 20) = 90. Results at or
    /// above ulong.MaxValue saturate to it.
    /// </summary>
    internal static ulong Threshold(uint level, float multiplier)
    {
        decimal n = level == 0 ? 0m : level - 1m;
        decimal raw = (decimal)multiplier * (10m * n * n + 10m * n);

        return raw < ulong.MaxValue ? (ulong)raw : ulong.MaxValue;
    }

    /// <summary>
    /// Returns the highest level from 1 to uint.MaxValue − 1 whose threshold is at most xp,
    /// treating saturated thresholds as unreachable. With multiplier 1 and xp 100, level 3 needs 60
    /// and level 4 needs 120, so the result is 3; xp 0 returns 1.
    /// </summary>
    internal static uint Level(ulong xp, float multiplier)
    {
        uint low = 1;
        uint high = uint.MaxValue - 1;

        while (low < high)
        {
            // The midpoint rounds up so that low = middle always moves low forward; rounding down
            // would loop forever once high = low + 1.
            uint middle = low + (uint)(((ulong)high - low + 1) / 2);
            ulong threshold = Threshold(middle, multiplier);

            if (threshold < ulong.MaxValue && threshold <= xp)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        return low;
    }

    /// <summary>
    /// When a settings snapshot has been received, its values take precedence over the local
    /// configuration, here and in the other setting reads below.
    /// </summary>
    static bool Extended =>
        DifficultyManager.Active &&
        Rules.Enabled(Module.Levels) &&
        (SettingsSnapshot.Received
            ? SettingsSnapshot.RemovePlayerCap
            : NoLimitsPlugin.Settings.RemovePlayerLevelCap.Value);

    static float XpMultiplier =>
        SettingsSnapshot.Received
            ? SettingsSnapshot.Xp
            : NoLimitsPlugin.Settings.PlayerXpRequirementMultiplier.Value;

    internal static ulong ExperienceCap(ulong original) =>
        Extended ? ulong.MaxValue : original;

    /// <summary>
    /// Stands in for Mathf.Min(value, cap), so it takes the same two floats; while inactive it
    /// returns exactly what Min would.
    /// </summary>
    internal static float AmbientClamp(float value, float cap)
    {
        if (!DifficultyManager.Active || !Rules.Enabled(Module.Levels))
        {
            return UnityEngine.Mathf.Min(value, cap);
        }

        float multiplier = SettingsSnapshot.Received
            ? SettingsSnapshot.Enemy
            : NoLimitsPlugin.Settings.EnemyLevelScalingMultiplier.Value;
        bool removeCap = SettingsSnapshot.Received
            ? SettingsSnapshot.RemoveEnemyCap
            : NoLimitsPlugin.Settings.RemoveEnemyLevelCap.Value;

        return ScaleAmbientGrowth(value, cap, multiplier, removeCap);
    }

    // Scales the growth above 1.0 and clamps it between 1.0 and the ceiling; NaN falls back to 1.0.
    internal static float ScaleAmbientGrowth(float value, float cap, float multiplier, bool removeCap)
    {
        // Example: value 3 with multiplier 0.5 grows to 2, and any value below 1 is raised to 1 by
        // the final Max.
        double grown = 1d + (value - 1d) * multiplier;
        double ceiling = removeCap ? 2147483391d : cap;

        // Math.Min and Math.Max would otherwise carry a NaN straight through the clamp.
        if (double.IsNaN(grown)) grown = 1d;

        return (float)Math.Max(1d, Math.Min(ceiling, grown));
    }

    [HarmonyPatch(typeof(TeamManager), nameof(TeamManager.GetExperienceForLevel))]
    static class ExperienceTable
    {
        /// <summary>
        /// Returning false skips the game's method and keeps the computed __result; __0 is the
        /// requested level.
        /// </summary>
        static bool Prefix(uint __0, ref ulong __result)
        {
            if (!Extended)
            {
                return true;
            }

            __result = Threshold(__0, XpMultiplier);

            return false;
        }
    }

    [HarmonyPatch(typeof(TeamManager), nameof(TeamManager.FindLevelForExperience))]
    static class Inverse
    {
        static bool Prefix(ulong __0, ref uint __result)
        {
            if (!Extended)
            {
                return true;
            }

            __result = Level(__0, XpMultiplier);

            return false;
        }
    }

    [HarmonyPatch(typeof(TeamManager), nameof(TeamManager.SetTeamExperience))]
    static class RemoveHardCap
    {
        /// <summary>
        /// Each inserted ExperienceCap call consumes the ulong just loaded and pushes it or
        /// ulong.MaxValue, so the stack shape is unchanged. The count check runs only after the
        /// whole body has been streamed, and it requires exactly two loads.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
        {
            int count = 0;

            foreach (CodeInstruction instruction in input)
            {
                yield return instruction;

                // Pass each loaded hardExpCap through ExperienceCap.
                if (!instruction.LoadsField(AccessTools.Field(typeof(TeamManager), "hardExpCap")))
                {
                    continue;
                }

                count++;
                yield return new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(typeof(LevelScalingManager), nameof(ExperienceCap)));
            }

            if (count != 2)
            {
                throw new InvalidOperationException($"TeamManager hardExpCap IL changed: {count}");
            }
        }
    }

    [HarmonyPatch(typeof(Run), "RecalculateDifficultyCoefficentInternal")]
    static class Ambient
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
        {
            bool armed = false;
            int count = 0;
            System.Reflection.MethodInfo min = AccessTools.Method(typeof(UnityEngine.Mathf), nameof(UnityEngine.Mathf.Min), new[] { typeof(float), typeof(float) });

            foreach (CodeInstruction instruction in input)
            {
                if (instruction.LoadsField(AccessTools.Field(typeof(Run), "ambientLevelCap")))
                {
                    armed = true;
                }

                // Only the first Min call after the cap load is rewritten. The instruction is
                // edited in place, so any labels on it stay attached.
                if (armed && instruction.Calls(min))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LevelScalingManager), nameof(AmbientClamp));

                    armed = false;
                    count++;
                }

                yield return instruction;
            }

            if (count != 1)
            {
                throw new InvalidOperationException($"Run ambient clamp IL changed: {count}");
            }
        }
    }
}
