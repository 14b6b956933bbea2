using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

namespace NoLimits.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, but Game.Load returns at once after its
        /// first call, so the plugin loads only once per process.
        /// </summary>
        public CombatTests() => Game.Load();

        /// <summary>A sturdy monster that nothing in these tests kills by accident.</summary>
        private static CharacterBody Target(Vector3 position = default, string name = "Golem")
        {
            CharacterBody body = Game.Monster(name);
            body.transform.position = position;
            // Health and base max health are both set to a million, and stats are then
            // recalculated so max health follows. The hits in these tests never bring that to
            // zero; only the execute rules kill these targets.
            body.healthComponent.health = 1e6f;
            body.baseMaxHealth = 1e6f;
            body.RecalculateStats();
            return body;
        }

        /// <summary>
        /// Returns health before the hit minus health after it. A hit that is fully blocked or
        /// absorbed reads as 0, and a hit reduced by armor reads as the part that got through.
        /// </summary>
        private static float Lost(CharacterBody attacker, CharacterBody victim, float damage, bool crit = false)
        {
            float before = victim.healthComponent.health;
            Game.Hit(attacker, victim, damage, crit);
            return before - victim.healthComponent.health;
        }

        /// <summary>
        /// Counts live orbs of one type in the global orb list. Callers subtract an earlier count
        /// because orbs from earlier hits may still be in flight.
        /// </summary>
        private static int Orbs<T>() => OrbManager.orbs.OfType<T>().Count();

        [Fact]
        public void DeathMarkDamageGrowsWithTheMarkersCountAndIsOverwritten()
        {
            Game.Start(DifficultyIndex.Normal);
            CharacterBody player = Game.Player((RoR2Content.Items.DeathMark, 4));
            CharacterBody victim = Target();
            // The 1-damage hit puts the mark on the victim, and the measured 10-damage hit then
            // reveals the multiplier. On Normal, four marks turn 10 into 15, which is 1.5x.
            Game.Hit(player, victim, 1f);
            Assert.Equal(15f, Lost(player, victim, 10f), 3);
            // Under Lite the same four marks give 30, which is 3x. After the removal below, two
            // marks give 20, which is 2x. Both fit 1 + 0.5 per item, so the multiplier keeps
            // growing with the marker's count.
            Game.Start(Game.Lite);
            player = Game.Player((RoR2Content.Items.DeathMark, 4));
            victim = Target();
            Game.Hit(player, victim, 1f);
            Assert.Equal(30f, Lost(player, victim, 10f), 3);
            // Removing the buff lets the next hit apply a fresh mark built from the two remaining
            // items, instead of keeping the mark made with four.
            victim.RemoveBuff(RoR2Content.Buffs.DeathMark);
            player.inventory.RemoveItem(RoR2Content.Items.DeathMark, 2);
            Game.Hit(player, victim, 1f);
            Assert.Equal(20f, Lost(player, victim, 10f), 3);
            Run.instance.End();
        }

        [Fact]
        public void CritsPastOneHundredPercentAddMultiplierSteps()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player();
            CharacterBody victim = Target();
            // At exactly 100 percent, a crit doubles 10 damage to 20.
            player.crit = 100f;
            Assert.Equal(20f, Lost(player, victim, 10f, crit: true), 3);
            // At 250 percent, each crit deals either 30 or 40. That is one multiplier step per
            // full 100 percent, plus a chance at one more step from the surplus 50. Across twenty
            // hits both values must appear, so neither outcome is fixed.
            player.crit = 250f;
            float[] hits = Enumerable.Range(0, 20).Select(_ => Lost(player, victim, 10f, crit: true)).ToArray();
            Assert.All(hits, h => Assert.Contains(h, new[] { 30f, 40f }));
            Assert.Equal(2, hits.Distinct().Count());
            // On Normal, the same 250 percent stays at a plain double of 20.
            Game.Start(DifficultyIndex.Normal);
            player = Game.Player();
            player.crit = 250f;
            Assert.Equal(20f, Lost(player, Target(), 10f, crit: true), 3);
            Run.instance.End();
        }

        [Fact]
        public void VoidBearAndArmorPlatesFollowTheirRules()
        {
            Game.Start(DifficultyIndex.Normal);
            CharacterBody monster = Target();
            CharacterBody player = Game.Player((DLC1Content.Items.BearVoid, 3), (RoR2Content.Items.ArmorPlate, 10));
            // The void bear absorbs the first 20-damage hit completely. Its cooldown then equals
            // 15 × 0.9³, about 10.94 seconds for three stacks.
            Assert.Equal(0f, Lost(monster, player, 20f));
            Assert.Equal(15f * Mathf.Pow(0.9f, 3), player.healthComponent.bearVoidReadyAt - Time.time, 3);
            // While the bear is on cooldown the plates take the hit, and on Normal a 20-damage hit
            // still costs 1 health.
            Assert.Equal(1f, Lost(monster, player, 20f));
            Game.Start(Game.Lite);
            monster = Target();
            player = Game.Player((DLC1Content.Items.BearVoid, 3), (RoR2Content.Items.ArmorPlate, 10));
            Assert.Equal(0f, Lost(monster, player, 20f));
            // Under Lite the cooldown for three stacks is 4.5 seconds, and the cooldown buff shows
            // the same remaining time.
            Assert.Equal(4.5f, player.healthComponent.bearVoidReadyAt - Time.time, 3);
            Assert.Equal(4.5f, player.GetTimedBuffRemaining(RoR2Content.Buffs.BearVoidCooldown), 3);
            // Under Lite the plates can soak a 20-damage hit entirely, and a 65-damage hit leaves
            // 15. So ten plates remove 50 damage with no minimum of 1.
            Assert.Equal(0f, Lost(monster, player, 20f));
            Assert.Equal(15f, Lost(monster, player, 65f));
            // With a huge stack count the cooldown shrinks to a single fixed step. Setting the
            // ready time to 0 makes the next hit trigger the bear again so the new cooldown can be
            // measured.
            player.inventory.GiveItem(DLC1Content.Items.BearVoid, 10000);
            player.healthComponent.bearVoidReadyAt = 0f;
            Lost(monster, player, 20f);
            Assert.Equal(Time.fixedDeltaTime, player.healthComponent.bearVoidReadyAt - Time.time, 4);
            Run.instance.End();
        }

        [Fact]
        public void ProcsPastOneHundredPercentRepeatWithinTheFrameBudgetAndQueueTheRest()
        {
            Game.Start(Game.Lite);
            // A budget of 1 lets only one extra proc run per frame, which makes the queue drain
            // visible one step at a time.
            NoLimitsPlugin.Settings.ExtraProcBudgetPerFrame.Value = 1;
            try
            {
                Run.instance.EnterStage("plains");
                CharacterBody player = Game.Player((RoR2Content.Items.BounceNearby, 25));
                CharacterBody victim = Target();
                int before = Orbs<LightningOrb>();
                // With 25 stacks each hit yields five orbs in all. Two appear at once and three
                // wait in the deferred queue.
                Game.Hit(player, victim, 1f);
                Assert.Equal(2, Orbs<LightningOrb>() - before);
                Assert.Equal(3, DeferredEffects.Pending);
                // Each step releases one queued orb within the budget. Five further steps release
                // the rest and leave nothing pending.
                Engine.Step();
                Assert.Equal(3, Orbs<LightningOrb>() - before);
                Engine.Step(5);
                Assert.Equal(5, Orbs<LightningOrb>() - before);
                Assert.Equal(0, DeferredEffects.Pending);
                // A hit made just before the stage changes only adds its two immediate orbs, which
                // shows that entering a new stage drops the queued work.
                Game.Hit(player, victim, 1f);
                Run.instance.EnterStage("beach");
                Engine.Step(5);
                Assert.Equal(7, Orbs<LightningOrb>() - before);
                // Destroying the attacker also drops its queued orbs. Only the two immediate ones
                // are counted, and the queue ends empty.
                Game.Hit(player, victim = Target(), 1f);
                UnityEngine.Object.Destroy(player.gameObject);
                Engine.Step(5);
                Assert.Equal(9, Orbs<LightningOrb>() - before);
                Assert.Equal(0, DeferredEffects.Pending);
            }
            finally
            {
                // The budget setting is shared across tests, so it is set back to 32 and the run
                // is ended even if an assertion fails.
                NoLimitsPlugin.Settings.ExtraProcBudgetPerFrame.Value = 32;
                Run.instance?.End();
            }
        }

        [Fact]
        public void ItemProcRulesAreLinearAndExtraActivationsDoNotOverflow()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player((RoR2Content.Items.Bandolier, 10), (DLC1Content.Items.SlowOnHitVoid, 40), (RoR2Content.Items.BleedOnHit, 20));
            CharacterBody victim = Target();
            // A single hit applies one Nullified stack lasting 2 seconds and, from the 20 bleed
            // stacks, two bleed dots.
            Game.Hit(player, victim, 1f);
            Assert.Equal(1, victim.GetBuffCount(RoR2Content.Buffs.Nullified));
            Assert.Equal(2f, victim.GetTimedBuffRemaining(RoR2Content.Buffs.Nullified), 3);
            Assert.Equal(2, victim.GetComponent<DotController>().dotStackList.Count);
            int packs = Orbs<AmmoPackOrb>();
            // The kill must drop two or three ammo packs. The range allows the count to vary
            // between runs.
            Game.Kill(player, Game.Monster());
            Assert.InRange(Orbs<AmmoPackOrb>() - packs, 2, 3);
            // Inside a deferred frame for this attacker, a 500 percent chance gives only one
            // activation, so deferred work cannot fan out again. Outside the frame it gives 5, one
            // per full 100 percent. The finally block exits the frame even if the assertion fails,
            // because otherwise the later count would still be made inside it.
            NativeProcOverflow.Frame frame = NativeProcOverflow.EnterDeferred(new DamageInfo { attacker = player.gameObject });
            try { Assert.Equal(1, NativeProcOverflow.ActivationCount(true, 500f, player.master)); }
            finally { NativeProcOverflow.ExitDeferred(frame); }
            Assert.Equal(5, NativeProcOverflow.ActivationCount(true, 500f, player.master));
            Run.instance.End();
        }

        [Fact]
        public void AThrowingDeferredEffectCancelsOnlyItsOwnJob()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player();
            var info = new DamageInfo { attacker = player.gameObject };
            int ran = 0;
            // Two jobs are scheduled, each set to repeat 3 times with no arguments and the same
            // damage info. The first job throws on its first run.
            DeferredEffects.Schedule((args, locals) => throw new InvalidOperationException("broken effect"), 3, new object[0], info);
            DeferredEffects.Schedule((args, locals) => ran++, 3, new object[0], info);
            // Over three steps the healthy job runs all three times. The failing job is cancelled
            // after its exception, which leaves the queue empty and writes one log line naming the
            // exception.
            Engine.Step(3);
            Assert.Equal(3, ran);
            Assert.Equal(0, DeferredEffects.Pending);
            Assert.Contains("Deferred native effect failed; remaining branch cancelled: System.InvalidOperationException: broken effect", Game.Log);
            Run.instance.End();
        }

        [Fact]
        public void LensOverflowExecutesTheNearestOrdinaryEnemiesWithoutChaining()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player((DLC1Content.Items.CritGlassesVoid, 400));
            CharacterBody victim = Target(new Vector3(3, 0, 0));
            CharacterBody boss = Target(new Vector3(4, 0, 0));
            boss.isBoss = true;
            CharacterBody near = Target(new Vector3(6, 0, 0));
            CharacterBody far = Target(new Vector3(20, 0, 0));
            // With 400 stacks, the hit executes the victim at x=3. Within five steps the ordinary
            // enemy at x=6 dies too. The boss at x=4 is skipped even though it is nearer, and the
            // enemy at x=20 survives.
            Game.Hit(player, victim, 1f);
            Assert.False(victim.healthComponent.alive);
            Engine.Step(5);
            Assert.False(near.healthComponent.alive);
            Assert.True(boss.healthComponent.alive && far.healthComponent.alive);
            Run.instance.End();
        }

        [Fact]
        public void GuillotinesExecuteLinearlyAndOverflowOnlyIntoElites()
        {
            Game.Start(DifficultyIndex.Normal);
            CharacterBody player = Game.Player((RoR2Content.Items.ExecuteLowHealthElite, 10));
            // On Normal each stack counts as 13, so ten stacks give 130. The fraction is then 1 −
            // 100/(100 + 130), about 0.565, which approaches 1 but never reaches it.
            Assert.Equal(1f - 100f / 230f, player.executeEliteHealthFraction, 4);
            Game.Start(Game.Lite);
            player = Game.Player((RoR2Content.Items.ExecuteLowHealthElite, 100));
            // Under Lite the rule is linear: 100 stacks × 0.13 gives 13, far more than one health
            // bar. That surplus is what overflows into nearby elites.
            Assert.Equal(13f, player.executeEliteHealthFraction, 4);
            CharacterBody[] elites = Enumerable.Range(0, 4).Select(i => Target(new Vector3(3 + i, 0, 0))).ToArray();
            foreach (CharacterBody elite in elites) elite.isElite = true;
            // These three must survive while the first three elites die: elites[3] is immune to
            // executes, plain is nearby but not elite, and distant is elite but far away.
            elites[3].bodyFlags = CharacterBody.BodyFlags.ImmuneToExecutes;
            CharacterBody plain = Target(new Vector3(4, 0, 0));
            CharacterBody distant = Target(new Vector3(100, 0, 0));
            distant.isElite = true;
            Game.Hit(player, elites[0], 1f);
            Engine.Step(20);
            Assert.False(elites[0].healthComponent.alive || elites[1].healthComponent.alive || elites[2].healthComponent.alive);
            Assert.True(elites[3].healthComponent.alive && plain.healthComponent.alive && distant.healthComponent.alive);
            Run.instance.End();
        }

        [Fact]
        public void StunsAndGuaranteedBleedsLastLongerWithSurplusChance()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player((RoR2Content.Items.StunChanceOnHit, 40));
            CharacterBody victim = Target();
            Game.Hit(player, victim, 1f);
            // Forty stacks of stun chance produce a stun of 4 seconds.
            Assert.Equal(4f, victim.GetComponent<SetStateOnHurt>().stunnedUntil - Time.time, 3);
            player = Game.Player((DLC4Content.Items.VileCenser, 10));
            victim = Target();
            // The victim is put at 20 percent health before the hit, and the expected stun again
            // lasts 4 seconds.
            victim.healthComponent.health = 0.2f * victim.healthComponent.fullHealth;
            Game.Hit(player, victim, 1f);
            Assert.Equal(4f, victim.GetComponent<SetStateOnHurt>().stunnedUntil - Time.time, 3);
            player = Game.Player((RoR2Content.Items.BleedOnHit, 20), (RoR2Content.Items.BleedOnHitAndExplode, 1));
            victim = Target();
            // A critical hit with these bleed items leaves three bleed stacks, each lasting 6
            // seconds.
            Game.Hit(player, victim, 1f, crit: true);
            Assert.All(victim.GetComponent<DotController>().dotStackList, dot => Assert.Equal(6f, dot.duration, 3));
            Assert.Equal(3, victim.GetComponent<DotController>().dotStackList.Count);
            Run.instance.End();
        }

        /// <summary>
        /// Each row gives the class that holds a patch, the nested patch type, the game type and
        /// method that the patch rewrites, and the opcode that the transpiler anchors on.
        /// </summary>
        public static IEnumerable<object[]> Anchors() => new[]
        {
            new object[] { typeof(DeathMarkRule), "Damage", typeof(HealthComponent), "TakeDamageProcess", OpCodes.Ldc_R4 },
            new object[] { typeof(ExecutionOverflowRules), "Lens", typeof(HealthComponent), "TakeDamageProcess", OpCodes.Ldsfld },
            new object[] { typeof(ItemStackingManager), "DamageRules", typeof(HealthComponent), "TakeDamageProcess", OpCodes.Call },
            new object[] { typeof(RewardManager), "Kill", typeof(DeathRewards), "OnKilledServer", OpCodes.Callvirt },
            new object[] { typeof(LevelScalingManager), "RemoveHardCap", typeof(TeamManager), "SetTeamExperience", OpCodes.Ldsfld },
            new object[] { typeof(LevelScalingManager), "Ambient", typeof(Run), "RecalculateDifficultyCoefficentInternal", OpCodes.Call },
            new object[] { typeof(ContinuousItemRules), "GearCooldown", typeof(Inventory), "CalculateEquipmentCooldownScale", OpCodes.Call },
            new object[] { typeof(ContinuousItemRules), "RestorationCost", typeof(RoR2.Items.LowHealthOrbSpawnerBehavior), "ProcessRestoration", OpCodes.Ldc_I4 },
        };

        [Theory]
        [MemberData(nameof(Anchors))]
        public void TranspilersRefuseAMethodWhoseAnchorChanged(Type owner, string patch, Type target, string method, OpCode anchor)
        {
            // Finds the static Transpiler on the nested patch type, then reads the target method's
            // unpatched IL together with a generator for that method.
            MethodInfo transpiler = AccessTools.Method(AccessTools.Inner(owner, patch), "Transpiler");
            MethodBase original = AccessTools.Method(target, method);
            List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(original, out ILGenerator generator);
            // Builds the transpiler's arguments by parameter type: the generator, the original
            // method, or otherwise the instruction sequence. This lets transpilers with different
            // signatures be invoked the same way.
            object[] Arguments(IEnumerable<CodeInstruction> input) => transpiler.GetParameters().Select(p =>
                p.ParameterType == typeof(ILGenerator) ? generator : p.ParameterType == typeof(MethodBase) ? (object)original : input).ToArray();
            ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, Arguments(code))).ToList();
            // The call just above must succeed on the intact IL, with ToList forcing a lazy
            // transpiler to run to the end. Here every instruction using the anchor opcode becomes
            // a Nop, so the pattern the transpiler looks for is gone.
            List<CodeInstruction> changed = code.Select(c => c.opcode == anchor ? new CodeInstruction(OpCodes.Nop) : c).ToList();
            // The transpiler must then refuse by throwing InvalidOperationException. ToList again
            // forces the enumeration so that the throw happens inside Assert.Throws.
            Assert.Throws<InvalidOperationException>(() => ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, Arguments(changed))).ToList());
        }
    }
}
