/*
 * Checks the plugin's behaviour outside combat: the config file and its value ranges, the two
 * added difficulties and their seeded rolls, the host-to-client settings packet, module switches
 * that fall back to vanilla results, the bridge to the item quality plugin, and teardown when the
 * plugin object is destroyed. Packet builds a SettingsSnapshot from raw bytes in its wire order,
 * and DeliverToClient plays it through the client path. ChestDrops opens a fresh chest and counts
 * new droplets, turning the loot rules into one number. Tests that change shared settings, network
 * flags or loaded plugins undo those changes in finally blocks, because later tests in the process
 * see the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using ItemQualities;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace NoLimits.Tests
{
    public class PluginTests
    {
        public PluginTests() => Game.Load();

        private static SettingsSnapshot Packet(float xp, float enemy, Module modules, ulong playerExperience = 0)
        {
            // The write order is the wire format that Deserialize reads: xp, enemy, two flags, the
            // module byte, then one experience value for each of six teams, with only the player
            // team's slot filled. The tuple asserted later shows that the two flags read back as
            // RemovePlayerCap false and RemoveEnemyCap true.
            var writer = new NetworkWriter();
            writer.Write(xp); writer.Write(enemy); writer.Write(false); writer.Write(true); writer.Write((byte)modules);
            for (int team = 0; team < 6; team++) writer.Write(team == (int)TeamIndex.Player ? playerExperience : 0UL);
            var packet = new SettingsSnapshot();
            packet.Deserialize(new NetworkReader(writer.ToArray()));
            return packet;
        }

        private static void DeliverToClient(SettingsSnapshot packet)
        {
            // A packet only takes effect while the server is inactive, so the flag is lowered for
            // the call. It is raised again in finally so that a throwing handler cannot leave the
            // process in client mode.
            NetworkServer.active = false;
            try { packet.OnReceived(); }
            finally { NetworkServer.active = true; }
        }

        private static int ChestDrops()
        {
            // Subtracting the droplet count taken before Open means droplets left over from
            // earlier calls don't count.
            ChestBehavior chest = Game.Spawn("iscChest1").GetComponent<ChestBehavior>();
            int before = PickupDropletController.instancesList.Count;
            chest.Open(null);
            return PickupDropletController.instancesList.Count - before;
        }

        [Fact]
        public void ConfigFileIsWrittenAndEditedValuesAreUsedWithinTheirRange()
        {
            Game.Load();
            string path = Game.Plugin.Config.ConfigFilePath;
            string text = File.ReadAllText(path);
            // The file name and section headers are fixed. The chest roll comment is matched after
            // removing carriage returns, so line endings don't matter.
            Assert.Equal("local.example.nolimits.cfg", Path.GetFileName(path));
            foreach (string section in new[] { "Modules", "Performance", "Items", "Bosses", "Loot", "Director", "Levels" }) Assert.Contains($"[{section}]", text);
            Assert.Contains("## Inclusive independent chest rolls.\n# Default value: 8", text.Replace("\r", ""));
            // Exactly 25 lines start with a key followed by " = ", one line for each setting.
            Assert.Equal(25, Regex.Matches(text, "^\\w+ = ", RegexOptions.Multiline).Count);
            // Writes values outside the allowed ranges: a max of 500 and an xp multiplier of 0. A
            // min of 3 stays within range.
            File.WriteAllText(path, text.Replace("ChestDropMin = 1", "ChestDropMin = 3").Replace("ChestDropMax = 8", "ChestDropMax = 500")
                .Replace("PlayerXpRequirementMultiplier = 0.4", "PlayerXpRequirementMultiplier = 0"));
            try
            {
                // Reload reads the edited file: the min of 3 is kept, the max of 500 is clamped to
                // 128, and the multiplier of 0 is raised to 0.001. The clamped max is also written
                // back into the file.
                Game.Reload();
                Assert.Equal(3, NoLimitsPlugin.Settings.ChestDropMin.Value);
                Assert.Equal(128, NoLimitsPlugin.Settings.ChestDropMax.Value);
                Assert.Equal(0.001f, NoLimitsPlugin.Settings.PlayerXpRequirementMultiplier.Value);
                Assert.Contains("ChestDropMax = 128", File.ReadAllText(path));
            }
            finally
            {
                // Deleting the file and reloading regenerates the defaults, which the check of max
                // back at 8 confirms after the finally block.
                File.Delete(path);
                Game.Reload();
            }
            Assert.Equal(8, NoLimitsPlugin.Settings.ChestDropMax.Value);
        }

        [Fact]
        public void DifficultiesAreAddedAndTheirRunsReseedTheRolls()
        {
            Game.Load();
            // Both added difficulties must carry their name, the start of their description, and a
            // scaling value of 3.
            foreach ((DifficultyIndex index, string name, string description) in new[] { (Game.Lite, "No Limits Lite", "Accelerated local enemies."), (Game.True, "No Limits True", "Cross-stage enemies") })
            {
                DifficultyDef def = DifficultyCatalog.GetDifficultyDef(index);
                Assert.Equal(name, Language.GetString(def.nameToken));
                Assert.StartsWith(description, Language.GetString(def.descriptionToken));
                Assert.Equal(3f, def.scalingValue);
            }
            Game.Start(Game.Lite, 42);
            Assert.True(DifficultyManager.Active && !DifficultyManager.True);
            // With seed 42, Lite and True produce the same six rolls between 1 and 1000 inclusive,
            // so starting either one seeds the roll source from the run seed. Hard with the same
            // seed must give different rolls and must leave the plugin inactive.
            int[] lite = Enumerable.Range(0, 6).Select(_ => RandomSource.Inclusive(1, 1000)).ToArray();
            Game.Start(Game.True, 42);
            Assert.True(DifficultyManager.Active && DifficultyManager.True);
            Assert.Equal(lite, Enumerable.Range(0, 6).Select(_ => RandomSource.Inclusive(1, 1000)).ToArray());
            Game.Start(DifficultyIndex.Hard, 42);
            Assert.False(DifficultyManager.Active);
            Assert.NotEqual(lite, Enumerable.Range(0, 6).Select(_ => RandomSource.Inclusive(1, 1000)).ToArray());
            Run.instance.End();
        }

        [Fact]
        public void HostSendsItsSettingsOnceASecondOnlyDuringNoLimitsRuns()
        {
            // One remote client is simulated so the host has someone to send to. The count goes
            // back to 0 in finally.
            NetworkingAPI.RemoteClients = 1;
            try
            {
                Game.Start(Game.Lite);
                // The first send must arrive within 60 steps of the run starting.
                for (int i = 0; i < 60 && !SettingsSnapshot.Received; i++) Engine.Step();
                Assert.True(SettingsSnapshot.Received);
                // After the flag is cleared, 45 steps bring no send and 10 more do, so the next
                // send falls inside that window.
                SettingsSnapshot.Reset();
                Engine.Step(45);
                Assert.False(SettingsSnapshot.Received);
                Engine.Step(10);
                Assert.True(SettingsSnapshot.Received);
                // Ending the run clears the received state. A Normal run, and a Lite run with the
                // server inactive, both send nothing over 60 steps.
                Run.instance.End();
                Assert.False(SettingsSnapshot.Received);
                Game.Start(DifficultyIndex.Normal);
                Engine.Step(60);
                Assert.False(SettingsSnapshot.Received);
                Game.Start(Game.Lite);
                NetworkServer.active = false;
                Engine.Step(60);
                NetworkServer.active = true;
                Assert.False(SettingsSnapshot.Received);
            }
            finally
            {
                NetworkServer.active = true;
                NetworkingAPI.RemoteClients = 0;
                Run.instance?.End();
            }
        }

        [Fact]
        public void ClientTakesTheHostsSettingsAndDropsBadPackets()
        {
            Game.Start(Game.Lite);
            CharacterBody player = Game.Player();
            Engine.Step();
            // Received while the server is active, the packet is ignored; only the client path
            // applies it.
            SettingsSnapshot good = Packet(2f, 3f, Module.Items | Module.Loot, 500);
            good.OnReceived();
            Assert.False(SettingsSnapshot.Received);
            DeliverToClient(good);
            Assert.True(SettingsSnapshot.Received);
            // Applying the packet sets both values and flags, limits modules to Items and Loot so
            // Rewards is off, writes 500 experience to the player team, and marks the player's
            // stats dirty.
            Assert.Equal((2f, 3f, false, true), (SettingsSnapshot.Xp, SettingsSnapshot.Enemy, SettingsSnapshot.RemovePlayerCap, SettingsSnapshot.RemoveEnemyCap));
            Assert.True(Rules.Enabled(Module.Loot) && !Rules.Enabled(Module.Rewards));
            Assert.Equal(500UL, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
            Assert.True(player.statsDirty);
            // After a step clears the dirty flag, an identical packet leaves the stats clean, so
            // resending unchanged settings does not force a recalculation.
            Engine.Step();
            DeliverToClient(Packet(2f, 3f, Module.Items | Module.Loot, 500));
            Assert.False(player.statsDirty);
            // A NaN xp value, an enemy value of 1001 and an xp value of 0.0001 are each rejected
            // as a whole packet. The values stay at 2 and 3, and Loot stays on even though these
            // packets leave it out.
            DeliverToClient(Packet(float.NaN, 3f, Module.Items));
            DeliverToClient(Packet(2f, 1001f, Module.Items));
            DeliverToClient(Packet(0.0001f, 3f, Module.Items));
            Assert.Equal((2f, 3f), (SettingsSnapshot.Xp, SettingsSnapshot.Enemy));
            Assert.True(Rules.Enabled(Module.Loot));
            // Ending the run drops the host's settings, and every module is enabled again.
            Run.instance.End();
            Assert.False(SettingsSnapshot.Received);
            Assert.True(Rules.Enabled(Module.Rewards));
        }

        [Fact]
        public void ModuleSwitchesAndGameDifficultiesLeaveResultsNative()
        {
            Game.Start(Game.Lite, 3);
            // With seed 3 and both min and max set to 4, the roll is fixed at four drops.
            NoLimitsPlugin.Settings.ChestDropMin.Value = NoLimitsPlugin.Settings.ChestDropMax.Value = 4;
            try
            {
                Assert.Equal(4, ChestDrops());
                // Switching chest loot off gives the native single drop.
                NoLimitsPlugin.Settings.EnableChestLoot.Value = false;
                Assert.Equal(1, ChestDrops());
                NoLimitsPlugin.Settings.EnableChestLoot.Value = true;
                // With the local switch back on, a host packet that leaves out Loot still yields
                // one drop, so the host's modules override the local settings.
                DeliverToClient(Packet(0.4f, 10f, (Module)127 & ~Module.Loot));
                Assert.Equal(1, ChestDrops());
                // A Normal run gives native results: one drop, and a kill that pays 10 money and 8
                // experience.
                Game.Start(DifficultyIndex.Normal);
                Assert.Equal(1, ChestDrops());
                CharacterBody player = Game.Player();
                Game.Kill(player, Game.Monster());
                Assert.Equal((10u, 8UL), (player.master.money, TeamManager.instance.GetTeamExperience(TeamIndex.Player)));
            }
            finally
            {
                // These settings are shared, so the defaults of 1 and 8 with chest loot on are put
                // back.
                NoLimitsPlugin.Settings.EnableChestLoot.Value = true;
                NoLimitsPlugin.Settings.ChestDropMin.Value = 1;
                NoLimitsPlugin.Settings.ChestDropMax.Value = 8;
                Run.instance?.End();
            }
        }

        [Fact]
        public void QualityCompatibilityPassesValuesThroughWithoutThePluginAndMapsThemWithIt()
        {
            Game.Load();
            ItemIndex syringe = RoR2Content.Items.Syringe.itemIndex;
            var syringePickup = new UniquePickup(PickupCatalog.FindPickupIndex(syringe));
            var glassesPickup = new UniquePickup(PickupCatalog.FindPickupIndex(RoR2Content.Items.CritGlasses.itemIndex));
            // Without the quality plugin the bridge is ready but disabled, and both calls pass
            // values through unchanged. BaseItem returns its input, and PreserveQuality returns
            // the second pickup as it is.
            Assert.True(QualityCompatibility.Ready && !QualityCompatibility.Enabled);
            Assert.Equal(syringe, QualityCompatibility.BaseItem(syringe));
            Assert.Equal(glassesPickup, QualityCompatibility.PreserveQuality(syringePickup, glassesPickup));
            BepInEx.BaseUnityPlugin quality = Chainloader.LoadPlugin(typeof(ItemQualitiesPlugin));
            try
            {
                // Enabling takes several frames: the bridge is still off after one step and must
                // turn on within ten more, writing a log line when it does.
                Game.Plugin.StartCoroutine(QualityCompatibility.Initialize());
                Engine.Step();
                Assert.False(QualityCompatibility.Enabled);
                for (int i = 0; i < 10 && !QualityCompatibility.Enabled; i++) Engine.Step();
                Assert.True(QualityCompatibility.Enabled);
                Assert.Contains("Quality 1.2.0 compatibility active:", Game.Log);
                // A rare syringe maps back to the plain syringe, and the quality chest card is
                // recognised as a quality chest.
                ItemIndex rareSyringe = QualityCatalog.GetItemIndexOfQuality(syringe, QualityTier.Rare);
                Assert.Equal(syringe, QualityCompatibility.BaseItem(rareSyringe));
                Assert.True(QualityCompatibility.IsQualityChest(ItemQualitiesContent.SpawnCards.QualityChest2));
                var rare = new UniquePickup(PickupCatalog.FindPickupIndex(rareSyringe));
                // Carrying the rare tier from the first pickup onto plain glasses yields rare
                // glasses. When the first pickup has no tier, the rare second pickup comes back
                // unchanged.
                UniquePickup kept = QualityCompatibility.PreserveQuality(rare, glassesPickup);
                Assert.Equal(QualityTier.Rare, QualityCatalog.GetQualityTier(kept.pickupIndex));
                Assert.Equal(RoR2Content.Items.CritGlasses.itemIndex, QualityCompatibility.BaseItem(PickupCatalog.GetPickupDef(kept.pickupIndex).itemIndex));
                Assert.Equal(rare, QualityCompatibility.PreserveQuality(syringePickup, rare));
            }
            finally
            {
                // Unregisters and destroys the quality plugin and clears the bridge's state, so
                // later tests find it absent.
                Chainloader.PluginInfos.Remove(QualityCompatibility.Guid);
                UnityEngine.Object.Destroy(quality.gameObject);
                QualityCompatibility.Enabled = false;
                QualityCompatibility.ChestCards.Clear();
            }
        }

        [Fact]
        public void DestroyingThePluginRemovesItsHooksAndPatches()
        {
            Game.Load();
            // The content handles are read from the private static field before the plugin is
            // destroyed, so the check below covers the handles it held.
            var handles = ((System.Collections.IEnumerable)AccessTools.Field(typeof(ContentPool), "Handles").GetValue(null))
                .Cast<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>().ToList();
            var credits = new System.Collections.Generic.List<int>();
            Action<R2API.DirectorAPI.StageSettings, R2API.DirectorAPI.StageInfo> record = (settings, _) => credits.Add(settings.SceneDirectorMonsterCredits);
            UnityEngine.Object.Destroy(Game.Plugin.gameObject);
            // The recorder is attached only after the plugin is destroyed, so it records credits
            // only from stages entered without the plugin.
            R2API.DirectorAPI.StageSettingsActions += record;
            try
            {
                Assert.NotEmpty(handles);
                // Every handle must be released, no Harmony patch may belong to the plugin's id,
                // and both readiness flags must be down.
                Assert.All(handles, h => Assert.False(h.IsValid()));
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(NoLimitsPlugin.Guid));
                Assert.False(ContentPool.Ready || NativeProcOverflow.Ready);
                // The number of difficulty-selection log lines must not grow when a Lite run
                // starts without the plugin.
                int selected = Regex.Matches(Game.Log, "Selected No Limits").Count;
                Game.Start(Game.Lite);
                Assert.Equal(selected, Regex.Matches(Game.Log, "Selected No Limits").Count);
                // Gameplay must be vanilla: three of this item add a flat 5 crit, a chest gives
                // one drop, a kill pays 10, and the plains stage gives 60 monster credits.
                CharacterBody player = Game.Player((RoR2Content.Items.HealOnCrit, 3));
                Assert.Equal(player.baseCrit + 5f, player.crit);
                Assert.Equal(1, ChestDrops());
                Game.Kill(player, Game.Monster());
                Assert.Equal(10u, player.master.money);
                Run.instance.EnterStage("plains");
                Assert.Equal(new[] { 60 }, credits);
            }
            finally
            {
                R2API.DirectorAPI.StageSettingsActions -= record;
                Run.instance?.End();
                // Loads the plugin again so that later tests run with it in place.
                Game.Reload();
            }
        }
    }
}
