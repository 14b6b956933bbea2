// Joins the plugin to the game stand-ins the way the loader and the host do, once per test process.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using NoLimits;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoLimits.Tests
{
    internal static class Game
    {
        private static readonly StringBuilder log = new StringBuilder();
        private static bool loaded;
        internal static NoLimitsPlugin Plugin;

        /// <summary>Everything the plugin and the game wrote since the process started.</summary>
        internal static string Log => log.ToString();
        /// <summary>What was written while the plugin loaded and the game finished loading.</summary>
        internal static string LoadLog { get; private set; }

        private sealed class Tee : StringWriter
        {
            private readonly TextWriter console = Console.Out;
            public override void WriteLine(string value) { log.AppendLine(value); console.WriteLine(value); }
        }

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            Console.SetOut(new Tee());
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "nolimits-tests-" + Environment.ProcessId);
            Plugin = (NoLimitsPlugin)Chainloader.LoadPlugins(typeof(NoLimitsPlugin).Assembly).Single();
            FinishLoading();
            LoadLog = Log;
        }

        /// <summary>Signals that the game finished loading and steps frames until the plugin's content is ready.</summary>
        internal static void FinishLoading()
        {
            RoR2Application.FinishLoading();
            for (int i = 0; i < 1000 && !(ContentPool.Ready && NativeProcOverflow.Ready); i++) Engine.Step();
        }

        internal static DifficultyIndex Lite => DifficultyManager.Lite;
        internal static DifficultyIndex True => DifficultyManager.TrueIndex;

        /// <summary>Ends any run, then starts one on the difficulty, as the host does.</summary>
        internal static Run Start(DifficultyIndex difficulty, ulong seed = 1)
        {
            Load();
            if (Run.instance) Run.instance.End();
            return Run.Begin(difficulty, seed);
        }

        /// <summary>A spawn card of the content set by its name, such as cscBeetle or iscChest1.</summary>
        internal static SpawnCard Card(string name)
        {
            var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<SpawnCard>($"RoR2/Base/{name.Substring(3)}/{name}.asset");
            Engine.Step();
            return handle.Result;
        }

        internal static GameObject Spawn(string card) => Card(card).DoSpawn(new Vector3(3, 0, 0), TeamIndex.Monster);

        internal static CharacterBody Monster(string name = "Beetle") => Spawn("csc" + name).GetComponent<CharacterMaster>().GetBody();

        internal static CharacterBody Player(params (ItemDef item, int count)[] items)
        {
            CharacterBody player = GameContent.SpawnPlayer(Vector3.zero);
            foreach ((ItemDef item, int count) in items) player.inventory.GiveItem(item, count);
            player.RecalculateStats();
            return player;
        }

        /// <summary>Destroys the plugin's object and loads it again, as a restart of the game does.</summary>
        internal static void Reload()
        {
            if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
            Plugin = (NoLimitsPlugin)Chainloader.LoadPlugin(typeof(NoLimitsPlugin));
            FinishLoading();
        }

        internal static void Kill(CharacterBody attacker, CharacterBody victim) => Hit(attacker, victim, 1e7f, type: DamageType.BypassBlock | DamageType.BypassArmor);

        internal static void Hit(CharacterBody attacker, CharacterBody victim, float damage, bool crit = false, DamageType type = DamageType.Generic) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, crit = crit, damageType = type, position = victim.corePosition });
    }
}
