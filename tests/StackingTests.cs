/*
 * Checks how the mod changes item stacking: affine item sums rewritten so each extra copy adds the
 * first copy's value again, native stat and cooldown curves turned hyperbolic, lifted caps, and
 * overflow rules for consumed and extra-drop items. Most facts run the same setup on Normal and on
 * Game.Lite and expect native values on the first pass and changed values on the second. Rules
 * logged at patch time are read back from Game.Log, and the saturating helpers on AffineItemRules,
 * ContinuousItemRules and LootOverflowRules are called directly at their edges.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

namespace NoLimits.Tests
{
    public class StackingTests
    {
        public StackingTests() => Game.Load();

        /// <summary>
        /// Fetches an item behavior already attached to the body; it returns null if the item did
        /// not add one.
        /// </summary>
        private static T Behavior<T>(CharacterBody body) where T : BaseItemBodyBehavior => body.GetComponent<T>();

        /// <summary>An item term taken in floating point and converted back to int inside the sum.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ConvertedGold(Inventory inventory) => 3 + (int)(3f * inventory.GetItemCountEffective(DLC1Content.Items.GoldOnHurt));

        [Fact]
        public void AffineItemSumsGainTheFirstCopysValuePerExtraCopy()
        {
            // Each RULE line records the item, the method that was rewritten and the slope and
            // offset found in the sum offset + slope × count; Syringe's slope shows the float
            // widening of 0.15.
            Assert.Contains("RULE item=Syringe site=RoR2.CharacterBody.RecalculateStats slope=0.15000000596046448 offset=1", Game.Log);
            Assert.Contains("RULE item=GoldOnHurt site=RoR2.HealthComponent.TakeDamageProcess slope=3 offset=3", Game.Log);
            Assert.Contains("RULE item=BounceNearby site=RoR2.GlobalEventManager.ProcessHitEnemy", Game.Log);
            Assert.Contains("RULE item=LowHealthOrbSpawner site=RoR2.Items.LowHealthOrbSpawnerBehavior.ProcessRestoration", Game.Log);
            // Three Syringes give 1.45 on Normal (1 + 0.15 × 3) and 3.45 under Lite, which is 3 ×
            // 1.15: with f(n) = offset + slope × n, the rewritten sum is n × f(1).
            foreach ((DifficultyIndex difficulty, float three) in new[] { (DifficultyIndex.Normal, 1.45f), (Game.Lite, 3.45f) })
            {
                Game.Start(difficulty);
                Assert.Equal(1.15f, Game.Player((RoR2Content.Items.Syringe, 1)).attackSpeed, 4);
                Assert.Equal(three, Game.Player((RoR2Content.Items.Syringe, 3)).attackSpeed, 4);
            }
            CharacterBody player = Game.Player((RoR2Content.Items.BounceNearby, 5));
            CharacterBody monster = Game.Monster();
            Game.Hit(player, monster, 10f);
            Assert.Equal(10f * (0.8f + 0.3f * 4), OrbManager.orbs.Last().damageValue, 3);
            CharacterBody hurt = Game.Player((DLC1Content.Items.GoldOnHurt, 4));
            Game.Hit(monster, hurt, 1f);
            // Four GoldOnHurt copies give 3 + 3 × 4 = 15 natively, and the rule adds the offset of
            // 3 for each of the three extra copies, giving 24 = 4 × 6.
            Assert.Equal(15u + 9u, hurt.master.money);
            var harmony = new Harmony("test.converted");
            // The mod's transpiler is applied to ConvertedGold, where the count is multiplied as a
            // float and cast back to int. It must still produce 24, and the patch is removed in
            // the finally block so it cannot leak into other facts.
            harmony.Patch(AccessTools.Method(typeof(StackingTests), nameof(ConvertedGold)), transpiler: new HarmonyMethod(AccessTools.Method(AccessTools.Inner(typeof(AffineItemRules), "ItemMethods"), "Transpiler")));
            try { Assert.Equal(15 + 9, ConvertedGold(hurt.inventory)); }
            finally { harmony.UnpatchAll("test.converted"); }
            Run.instance.End();
        }

        [Fact]
        public void AffineRuleLeavesDividedAndPoweredSumsAndWidensTheOutermostOnce()
        {
            Game.Start(Game.Lite);
            // A sum that is divided (the attack speed of 0.25) or raised to a power (the move
            // speed using the square root of 1.84) must keep its native value, and no RULE line
            // may be logged for either item.
            CharacterBody player = Game.Player((RoR2Content.Items.HalfAttackSpeedHalfCooldowns, 3), (RoR2Content.Items.Hoof, 3));
            Assert.Equal(0.25f, player.attackSpeed, 4);
            Assert.Equal(player.baseMoveSpeed * (float)Math.Sqrt(1.84), player.moveSpeed, 4);
            // BounceNearby's inner sum is rewritten with slope 0.1 and offset 0.3, and no second
            // rule with slope 1 may appear, so only the outermost sum of a nested expression is
            // widened, and only once.
            Assert.Contains("RULE item=BounceNearby site=RoR2.GlobalEventManager.ProcessHitEnemy slope=0.10000000149011612 offset=0.3", Game.Log);
            Assert.DoesNotContain("RULE item=BounceNearby site=RoR2.GlobalEventManager.ProcessHitEnemy slope=1 ", Game.Log);
            Assert.DoesNotContain("RULE item=HalfAttackSpeedHalfCooldowns", Game.Log);
            Assert.DoesNotContain("RULE item=Hoof", Game.Log);
            // One copy returns the value unchanged; results past the numeric range saturate at
            // int.MaxValue or float.MaxValue; the consumed Restoration item is left alone at 5.
            Assert.Equal(1, AffineItemRules.Integer(1, 1, 5, RoR2Content.Items.Syringe));
            Assert.Equal(int.MaxValue, AffineItemRules.Integer(5, int.MaxValue, 5, RoR2Content.Items.Syringe));
            Assert.Equal(float.MaxValue, AffineItemRules.Float(1f, int.MaxValue, float.MaxValue, RoR2Content.Items.Syringe));
            Assert.Equal(5, AffineItemRules.Integer(5, 3, 5, DLC4Content.Items.LowHealthOrbSpawnerConsumed));
            Run.instance.End();
        }

        [Fact]
        public void StatAndCooldownCurvesBecomeHyperbolic()
        {
            foreach (bool noLimits in new[] { false, true })
            {
                Game.Start(noLimits ? Game.Lite : DifficultyIndex.Normal);
                CharacterBody crit = Game.Player((RoR2Content.Items.AttackSpeedOnCrit, 3), (RoR2Content.Items.HealOnCrit, 2), (RoR2Content.Items.Phasing, 3));
                // Under Lite the crit items give 15 more crit on top of the native 10, and the
                // cloak speed bonus is multiplied again by 1.8.
                Assert.Equal(crit.baseCrit + 10f + (noLimits ? 15f : 0f), crit.crit, 4);
                crit.AddBuff(RoR2Content.Buffs.CloakSpeed);
                crit.RecalculateStats();
                Assert.Equal(crit.baseMoveSpeed * 1.4f * (noLimits ? 1.8f : 1f), crit.moveSpeed, 3);
                // Native stacking multiplies p for each copy, for example 0.75² = 0.5625 for two
                // AlienHeads. The hyperbolic form is 1 / (1 + (1 − p) / p × n), which equals p for
                // one copy and gives 1 / (1 + 2/3) = 0.6 for two.
                Assert.Equal(noLimits ? 0.6f : 0.5625f, Game.Player((RoR2Content.Items.AlienHead, 2)).skillCooldownScale, 4);
                // With p = 0.5 the step per copy is 1, so ten copies give 1 / 11 instead of the
                // native floor of 0.25.
                Assert.Equal(noLimits ? 1f / 11f : 0.25f, Game.Player((RoR2Content.Items.HalfAttackSpeedHalfCooldowns, 10)).skillCooldownScale, 4);
                Assert.Equal(noLimits ? 0.5f : 2f / 3f, Game.Player((RoR2Content.Items.UtilitySkillMagazine, 2)).utilityCooldownScale, 4);
                Assert.Equal(noLimits ? 1f / (1f + 0.33f / 0.67f * 3f) : 0.67f, Game.Player((DLC1Content.Items.EquipmentMagazineVoid, 3)).skillCooldownScale, 4);
                CharacterBody gear = Game.Player((RoR2Content.Items.EquipmentMagazine, 3), (RoR2Content.Items.AutoCastEquipment, 2), (RoR2Content.Items.BoostEquipmentRecharge, 1));
                // The equipment factor uses the same hyperbolic shape with p = 0.85, in place of
                // the native 0.85³, and is then combined with the other two gear items' factors.
                float fuel = noLimits ? 1f / (1f + 0.15f / 0.85f * 3f) : Mathf.Pow(0.85f, 3);
                Assert.Equal(fuel * (noLimits ? 0.5f : 0.25f) * 0.9f, gear.equipmentCooldownScale, 4);
            }
            // Zero copies give a scale of exactly 1, whatever the per-copy value is.
            Assert.Equal(1f, ContinuousItemRules.LinearCooldown(0.5f, 0f));
            Run.instance.End();
        }

        [Fact]
        public void CapsAreLiftedAndFlatRulesScaleWithCopies()
        {
            foreach (bool noLimits in new[] { false, true })
            {
                Run run = Game.Start(noLimits ? Game.Lite : DifficultyIndex.Normal);
                // The holdout zone and the nearby-attack-speed collider are attached to the run
                // object only so their capped values can be read after one engine step.
                HoldoutZoneController zone = run.gameObject.AddComponent<HoldoutZoneController>();
                zone.focusConvergenceCount = 5;
                AttackSpeedPerNearbyCollider collider = run.gameObject.AddComponent<AttackSpeedPerNearbyCollider>();
                collider.UpdateValues(4);
                CharacterBody player = Game.Player((DLC1Content.Items.LunarSun, 4), (RoR2Content.Items.Icicle, 3), (RoR2Content.Items.RepeatHeal, 3), (RoR2Content.Items.Medkit, 3),
                    (RoR2Content.Items.Mushroom, 3), (DLC3Content.Items.ShockDamageAura, 3), (RoR2Content.Items.Phasing, 5));
                IcicleAuraController icicles = player.gameObject.AddComponent<IcicleAuraController>();
                icicles.owner = player.gameObject;
                player.healthComponent.Heal(10f);
                CharacterBody medkit = Game.Player((RoR2Content.Items.Medkit, 3));
                medkit.healthComponent.health = 1f;
                // A zero-length MedkitHeal buff lets it expire on the next step, which applies the
                // heal that the health assert checks.
                medkit.AddTimedBuff(RoR2Content.Buffs.MedkitHeal, 0f);
                player.AddTimedBuff(RoR2Content.Buffs.PhasingCooldown, 70f);
                Engine.Step();
                // Each pair of values is the native result followed by the result with its cap
                // lifted or its flat amount scaled by copies, for example PhasingCooldown dropping
                // from 70 to 7 seconds with five copies.
                Assert.Equal(noLimits ? 2.5f : 1.9f, zone.chargeRate, 4);
                Assert.Equal(noLimits ? 12 : 9, collider.capacity);
                Assert.Equal(noLimits ? 12 : 6, LunarSunBehavior.GetMaxProjectiles(player.inventory));
                Assert.Equal(noLimits ? 18 : 12, icicles.maxIcicleCount);
                Assert.Equal((noLimits ? 0.3f : 0.1f / 3f) * player.healthComponent.fullHealth, player.healthComponent.repeatHealPerSecond, 3);
                Assert.Equal(1f + (noLimits ? 60f : 20f) + 0.15f * medkit.maxHealth, medkit.healthComponent.health, 2);
                Assert.Equal(noLimits ? 8.5f : 5.5f, player.GetComponent<HealingWard>().Networkradius, 4);
                Assert.Equal(noLimits ? 5f : 5f + 10f / 3f, Behavior<DroneShockDamageBodyBehavior>(player).duration, 4);
                Assert.Equal(noLimits ? 7f : 70f, player.GetTimedBuffRemaining(RoR2Content.Buffs.PhasingCooldown), 1);
                // Nine channelers give a strength of 9 under Lite but stay at 3 natively.
                GoldTitanManager.TryStartChannelingTitansServer(9);
                Assert.Equal(noLimits ? 9f : 3f, GoldTitanManager.channeledStrength, 4);
            }
            Run.instance.End();
        }

        [Fact]
        public void RestorationConsumesOneCopyAndCoolsDownPerCopy()
        {
            foreach (bool noLimits in new[] { false, true })
            {
                Game.Start(noLimits ? Game.Lite : DifficultyIndex.Normal);
                CharacterBody player = Game.Player((DLC4Content.Items.LowHealthOrbSpawner, 3));
                LowHealthOrbSpawnerBehavior restoration = Behavior<LowHealthOrbSpawnerBehavior>(player);
                // Under Lite the roll chance is a flat 0.1 per copy (0.3 for three) instead of 0.3
                // / 1.3. A restoration then uses up one copy rather than all three, and the
                // cooldown is 15 seconds instead of 30.
                Assert.Equal(noLimits ? 0.3f : 0.1f * 3 / 1.3f, restoration.GetRollChanceNormalized(), 4);
                restoration.ProcessRestoration();
                Assert.Equal(noLimits ? 2 : 0, player.inventory.GetItemCountEffective(DLC4Content.Items.LowHealthOrbSpawner));
                Assert.Equal(noLimits ? 15f : 30f, player.GetTimedBuffRemaining(DLC4Content.Buffs.LowHealthOrbSpawnerCooldown), 3);
            }
            Run.instance.End();
        }

        [Fact]
        public void BondItemKeepsGrowingWithoutCapsOrOverflow()
        {
            foreach (bool noLimits in new[] { false, true })
            {
                Game.Start(noLimits ? Game.Lite : DifficultyIndex.Normal);
                CharacterBody player = Game.Player((DLC2Content.Items.OnLevelUpFreeUnlock, 5));
                Engine.Step();
                player.master.GiveMoneyWithOnLevelUpFreeUnlock(100);
                // Experience from 100 gold is 100 × 0.12 × 5 = 60 under Lite and 100 × 0.16 = 16
                // natively. Casting the float product to double before multiplying keeps the
                // expected value identical to the one being compared.
                Assert.Equal((ulong)(100 * (double)(noLimits ? 0.12f * 5 : 0.08f + 0.04f * 2)), TeamManager.instance.GetTeamExperience(TeamIndex.Player));
                TeamManager.instance.SetTeamExperience(TeamIndex.Player, 0);
                // Experience is set to each level's threshold in turn with a step after each one,
                // so every level from 2 to 40 is reached separately: 39 level-ups in all.
                for (uint level = 2; level <= 40; level++)
                {
                    TeamManager.instance.SetTeamExperience(TeamIndex.Player, TeamManager.GetExperienceForLevel(level));
                    Engine.Step();
                }
                // Under Lite all five copies survive and each of the 39 level-ups grants a
                // FreeUnlocks buff; natively the items are consumed and only 3 buffs remain.
                Assert.Equal(noLimits ? 5 : 0, player.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock));
                Assert.Equal(noLimits ? 39 : 3, player.GetBuffCount(RoR2Content.Buffs.FreeUnlocks));
            }
            // Experience derived from a double saturates at ulong.MaxValue when too large and
            // becomes zero for NaN or negative values.
            Assert.Equal(ulong.MaxValue, ContinuousItemRules.BondExperience(1e30));
            Assert.Equal(0UL, ContinuousItemRules.BondExperience(double.NaN));
            Assert.Equal(0UL, ContinuousItemRules.BondExperience(-5d));
            Run.instance.End();
        }

        [Fact]
        public void ChanceShrineRepeatsTheDollDropPerExtraActivation()
        {
            Game.Start(Game.Lite, 9);
            CharacterBody player = Game.Player((DLC2Content.Items.ExtraShrineItem, 10));
            ShrineChanceBehavior shrine = Game.Spawn("iscShrineChance").GetComponent<ShrineChanceBehavior>();
            shrine.failureChance = 0f;
            // The counter is static and may already hold a value, so the change from the starting
            // value is measured. Activations repeat, at most ten times, until the first extra doll
            // drops are recorded.
            int before = LootOverflowRules.DollExtras;
            for (int i = 0; i < 10 && LootOverflowRules.DollExtras == before; i++)
            {
                shrine.AddShrineStack(player.GetComponent<Interactor>());
                Engine.Step(2);
            }
            // With ten ExtraShrineItem copies the single activation that succeeded must add
            // exactly three extra drops.
            Assert.Equal(3, LootOverflowRules.DollExtras - before);
            Run.instance.End();
        }

        [Fact]
        public void LunarPickupsSpawnExtrasAboveTwentyLunarItemsWithoutChaining()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player((DLC1Content.Items.RandomlyLunar, 20));
            var lunar = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(DLC1Content.Items.LunarSun.itemIndex)) };
            int before = LootOverflowRules.LunarExtras;
            GenericPickupController.CreatePickup(lunar);
            Engine.Step(5);
            // Twenty RandomlyLunar copies are not enough to produce any extra pickup.
            Assert.Equal(before, LootOverflowRules.LunarExtras);
            // After 40 more copies (60 in total) one lunar pickup must yield two extras, and a
            // lunar droplet must yield two more. The extras spawned themselves must not produce
            // further extras, otherwise the count would keep climbing.
            player.inventory.GiveItem(DLC1Content.Items.RandomlyLunar, 40);
            GenericPickupController.CreatePickup(lunar);
            Engine.Step(5);
            Assert.Equal(before + 2, LootOverflowRules.LunarExtras);
            PickupDropletController.CreatePickupDroplet(lunar, Vector3.zero, Vector3.up);
            Engine.Step(10);
            Assert.Equal(before + 4, LootOverflowRules.LunarExtras);
            Assert.Equal(ItemTier.Lunar, ItemCatalog.GetItemDef(LootOverflowRules.LastLunarExtra).tier);
            // A non-lunar pickup must leave the extra count unchanged at four.
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex)) });
            Engine.Step(5);
            Assert.Equal(before + 4, LootOverflowRules.LunarExtras);
            Run.instance.End();
        }
    }
}
