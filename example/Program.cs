// The host's part and no more: loads the built plugin through the loader, finishes loading, plays a
// run on the difficulty named on the command line through one stage, and ends it.
// Usage: dotnet run --project example -- <Lite|True|Easy|Normal|Hard> [--quality]
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

string difficultyName = args.Length > 0 ? args[0] : "Lite";
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
// The item quality plugin, a soft dependency, loads first when asked for.
if (Array.IndexOf(args, "--quality") >= 0) Chainloader.LoadPlugin(typeof(ItemQualities.ItemQualitiesPlugin));
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "NoLimits.dll"));
RoR2Application.FinishLoading();
Engine.Step(100);

DifficultyIndex difficulty = DifficultyCatalog.FindByName(difficultyName.StartsWith("No Limits") ? difficultyName : difficultyName is "Lite" or "True" ? "No Limits " + difficultyName : difficultyName);
if (difficulty == DifficultyIndex.Invalid)
{
    Console.Error.WriteLine("Unknown difficulty: " + difficultyName);
    return 1;
}
Run run = Run.Begin(difficulty, 12345UL);
SceneDirector stage = run.EnterStage("plains");
Console.WriteLine($"Stage plains on {Language.GetString(DifficultyCatalog.GetDifficultyDef(difficulty).nameToken)}: {stage.spawnedInteractables.Count} interactables, {stage.spawnedMonsters.Count} monsters.");
Engine.Step(250);
Console.WriteLine($"After 5 seconds: {CharacterBody.readOnlyInstancesList.Count} bodies, ambient level {run.ambientLevel:0.00}.");
run.End();
Engine.Step();
return 0;
