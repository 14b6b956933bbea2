/*
 * Tests that the plugin loads without exceptions, adds its transpilers at the lowest priority to
 * two GlobalEventManager methods and finds enemy and chest cards, and that only the Lite and True
 * difficulties log a run selection. The constructor loads the game first, and every check reads
 * the Game.LoadLog or Game.Log text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using RoR2;
using Xunit;

namespace NoLimits.Tests
{
    public class StartTests
    {
        public StartTests() => Game.Load();

        [Fact]
        public void PluginLoadsAndEveryPatchIsApplied()
        {
            Game.Load();
            Assert.Contains("No Limits loaded;", Game.LoadLog);
            Assert.DoesNotContain("Exception", Game.LoadLog);
            foreach (string method in new[] { "ProcessHitEnemy", "OnCharacterDeath" })
            {
                // If the log line is missing, the group value is empty and int.Parse throws, which
                // fails the test.
                int branches = int.Parse(Regex.Match(Game.Log, $"Native overflow: {method} effect branches=(\\d+)").Groups[1].Value);
                Assert.True(branches > 0);
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(GlobalEventManager), method));
                Assert.Contains(patches.Transpilers, p => p.PatchMethod.Name == "Transpiler" && p.priority == Priority.Last && p.PatchMethod.DeclaringType.Name == "Events");
            }
            Match discovered = Regex.Match(Game.Log, @"Discovered (\d+) allowlisted ordinary enemy cards, (\d+) chest cards\.");
            Assert.True(int.Parse(discovered.Groups[1].Value) > 0 && int.Parse(discovered.Groups[2].Value) > 0);
            Assert.True(Harmony.GetAllPatchedMethods().Count() > 30);
        }

        [Fact]
        public void OnlyNoLimitsRunsAreSelected()
        {
            // Adding "" turns a null log into an empty string, so the count starts at zero.
            int before = Regex.Matches(Game.Log + "", "Selected No Limits").Count;
            Game.Start(DifficultyIndex.Normal);
            Assert.Equal(before, Regex.Matches(Game.Log, "Selected No Limits").Count);
            Game.Start(Game.Lite);
            Assert.EndsWith("Selected No Limits Lite", Game.Log.TrimEnd());
            Game.Start(Game.True);
            Assert.EndsWith("Selected No Limits True", Game.Log.TrimEnd());
            // Ends the last run so that no run stays active after the test.
            Run.instance.End();
        }
    }
}
