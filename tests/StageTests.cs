/*
 * Checks how the mod changes stages: which monster and chest cards the content pool discovers, how
 * chest cards and costs are added to a stage's interactable selection, how ambient and teleporter
 * combat directors are tuned, and how the teleporter boss quota is met. Each fact starts a run on
 * a difficulty and sometimes a seed, enters a named stage, and inspects directors, selections or
 * Game.Log lines, some of which are counted only after a log offset taken earlier. Settings on
 * NoLimitsPlugin.Settings are shared and static, so facts that change them restore them in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

namespace NoLimits.Tests
{
    public class StageTests
    {
        public StageTests() => Game.Load();

        /// <summary>
        /// Flattens a weighted selection into its cards in index order, without the weights.
        /// </summary>
        private static IEnumerable<DirectorCard> Cards(WeightedSelection<DirectorCard> selection) => Enumerable.Range(0, selection.Count).Select(i => selection.GetChoice(i).value);
        private static string[] Names(WeightedSelection<DirectorCard> selection) => Cards(selection).Select(c => c.spawnCard.name).ToArray();
        /// <summary>
        /// Counts spawned interactables carrying any of the three chest component types; Unity's
        /// overloaded bool on a component makes a missing one false.
        /// </summary>
        private static int Chests(SceneDirector stage) => stage.spawnedInteractables.Count(o => o.GetComponent<ChestBehavior>() || o.GetComponent<RouletteChestController>() || o.GetComponent<OptionChestBehavior>());
        /// <summary>
        /// Reads the private moneyWaves array by reflection and returns the first wave's
        /// multiplier, which the tuning is expected to set.
        /// </summary>
        private static float WaveMultiplier(CombatDirector director) => ((CombatDirector.DirectorMoneyWave[])AccessTools.Field(typeof(CombatDirector), "moneyWaves").GetValue(director))[0].multiplier;

        [Fact]
        public void ContentDiscoveryKeepsOrdinaryCardsOfOrdinaryStages()
        {
            Game.Load();
            Assert.True(ContentPool.Ready);
            // Maps each pooled monster's body name to its card name. ToDictionary throws on a
            // repeated body name, so this also checks that each body appears only once in the
            // pool.
            Dictionary<string, string> cards = ContentPool.Cards.ToDictionary(c => ContentPool.Body(c.spawnCard).name, c => c.spawnCard.name);
            Assert.Equal("cscTitan", cards["TitanBody"]);
            Assert.Equal("cscSpider", cards["SpiderBody"]);
            Assert.Equal("RoR2/Base/beach/dccsBeachMonsters.asset", ContentPool.Sources["SpiderBody"]);
            Assert.True(ContentPool.IsOrdinaryBoss(ContentPool.Cards.Single(c => c.spawnCard.name == "cscGiant").spawnCard));
            Assert.False(ContentPool.IsOrdinaryBoss(ContentPool.Cards.Single(c => c.spawnCard.name == "cscSpider").spawnCard));
            // Special, lunar-variant and unused bodies must not be pooled.
            foreach (string skipped in new[] { "BrotherBody", "ScavLunar1Body", "UnusedBody" }) Assert.DoesNotContain(skipped, cards.Keys);
            // The chest pool is compared after an ordinal sort, so discovery order does not
            // matter.
            Assert.Equal(new[] { "iscCasinoChest", "iscCategoryChestDamage", "iscChest1", "iscChest2", "iscGoldChest", "iscLunarChest", "iscVoidChest" },
                ContentPool.Chests.Select(c => c.spawnCard.name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Contains("POOL GiantBody / cscGiant boss=True", Game.Log);
            Assert.Contains("ALLOW body=SpiderBody card=cscSpider source=RoR2/Base/beach/dccsBeachMonsters.asset", Game.Log);
        }

        [Fact]
        public void ChestSpawnsAddAllowlistedChestsAtDividedCosts()
        {
            Game.Start(DifficultyIndex.Normal, 7);
            // Seed 7 on both runs lets the native chest count on plains be compared with the Lite
            // count.
            int native = Chests(Run.instance.EnterStage("plains"));
            Game.Start(Game.Lite, 7);
            SceneDirector stage = Run.instance.EnterStage("plains");
            Assert.True(Chests(stage) > native);
            DirectorCard[] cards = Cards(ClassicStageInfo.instance.interactableSelection).ToArray();
            // The stage selection must hold exactly the pooled chests plus the chance shrine, at
            // divided costs such as 3 for a small chest and 40 for a legendary one.
            Assert.Equal(new[] { "iscCasinoChest", "iscCategoryChestDamage", "iscChest1", "iscChest2", "iscGoldChest", "iscLunarChest", "iscShrineChance", "iscVoidChest" },
                cards.Select(c => c.spawnCard.name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(3, cards.Single(c => c.spawnCard.name == "iscChest1").cost);
            Assert.Equal(40, cards.Single(c => c.spawnCard.name == "iscGoldChest").cost);
            Assert.Equal(20, cards.Single(c => c.spawnCard.name == "iscShrineChance").cost);
            // The scene definition's own selection must keep its native two categories and cost of
            // 15, so the changes are made on copies.
            SceneDef plains = SceneCatalog.FindSceneDef("plains");
            Assert.Equal(2, plains.interactableSelection.categories.Length);
            Assert.Equal(15, plains.interactableSelection.categories[0].cards[0].cost);
            SpawnCard clone = cards.Single(c => c.spawnCard.name == "iscChest1").spawnCard;
            // Entering the next stage destroys the copied spawn card from plains, which Unity's
            // overloaded bool reports as false, and lake gets the legendary chest too.
            stage = Run.instance.EnterStage("lake");
            Assert.False(clone);
            Assert.Contains("iscGoldChest", Names(ClassicStageInfo.instance.interactableSelection));
            Run.instance.End();
        }

        [Fact]
        public void ChestRulesFloorTheCostAndSkipLegendariesAndSpecialScenes()
        {
            // A huge credit multiplier divides every chest cost down to the floor of 1, and
            // disabling legendary chests removes the gold chest from beach.
            NoLimitsPlugin.Settings.ChestCreditMultiplier.Value = 1000f;
            NoLimitsPlugin.Settings.AllowLegendaryChestsEverywhere.Value = false;
            try
            {
                Game.Start(Game.True);
                Run.instance.EnterStage("beach");
                DirectorCard[] cards = Cards(ClassicStageInfo.instance.interactableSelection).ToArray();
                Assert.DoesNotContain(cards, c => c.spawnCard.name == "iscGoldChest");
                Assert.All(cards.Where(c => c.spawnCard.name.Contains("Chest")), c => Assert.Equal(1, c.cost));
                // The moon stage must get an empty interactable selection.
                Run.instance.EnterStage("moon");
                Assert.Empty(Names(ClassicStageInfo.instance.interactableSelection));
            }
            finally
            {
                NoLimitsPlugin.Settings.ChestCreditMultiplier.Value = 5f;
                NoLimitsPlugin.Settings.AllowLegendaryChestsEverywhere.Value = true;
                Run.instance?.End();
            }
        }

        [Fact]
        public void AmbientDirectorsAreTunedOnceAndTheStageGetsMoreMonsterCredit()
        {
            var credits = new List<int>();
            // Records the monster credits each stage-settings event reports, across a Normal run
            // and then a Lite run on plains.
            Action<DirectorAPI.StageSettings, DirectorAPI.StageInfo> record = (settings, _) => credits.Add(settings.SceneDirectorMonsterCredits);
            DirectorAPI.StageSettingsActions += record;
            try
            {
                Game.Start(DifficultyIndex.Normal);
                Run.instance.EnterStage("plains");
                // The log offset is taken before the Lite run starts, so only the tuning lines of
                // that run are counted.
                int mark = Game.Log.Length;
                Game.Start(Game.Lite);
                CombatDirector[] ambient = Run.instance.EnterStage("plains").GetComponents<CombatDirector>();
                // Plains reports 60 natively and 480 under Lite, eight times as much credit.
                Assert.Equal(new[] { 60, 480 }, credits);
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                // Activating the teleporter and stepping creates the bonus director, which must be
                // tuned like the ambient ones.
                teleporter.Activate();
                Engine.Step(100);
                foreach (CombatDirector director in ambient.Append(teleporter.bonusDirector))
                {
                    Assert.Equal(8f, director.creditMultiplier);
                    Assert.Equal(8f, WaveMultiplier(director));
                    Assert.Equal(0.2f * 4.333f, director.maxRerollSpawnInterval, 4);
                    Assert.True(director.ignoreTeamSizeLimit);
                    Assert.Equal(0u, director.maxSquadCount);
                }
                // Boss and companion boss directors keep a credit multiplier of 1.
                Assert.Equal(1f, teleporter.bossDirector.creditMultiplier);
                Assert.Equal(1f, teleporter.companionBoss.creditMultiplier);
                // Exactly three tuning lines appear after 100 steps, one per tuned director, which
                // shows that none was tuned twice.
                Assert.Equal(3, Regex.Matches(Game.Log.Substring(mark), "DIRECTOR tuned").Count);
            }
            finally
            {
                DirectorAPI.StageSettingsActions -= record;
                Run.instance?.End();
            }
        }

        [Fact]
        public void TrueDirectorsMixPoolCardsAndDropForeignChampions()
        {
            Game.Start(Game.True);
            CombatDirector director = Run.instance.EnterStage("lake").GetComponent<CombatDirector>();
            WeightedSelection<DirectorCard> selection = director.finalMonsterCardsSelection;
            // Reading finalMonsterCardsSelection twice must return the same instance, so it is
            // built once and reused.
            Assert.Same(selection, director.finalMonsterCardsSelection);
            Dictionary<string, float> weights = Enumerable.Range(0, selection.Count).ToDictionary(i => selection.GetChoice(i).value.spawnCard.name, i => selection.GetChoice(i).weight);
            Assert.DoesNotContain("cscLunarScav1", weights.Keys);
            Assert.Equal(1f, weights["cscVagrant"]);
            Assert.Equal(2f, weights["cscSpider"]);
            // Every pooled card appears exactly once in the selection, with the lunar scavenger
            // left out and weights kept per card.
            Assert.Equal(ContentPool.Cards.Count, weights.Count);
            director.monsterCredit = 1000f;
            // With plenty of credit a spawn must succeed, and the chosen card is then cleared.
            Assert.True(director.AttemptSpawnOnTarget(null));
            Assert.Null(AccessTools.Field(typeof(CombatDirector), "currentMonsterCard").GetValue(director));
            Game.Start(Game.Lite);
            // Lite keeps the stage's own three monster cards.
            Assert.Equal(3, Run.instance.EnterStage("lake").GetComponent<CombatDirector>().finalMonsterCardsSelection.Count);
            Run.instance.End();
        }

        [Fact]
        public void TeleporterSpawnsExactlyTheQuotaOfBosses()
        {
            // Min is above max; the quota is expected between 2 and 3, so the bounds are accepted
            // in either order.
            NoLimitsPlugin.Settings.TeleporterBossMin.Value = 3;
            NoLimitsPlugin.Settings.TeleporterBossMax.Value = 2;
            try
            {
                Game.Start(Game.True, 5);
                Run.instance.EnterStage("plains");
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                // Eight blocked placements force spawn attempts to fail first, so the manager must
                // keep retrying until the whole quota has spawned.
                teleporter.bossDirector.blockedPlacements = 8;
                teleporter.Activate();
                Assert.False(teleporter.companionBoss.enabled);
                Engine.Step(2000);
                int quota = teleporter.bossDirector.spawnedMembers.Count;
                Assert.InRange(quota, 2, 3);
                // The log line must report the full quota as spawned, for example spawned=2/2.
                Assert.Contains($"TELEPORTER spawned={quota}/{quota}", Game.Log);
                Assert.Equal(1.25f, teleporter.bossDirector.spawnDistanceMultiplier);
                Assert.All(teleporter.bossDirector.spawnedMembers, m => Assert.Contains(m.GetBody().name.Replace("(Clone)", ""), ContentPool.BossBodies));
                Assert.Empty(teleporter.companionBoss.spawnedMembers);
                // Destroying the teleporter must remove the boss director's manager entry.
                UnityEngine.Object.Destroy(teleporter.gameObject);
                Assert.Null(TeleporterBossManager.Get(teleporter.bossDirector));
            }
            finally
            {
                NoLimitsPlugin.Settings.TeleporterBossMin.Value = 1;
                NoLimitsPlugin.Settings.TeleporterBossMax.Value = 4;
                Run.instance?.End();
            }
        }

        [Fact]
        public void SpecialTeleporterEncounterKeepsItsNativeWave()
        {
            foreach (DifficultyIndex difficulty in new[] { Game.Lite, Game.True })
            {
                Game.Start(difficulty);
                int mark = Game.Log.Length;
                Run.instance.EnterStage("plains");
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                // Overriding the next boss with Brother makes the encounter special. On both
                // difficulties no manager may be created, the single native boss must spawn, and
                // no quota line may appear after the log offset.
                teleporter.bossDirector.OverrideNextBossCard(new DirectorCard { spawnCard = Game.Card("cscBrother") }, false);
                teleporter.Activate();
                Engine.Step(300);
                Assert.Null(TeleporterBossManager.Get(teleporter.bossDirector));
                Assert.EndsWith("BrotherBody(Clone)", teleporter.bossDirector.spawnedMembers.Single().GetBody().name);
                Assert.Contains("Special or unavailable teleporter encounter: native event preserved.", Game.Log.Substring(mark));
                Assert.DoesNotContain("TELEPORTER quota", Game.Log.Substring(mark));
                Run.instance.End();
            }
        }
    }
}
