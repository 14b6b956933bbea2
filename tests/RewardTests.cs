/*
 * Checks the mod's reward rules end to end: how many pickups chests and similar containers drop,
 * how kills pay gold and experience, and how player and ambient levels grow. Each fact loads the
 * game through Game.Load in the constructor, starts a run on a chosen difficulty and sometimes a
 * seed, changes plugin settings, then inspects droplets, money, experience or levels. The settings
 * live on the static NoLimitsPlugin.Settings and so are shared between facts; facts that change
 * them call Restore in a finally block so later facts see the usual values again.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace NoLimits.Tests
{
    public class RewardTests
    {
        public RewardTests() => Game.Load();

        /// <summary>
        /// Returns only the droplets created while open runs. It counts instancesList first and
        /// skips that many afterwards, which assumes new droplets are appended at the end and none
        /// are removed during the call.
        /// </summary>
        private static PickupDropletController[] NewDroplets(Action open)
        {
            int before = PickupDropletController.instancesList.Count;
            open();
            return PickupDropletController.instancesList.Skip(before).ToArray();
        }

        private static void Drops(int min, int max)
        {
            NoLimitsPlugin.Settings.ChestDropMin.Value = min;
            NoLimitsPlugin.Settings.ChestDropMax.Value = max;
        }

        /// <summary>
        /// Resets every setting the facts in this class change back to its usual value and ends the
        /// run if one is still active. The null-conditional operator keeps it safe to call when
        /// starting the run failed.
        /// </summary>
        private static void Restore()
        {
            Drops(1, 8);
            NoLimitsPlugin.Settings.PlayerXpRequirementMultiplier.Value = 0.4f;
            NoLimitsPlugin.Settings.RemoveEnemyLevelCap.Value = true;
            NoLimitsPlugin.Settings.EnableLevels.Value = true;
            Run.instance?.End();
        }

        [Fact]
        public void ChestsDropIndependentPickupsWithinTheBounds()
        {
            Game.Start(Game.Lite, 11);
            // Min is deliberately above max; the asserts below expect counts between 3 and 6, so
            // the bounds are accepted in either order.
            Drops(6, 3);
            try
            {
                CharacterBody player = Game.Player();
                ChestBehavior[] chests = Enumerable.Range(0, 12).Select(_ => Game.Spawn("iscChest1").GetComponent<ChestBehavior>()).ToArray();
                // Each chest is opened with no interactor. Across twelve chests the counts must
                // both stay in range and differ, which shows the count is rolled per chest rather
                // than fixed.
                int[] counts = chests.Select(chest => NewDroplets(() => chest.Open(null)).Length).ToArray();
                Assert.All(counts, n => Assert.InRange(n, 3, 6));
                Assert.True(counts.Distinct().Count() > 1);
                ChestBehavior orbChest = Game.Spawn("iscChest2").GetComponent<ChestBehavior>();
                // With dropAsOrb set, the chest is still expected to produce between 3 and 6
                // droplets with at least two different pickups. The inventory sum below must stay
                // zero, so nothing goes straight to the player.
                orbChest.dropAsOrb = true;
                PickupDropletController[] dropped = NewDroplets(() => orbChest.Open(player.GetComponent<Interactor>()));
                Assert.InRange(dropped.Length, 3, 6);
                Assert.True(dropped.Select(d => d.pickupInfo.pickup).Distinct().Count() > 1);
                Assert.Equal(0, Enumerable.Range(0, ItemCatalog.itemCount).Sum(i => player.inventory.GetItemCountEffective((ItemIndex)i)));
                ChestBehavior empty = Game.Spawn("iscChest1").GetComponent<ChestBehavior>();
                // A chest whose current pickup is none must produce no droplets at all, whatever
                // the min and max are.
                empty.currentPickup = UniquePickup.none;
                Assert.Empty(NewDroplets(() => empty.Open(null)));
                // A few engine steps let the droplets land, and the first dropped pickup must then
                // exist as a GenericPickupController.
                Engine.Step(3);
                Assert.Contains(GenericPickupController.instancesList, p => p.pickup == dropped[0].pickupInfo.pickup);
            }
            finally { Restore(); }
        }

        [Fact]
        public void OptionChestDropsThatManyOptionDropletsEvenlyAroundIt()
        {
            Game.Start(Game.Lite);
            // Min and max are both 4, so exactly four droplets are expected, which lets the layout
            // below be checked one droplet at a time.
            Drops(4, 4);
            try
            {
                OptionChestBehavior chest = Game.Spawn("iscVoidChest").GetComponent<OptionChestBehavior>();
                PickupDropletController[] droplets = NewDroplets(chest.ItemDrop);
                Assert.Equal(4, droplets.Length);
                // Each droplet carries three picker options, and at least two droplets differ in
                // their first option, so every droplet gets its own roll.
                Assert.All(droplets, d => Assert.Equal(3, d.pickupInfo.pickerOptions.Length));
                Assert.True(droplets.Select(d => d.pickupInfo.pickerOptions[0]).Distinct().Count() > 1);
                // Droplets are expected around a point 1.5 units above the chest, each 0.7 units
                // out and spaced 360/4 = 90 degrees apart. For example droplet 1 sits 0.7 units
                // along forward turned 90 degrees about up.
                Vector3 center = chest.transform.position + Vector3.up * 1.5f;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 expected = Quaternion.AngleAxis(90f * i, Vector3.up) * Vector3.forward * 0.7f;
                    Assert.Equal(0f, (droplets[i].transform.position - center - expected).sqrMagnitude, 4);
                    // The launch velocity is 20 up plus 2 forward, turned by the same angle as
                    // that droplet's position, so each one flies outward in its own direction.
                    Vector3 velocity = Quaternion.AngleAxis(90f * i, Vector3.up) * (Vector3.up * 20f + Vector3.forward * 2f);
                    Assert.Equal(0f, (droplets[i].velocity - velocity).sqrMagnitude, 3);
                }
            }
            finally { Restore(); }
        }

        [Fact]
        public void DelusionAndRouletteChestsAddCountMinusOneExtraDrops()
        {
            Game.Start(Game.Lite);
            Drops(3, 3);
            try
            {
                ChestBehavior chest = Game.Spawn("iscChest1").GetComponent<ChestBehavior>();
                DelusionChestController delusion = chest.gameObject.AddComponent<DelusionChestController>();
                delusion.delusionPickup = chest.currentPickup;
                // Selecting a pickup other than the delusion pickup must drop nothing; selecting
                // the delusion pickup itself on the next line must drop the full count of three.
                delusion.Select(new UniquePickup(PickupCatalog.FindPickupIndex(RoR2Content.Items.Medkit.itemIndex)));
                Assert.Empty(NewDroplets(() => chest.DelusionItemDrop(delusion)));
                delusion.Select(delusion.delusionPickup);
                Assert.Equal(3, NewDroplets(() => chest.DelusionItemDrop(delusion)).Length);
                RouletteChestController roulette = Game.Spawn("iscCasinoChest").GetComponent<RouletteChestController>();
                // The ejection rotation is saved so the fact can check that ejecting several
                // droplets leaves the transform as it found it.
                Quaternion rotation = roulette.ejectionTransform.rotation;
                PickupDropletController[] ejected = NewDroplets(roulette.Open);
                Assert.Equal(3, ejected.Length);
                // Horizontal velocities are rounded to three places before comparing, so the three
                // ejected droplets must leave in three distinct directions and not in one stack.
                Assert.Equal(3, ejected.Select(d => (Math.Round(d.velocity.x, 3), Math.Round(d.velocity.z, 3))).Distinct().Count());
                Assert.Equal(rotation, roulette.ejectionTransform.rotation);
            }
            finally { Restore(); }
        }

        [Fact]
        public void KillsGiveRandomGoldAndExperienceExceptForExcludedVictims()
        {
            // Seed 21 makes the random rewards repeatable. The first kill must pay random gold and
            // experience between 1 and 1000, and the pair must differ from the fixed 10 gold and 8
            // experience paid for the excluded Brother kill below.
            Game.Start(Game.Lite, 21);
            CharacterBody player = Game.Player();
            Game.Kill(player, Game.Monster());
            uint gold = player.master.money;
            ulong experience = TeamManager.instance.GetTeamExperience(TeamIndex.Player);
            Assert.InRange(gold, 1u, 1000u);
            Assert.InRange(experience, 1UL, 1000UL);
            Assert.NotEqual((10u, 8UL), (gold, experience));
            Game.Kill(player, Game.Monster("Brother"));
            Assert.Equal(gold + 10, player.master.money);
            Assert.Equal(experience + 8, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
            CharacterBody monster = Game.Monster();
            // A monster killing a player must receive the same fixed 10 gold as the excluded
            // victim case above.
            Game.Kill(monster, Game.Player());
            Assert.Equal(10u, monster.master.money);
            Run.instance.End();
        }

        [Fact]
        public void PlayerLevelsFollowTheQuadraticCurvePastTheNativeCap()
        {
            // On Normal the native curve is kept: experience given past hardExpCap is clamped to
            // the cap. The native level-2 threshold is saved to show that Lite changes it.
            Game.Start(DifficultyIndex.Normal);
            ulong nativeLevel2 = TeamManager.GetExperienceForLevel(2);
            TeamManager.instance.GiveTeamExperience(TeamIndex.Player, TeamManager.hardExpCap * 2);
            Assert.Equal(TeamManager.hardExpCap, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
            Game.Start(Game.Lite);
            NoLimitsPlugin.Settings.PlayerXpRequirementMultiplier.Value = 1f;
            try
            {
                Assert.NotEqual(nativeLevel2, TeamManager.GetExperienceForLevel(2));
                // With a multiplier of 1, level 2 needs 20 experience and level 3 needs 60, and 59
                // experience is still level 2. These values fit 10 × L × (L − 1).
                Assert.Equal((20UL, 60UL), (TeamManager.GetExperienceForLevel(2), TeamManager.GetExperienceForLevel(3)));
                Assert.Equal((2u, 3u), (TeamManager.FindLevelForExperience(59), TeamManager.FindLevelForExperience(60)));
                // Under Lite the same grant is stored whole at twice hardExpCap, and the resulting
                // level goes past naturalLevelCap.
                TeamManager.instance.GiveTeamExperience(TeamIndex.Player, TeamManager.hardExpCap * 2);
                Assert.Equal(TeamManager.hardExpCap * 2, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
                Assert.True(TeamManager.instance.GetTeamLevel(TeamIndex.Player) > TeamManager.naturalLevelCap);
                var writer = new NetworkWriter();
                // The bytes are written in the order SettingsSnapshot.Deserialize reads them,
                // followed by one experience value for each of the six team indices. The final
                // assert expects the level-2 threshold to become 40, twice the 20 seen at
                // multiplier 1, after this packet is applied.
                writer.Write(2f); writer.Write(1f); writer.Write(true); writer.Write(true); writer.Write((byte)127);
                for (int team = 0; team < 6; team++) writer.Write(TeamManager.instance.GetTeamExperience((TeamIndex)team));
                var packet = new SettingsSnapshot();
                packet.Deserialize(new NetworkReader(writer.ToArray()));
                // NetworkServer.active is switched off so OnReceived runs as it would on a client.
                // The finally block turns it back on even if an assert fails in between.
                NetworkServer.active = false;
                packet.OnReceived();
                NetworkServer.active = true;
                Assert.Equal(40UL, TeamManager.GetExperienceForLevel(2));
            }
            finally { NetworkServer.active = true; Restore(); }
        }

        [Fact]
        public void LevelCurveAndAmbientGrowthHoldAtTheirEdges()
        {
            // Levels 0 and 1 both need zero experience and level 2 needs 20 at multiplier 1. A
            // huge level with a large multiplier must saturate at ulong.MaxValue instead of
            // wrapping around.
            Assert.Equal((0UL, 0UL, 20UL), (LevelScalingManager.Threshold(0, 1f), LevelScalingManager.Threshold(1, 1f), LevelScalingManager.Threshold(2, 1f)));
            Assert.Equal(ulong.MaxValue, LevelScalingManager.Threshold(uint.MaxValue, 1000f));
            Assert.Equal(1u, LevelScalingManager.Level(0, 1f));
            Assert.Equal((1u, 2u), (LevelScalingManager.Level(19, 1f), LevelScalingManager.Level(20, 1f)));
            // Top is the highest level whose threshold still fits below ulong.MaxValue; the next
            // level's threshold saturates. Level and Threshold must also round-trip at one million
            // levels with multiplier 0.4.
            uint top = LevelScalingManager.Level(ulong.MaxValue, 1000f);
            Assert.True(LevelScalingManager.Threshold(top, 1000f) < ulong.MaxValue);
            Assert.Equal(ulong.MaxValue, LevelScalingManager.Threshold(top + 1, 1000f));
            Assert.Equal(1000000u, LevelScalingManager.Level(LevelScalingManager.Threshold(1000000, 0.4f), 0.4f));
            // Growth above level 1 is multiplied: 1 + (3 − 1) × 2 = 5. Without the cap flag, a
            // result of 200 is cut down to the 99 cap.
            Assert.Equal(5f, LevelScalingManager.ScaleAmbientGrowth(3f, 99f, 2f, false));
            Assert.Equal(99f, LevelScalingManager.ScaleAmbientGrowth(200f, 99f, 1f, false));
            // With the cap removed, float.MaxValue is clamped to 2147483391, the largest float
            // below int.MaxValue. NaN and levels under 1 both come back as 1.
            Assert.Equal(2147483391f, LevelScalingManager.ScaleAmbientGrowth(float.MaxValue, 99f, 10f, true));
            Assert.Equal(1f, LevelScalingManager.ScaleAmbientGrowth(float.NaN, 99f, 10f, true));
            Assert.Equal(1f, LevelScalingManager.ScaleAmbientGrowth(0.5f, 99f, 10f, true));
        }

        [Fact]
        public void AmbientLevelGrowsByTheMultiplierAndLaterSpawnsCarryIt()
        {
            Run run = Game.Start(Game.Lite);
            try
            {
                // The native ambient level is measured first with levels disabled, at the same
                // 300-second stopwatch, so the scaled level can be compared against it.
                NoLimitsPlugin.Settings.EnableLevels.Value = false;
                run.runStopwatch = 300f;
                Engine.Step();
                float native = run.ambientLevel;
                NoLimitsPlugin.Settings.EnableLevels.Value = true;
                run.runStopwatch = 300f;
                Engine.Step();
                // The expected level is the native growth above 1 multiplied by ten. Monsters
                // spawned afterwards must start at the whole-number part of that level.
                Assert.Equal(1f + (native - 1f) * 10f, run.ambientLevel, 3);
                Assert.Equal((int)run.ambientLevel, (int)Game.Monster().level);
                run.runStopwatch = 3000f;
                Engine.Step();
                Assert.True(run.ambientLevel > 99f);
                // At 3000 seconds the level passes 99 while the cap is removed; once
                // RemoveEnemyLevelCap is false, one more step brings it back to exactly 99.
                NoLimitsPlugin.Settings.RemoveEnemyLevelCap.Value = false;
                Engine.Step();
                Assert.Equal(99f, run.ambientLevel);
            }
            finally { Restore(); }
        }
    }
}
