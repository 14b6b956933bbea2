/*
 * Raises monster pressure on the server while the Director module is enabled. StageSettings scales
 * scene director credits through DirectorAPI each stage and resets the per-stage state. Apply
 * tunes each ambient combat director once, tracked in Tuned, and is called from both OnEnable and
 * FixedUpdate. On True, the finalMonsterCardsSelection getter returns an extended selection, built
 * once per original selection and kept in Cache. After a successful ambient spawn the current card
 * is cleared so that the next spawn chooses again.
 */
namespace NoLimits;

using System;
using System.Collections.Generic;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

/// <summary>
/// Host-only monster pressure. Scene director monster credits and the credit multiplier of the
/// ambient combat directors are scaled by the configured Lite/True credit multiplier, spawn
/// intervals by the configured interval multiplier, and team size and squad limits are lifted.
/// On True, the monster card selection is extended with cards from the content pool.
/// </summary>
static class MonsterDirectorManager
{
    /// <summary>
    /// Maps each original card selection to its extended copy; emptied in StageSettings and by
    /// Clear.
    /// </summary>
    static readonly Dictionary<WeightedSelection<DirectorCard>, WeightedSelection<DirectorCard>> Cache = new();
    /// <summary>
    /// Directors already tuned, so repeated Apply calls do not compound the multipliers.
    /// </summary>
    static readonly HashSet<CombatDirector> Tuned = new();

    internal static void Install() =>
        DirectorAPI.StageSettingsActions += StageSettings;

    internal static void Uninstall() =>
        DirectorAPI.StageSettingsActions -= StageSettings;

    internal static void Clear()
    {
        Cache.Clear();
        Tuned.Clear();
    }

    static float Credits =>
        DifficultyManager.True
            ? NoLimitsPlugin.Settings.TrueMonsterCreditMultiplier.Value
            : NoLimitsPlugin.Settings.LiteMonsterCreditMultiplier.Value;

    static void StageSettings(DirectorAPI.StageSettings settings, DirectorAPI.StageInfo info)
    {
        if (!DifficultyManager.Server || !Rules.Enabled(Module.Director) || !DifficultyManager.Stage)
        {
            return;
        }

        // Multiplies in double and clamps to int.MaxValue before truncating; for example, 300
        // credits at multiplier 2.5 becomes 750.
        settings.SceneDirectorMonsterCredits = (int)Math.Min(int.MaxValue, settings.SceneDirectorMonsterCredits * (double)Credits);

        Cache.Clear();
        // Drops entries whose directors have been destroyed, using Unity's null check.
        Tuned.RemoveWhere(d => !d);
    }

    /* Stage combat directors and the teleporter's bonus director count as ambient; the
    teleporter boss and companion boss directors do not. */
    internal static bool Ambient(CombatDirector director)
    {
        if (!director || !DifficultyManager.Stage)
        {
            return false;
        }

        TeleporterInteraction teleporter = TeleporterInteraction.instance;

        if (teleporter && (director == teleporter.bossDirector || director == teleporter.companionBoss))
        {
            return false;
        }

        return DirectorAPI.IsStageCombatDirector(director) ||
            (teleporter && director == teleporter.bonusDirector);
    }

    static void Apply(CombatDirector director)
    {
        // Tuned.Add is tested last, so a director that is not yet ambient is not recorded and gets
        // another try on its next FixedUpdate. Once added, every later call returns here.
        if (!DifficultyManager.Server || !Rules.Enabled(Module.Director) || !Ambient(director) || !Tuned.Add(director))
        {
            return;
        }

        // A multiplier below 1 shortens the waits between spawns; 0.5 halves all four interval
        // bounds.
        float interval = DifficultyManager.True
            ? NoLimitsPlugin.Settings.TrueSpawnIntervalMultiplier.Value
            : NoLimitsPlugin.Settings.LiteSpawnIntervalMultiplier.Value;

        director.creditMultiplier *= Credits;

        // Money waves are scaled by the same credit multiplier.
        if (AccessTools.Field(typeof(CombatDirector), "moneyWaves").GetValue(director) is Array waves)
        {
            foreach (object wave in waves)
            {
                System.Reflection.FieldInfo field = AccessTools.Field(wave.GetType(), "multiplier");
                field.SetValue(wave, (float)field.GetValue(wave) * Credits);
            }
        }

        director.minSeriesSpawnInterval *= interval;
        director.maxSeriesSpawnInterval *= interval;
        director.minRerollSpawnInterval *= interval;
        director.maxRerollSpawnInterval *= interval;
        director.ignoreTeamSizeLimit = true;
        director.maxSquadCount = 0u;

        NoLimitsPlugin.Log.LogInfo($"DIRECTOR tuned {director.name} multiplier={Credits} interval={interval} ignoreTeamLimit=true");
    }

    [HarmonyPatch(typeof(CombatDirector), "FixedUpdate")]
    static class TuneWhenRegistered
    {
        static void Prefix(CombatDirector __instance) => Apply(__instance);
    }

    [HarmonyPatch(typeof(CombatDirector), "OnEnable")]
    static class Tune
    {
        static void Postfix(CombatDirector __instance) => Apply(__instance);
    }

    [HarmonyPatch(typeof(CombatDirector), "finalMonsterCardsSelection", MethodType.Getter)]
    static class ExtendPool
    {
        static void Postfix(CombatDirector __instance, ref WeightedSelection<DirectorCard> __result)
        {
            if (!DifficultyManager.Server || !Rules.Enabled(Module.Director) || !DifficultyManager.True ||
                !DifficultyManager.Stage || __result == null || !ContentPool.Ready)
            {
                return;
            }

            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            // The teleporter boss director is not ambient, but it still gets the extended pool.
            bool boss = teleporter && __instance == teleporter.bossDirector;

            if (!boss && !Ambient(__instance))
            {
                return;
            }

            if (!NoLimitsPlugin.Settings.TrueAllowCrossStageMonsters.Value &&
                !NoLimitsPlugin.Settings.TrueAllowRegularBossesEverywhere.Value)
            {
                return;
            }

            // Returning the cached copy stops the getter from rebuilding the selection on every
            // call.
            if (Cache.TryGetValue(__result, out WeightedSelection<DirectorCard> cached))
            {
                __result = cached;

                return;
            }

            WeightedSelection<DirectorCard> selection = new(__result.Count + ContentPool.Cards.Count);
            // Spawn cards already offered, so no pool card is added twice and original cards are
            // not duplicated.
            HashSet<SpawnCard> present = new();

            // Keep the original choices except champions that are not ordinary bosses.
            for (int i = 0; i < __result.Count; i++)
            {
                WeightedSelection<DirectorCard>.ChoiceInfo choice = __result.GetChoice(i);
                SpawnCard spawn = choice.value.GetSpawnCard();
                CharacterBody body = ContentPool.Body(spawn);

                if (!body || !body.isChampion || ContentPool.IsOrdinaryBoss(spawn))
                {
                    selection.AddChoice(choice);
                    present.Add(spawn);
                }
            }

            // Add available pool cards not yet present: ordinary bosses at weight 1, other monsters at weight 2.
            foreach (DirectorCard card in ContentPool.Cards)
            {
                bool bossContent = ContentPool.IsOrdinaryBoss(card.GetSpawnCard());

                // Each pool card is gated by its own setting: ordinary bosses need
                // TrueAllowRegularBossesEverywhere, and other monsters need
                // TrueAllowCrossStageMonsters.
                if (bossContent ? !NoLimitsPlugin.Settings.TrueAllowRegularBossesEverywhere.Value : !NoLimitsPlugin.Settings.TrueAllowCrossStageMonsters.Value)
                {
                    continue;
                }

                // present.Add is reached only for available cards, and it returns false for spawn
                // cards already offered.
                if (card.IsAvailable() && present.Add(card.GetSpawnCard()))
                {
                    selection.AddChoice(card, bossContent ? 1f : 2f);
                }
            }

            Cache[__result] = selection;
            __result = selection;
        }
    }

    [HarmonyPatch(typeof(CombatDirector), nameof(CombatDirector.AttemptSpawnOnTarget))]
    static class MixedGroups
    {
        /// <summary>
        /// __result is true when the spawn succeeded.
        /// </summary>
        static void Postfix(CombatDirector __instance, bool __result)
        {
            if (__result && DifficultyManager.Server && Rules.Enabled(Module.Director) &&
                DifficultyManager.True && Ambient(__instance))
            {
                // Clear the current card so the next spawn picks a new one.
                AccessTools.Field(typeof(CombatDirector), "currentMonsterCard")
                    .SetValue(__instance, null);
            }
        }
    }
}
