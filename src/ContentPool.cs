/*
 * Builds two pools of DirectorCards from the Addressables catalog over several frames: an enemy
 * allowlist in Cards and a chest list in Chests. Load is a coroutine that first turns the scene
 * catalog into stage base names and splits catalog keys into spawn-card keys and stage
 * monster-selection keys. It then loads the spawn cards, then the selections and selection pools,
 * and feeds each selection through AddStageSelection. BossBodies, MonsterBodies and Sources are
 * shared state that AddStageSelection grows while Load runs. Dispose releases the handles and
 * clears Cards and Chests but leaves those sets and Sources filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace NoLimits
{
    // Asynchronous catalog discovery. Loads spawn cards, monster card selections and
    // monster selection pools of regular stages from the Addressables catalog, and builds
    // an allowlist of ordinary enemy DirectorCards plus a separate chest pool. Story
    // bosses and special variants (Karma, Barrage, Gold, LunarScav) are excluded.
    internal static class ContentPool
    {
        // Bodies treated as ordinary bosses. Champions found in stage selections are added.
        internal static readonly HashSet<string> BossBodies = new HashSet<string>(StringComparer.Ordinal)
        {
            "BeetleQueen2Body","VagrantBody","TitanBody","ClayBossBody",
            "MagmaWormBody","ElectricWormBody","ImpBossBody","GravekeeperBody",
            "RoboBallBossBody","GrandParentBody","MegaConstructBody","ScavBody",
            "VoidMegaCrabBody"
        };
        /// <summary>
        /// Non-champion bodies allowed from the spawn-card pass; AddStageSelection also adds every
        /// non-champion body it accepts.
        /// </summary>
        private static readonly HashSet<string> MonsterBodies = new HashSet<string>(StringComparer.Ordinal)
        {
            "BeetleBody","BeetleGuardBody","LemurianBody","LemurianBruiserBody",
            "WispBody","GreaterWispBody","GolemBody","BellBody","BisonBody","ImpBody",
            "ClayBruiserBody","ClayGrenadierBody","JellyfishBody","MiniMushroomBody",
            "ParentBody","RoboBallMiniBody","VultureBody","HermitCrabBody","GupBody",
            "GipBody","GeepBody","VerminBody","FlyingVerminBody","VoidBarnacleBody",
            "VoidJailerBody","LunarGolemBody","LunarWispBody","LunarExploderBody",
            "ChildBody"
        };

        /// <summary>
        /// Holds at most one card per body name for each Load run, because both loading passes
        /// share one seen set.
        /// </summary>
        internal static readonly List<DirectorCard> Cards = new List<DirectorCard>();
        /// <summary>
        /// Holds one card per distinct spawn card name whose prefab carries a chest component.
        /// </summary>
        internal static readonly List<DirectorCard> Chests = new List<DirectorCard>();
        /// <summary>
        /// Maps a body name to the first selection or pool address that accepted it; later
        /// addresses never overwrite it, and the spawn-card pass records nothing here.
        /// </summary>
        internal static readonly Dictionary<string, string> Sources =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Follows spawn card, then the prefab's CharacterMaster, then the master's bodyPrefab,
        /// then its CharacterBody, and returns null at the first missing link, so cards without a
        /// master, such as interactables, give null.
        /// </summary>
        internal static CharacterBody Body(SpawnCard card)
        {
            if (!card || !card.prefab)
            {
                return null;
            }
            CharacterMaster master = card.prefab.GetComponent<CharacterMaster>();
            return master && master.bodyPrefab
                ? master.bodyPrefab.GetComponent<CharacterBody>()
                : null;
        }

        /// <summary>
        /// Goes only by body name in BossBodies, which Load extends with champions, so the answer
        /// can change once Load has run.
        /// </summary>
        internal static bool IsOrdinaryBoss(SpawnCard card)
        {
            CharacterBody body = Body(card);
            return body && BossBodies.Contains(body.name);
        }

        /// <summary>
        /// Needs a character spawn card that is not forbiddenAsBoss, whose body is a listed boss,
        /// and whose DirectorCard passes its own IsAvailable check.
        /// </summary>
        internal static bool TeleporterEligible(DirectorCard card)
        {
            CharacterSpawnCard scard = card.GetSpawnCard() as CharacterSpawnCard;
            return scard && !scard.forbiddenAsBoss && IsOrdinaryBoss(scard) && card.IsAvailable();
        }

        // Body name prefixes of story bosses that are never added from stage selections.
        private static readonly string[] StoryBodies =
        {
            "Brother","VoidRaidCrab",
            "FalseSonBoss","SolusWing","SolusHeart","Providence",
            "ScavLunar","ReaperMalachiteBoss"
        };

        // Scenes whose monster selections are never scanned.
        private static readonly HashSet<string> SpecialScenes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "moon","moon2","voidraid","meridian","solutionalhaunt","solusweb",
                "computationalexchange","limbo","arena","goldshores","artifactworld",
                "champrush","sanctum"
            };

        /// <summary>
        /// Walks every card of every category and skips nulls, cards with no body, story-boss
        /// prefixes and card names containing Karma, Barrage or Gold. For each card it keeps, it
        /// records the body as boss or monster by isChampion and notes its source. It adds a card
        /// only the first time the body name enters seen.
        /// </summary>
        private static void AddStageSelection(
            DirectorCardCategorySelection selection, string address, HashSet<string> seen)
        {
            if (!selection || selection.categories == null)
            {
                return;
            }
            DirectorCardCategorySelection.Category[] categories = selection.categories;
            for (int c = 0; c < categories.Length; c++)
            {
                DirectorCard[] cards = categories[c].cards;
                for (int i = 0; i < cards.Length; i++)
                {
                    DirectorCard dc = cards[i];
                    if (dc == null)
                    {
                        continue;
                    }
                    CharacterSpawnCard scard = dc.GetSpawnCard() as CharacterSpawnCard;
                    CharacterBody body = Body(scard);
                    // Ordinal prefix match, so any body whose name starts with "Brother", for
                    // example "BrotherX", is skipped.
                    if (!body || StoryBodies.Any(delegate(string prefix)
                        {
                            return body.name.StartsWith(prefix, StringComparison.Ordinal);
                        }))
                    {
                        continue;
                    }
                    // scard cannot be null here, because Body returns null for a null card and
                    // that case was already skipped.
                    if (scard.name.IndexOf("Karma", StringComparison.OrdinalIgnoreCase) >= 0
                        || scard.name.IndexOf("Barrage", StringComparison.OrdinalIgnoreCase) >= 0
                        || scard.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    // Classification comes before the seen check, so a body already added by the
                    // spawn-card pass is still recorded in these sets.
                    if (body.isChampion)
                    {
                        BossBodies.Add(body.name);
                    }
                    else
                    {
                        MonsterBodies.Add(body.name);
                    }
                    if (!Sources.ContainsKey(body.name))
                    {
                        Sources[body.name] = address;
                    }
                    // A body already added by an earlier spawn card or selection in this run is
                    // skipped, so only the first card seen for that body name is kept.
                    if (!seen.Add(body.name))
                    {
                        continue;
                    }
                    // Copies spawn distance, overhead and unlock requirements from the stage card
                    // but resets the weight to 1 and the minimum stage completions to 0, so the
                    // stage's own weighting and progression gating are not carried over.
                    Cards.Add(new DirectorCard
                    {
                        spawnCard = scard,
                        selectionWeight = 1,
                        minimumStageCompletions = 0,
                        spawnDistance = dc.spawnDistance,
                        preventOverhead = dc.preventOverhead,
                        requiredUnlockable = dc.requiredUnlockable,
                        forbiddenUnlockable = dc.forbiddenUnlockable,
                        requiredUnlockableDef = dc.requiredUnlockableDef,
                        forbiddenUnlockableDef = dc.forbiddenUnlockableDef
                    });
                    NoLimitsPlugin.Log.LogInfo(
                        "ALLOW body=" + body.name + " card=" + scard.name + " source=" + address);
                }
            }
        }

        /// <summary>
        /// Every handle Load obtains, failed ones included, so that Dispose can release them.
        /// </summary>
        private static readonly List<AsyncOperationHandle> Handles =
            new List<AsyncOperationHandle>();
        /// <summary>
        /// Set only after both loading passes have finished, and cleared again by Dispose.
        /// </summary>
        internal static bool Ready;

        /// <summary>
        /// Skips invalid handles, then empties the handle list and both card lists so that a later
        /// Load starts those lists empty.
        /// </summary>
        internal static void Dispose()
        {
            foreach (AsyncOperationHandle handle in Handles)
            {
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }
            Handles.Clear();
            Cards.Clear();
            Chests.Clear();
            Ready = false;
        }

        /// <summary>
        /// Must be driven as a coroutine, for example by StartCoroutine. Each yield waits for a
        /// single asset, so assets load one after another rather than in parallel.
        /// </summary>
        internal static IEnumerator Load()
        {
            HashSet<string> cscKeys = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> dccsKeys = new HashSet<string>(StringComparer.Ordinal);
            // Keeps stage scenes that are not final and not listed as special, and that are either
            // valid for random selection or have a stage order from 1 to 5. Distinct collapses
            // variant scenes that share a base name.
            List<string> stageBases = RoR2.SceneCatalog.allSceneDefs
                .Where(delegate(SceneDef s)
                    {
                        return s && s.sceneType == RoR2.SceneType.Stage && !s.isFinalStage
                            && !SpecialScenes.Contains(s.baseSceneName)
                            && (s.validForRandomSelection
                                || (s.stageOrder >= 1 && s.stageOrder <= 5));
                    })
                .Select(delegate(SceneDef s) { return s.baseSceneName; })
                .Distinct()
                .ToList();

            // Scans every key of every locator; keys that are not strings, or are not RoR2 .asset
            // paths, are ignored.
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
            {
                foreach (object keyObj in locator.Keys)
                {
                    string s = keyObj as string;
                    if (s == null || !s.StartsWith("RoR2/", StringComparison.Ordinal)
                        || !s.EndsWith(".asset", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Case-insensitive substring tests, so a key can land in both sets if it
                    // matches both patterns.
                    if (s.IndexOf("/csc", StringComparison.OrdinalIgnoreCase) >= 0
                        || s.IndexOf("/isc", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Character and interactable spawn cards.
                        cscKeys.Add(s);
                    }
                    // Besides "Monsters" and no "UNUSED", the key must contain a stage base as a
                    // whole path segment: for base "x" it needs "/x/", so "/xy/" does not match.
                    if (s.IndexOf("/dccs", StringComparison.OrdinalIgnoreCase) >= 0
                        || s.IndexOf("/dp", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Only monster selections and selection pools of regular stages.
                        if (s.IndexOf("Monsters", StringComparison.OrdinalIgnoreCase) >= 0
                            && s.IndexOf("UNUSED", StringComparison.OrdinalIgnoreCase) < 0
                            && stageBases.Any(delegate(string stage)
                                {
                                    return s.IndexOf(
                                        "/" + stage + "/",
                                        StringComparison.OrdinalIgnoreCase) >= 0;
                                }))
                        {
                            dccsKeys.Add(s);
                        }
                    }
                }
            }

            HashSet<string> seenBodies = new HashSet<string>();
            HashSet<string> seenChests = new HashSet<string>();

            // Sorting ordinally fixes the load order, which decides which card wins when several
            // cards share a body name.
            foreach (string key in cscKeys.OrderBy(
                delegate(string s) { return s; }, StringComparer.Ordinal))
            {
                AsyncOperationHandle<SpawnCard> handle = Addressables.LoadAssetAsync<SpawnCard>(key);
                yield return handle;
                // Added whatever the status, so failed loads are released by Dispose too.
                Handles.Add(handle);
                if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result)
                {
                    SpawnCard card = handle.Result;
                    CharacterBody body = Body(card);
                    // Substring rejection is broad: any card name containing "gold" in any case is
                    // dropped, not only the exact variants.
                    bool rejected = card.name.IndexOf("Karma", StringComparison.OrdinalIgnoreCase) >= 0
                        || card.name.IndexOf("Barrage", StringComparison.OrdinalIgnoreCase) >= 0
                        || card.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0
                        || card.name.IndexOf("LunarScav", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Checked before any selection is loaded, so only the hard-coded names plus
                    // any bodies left in the sets from an earlier Load run can match.
                    if (body && !rejected
                        && (BossBodies.Contains(body.name) || MonsterBodies.Contains(body.name)))
                    {
                        if (seenBodies.Add(body.name))
                        {
                            Cards.Add(new DirectorCard
                            {
                                spawnCard = card,
                                selectionWeight = 1,
                                minimumStageCompletions = 0,
                                spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
                            });
                        }
                    }
                    // The chest test is independent of the enemy test above.
                    if (card.prefab)
                    {
                        if (card.prefab.GetComponent<ChestBehavior>()
                            || card.prefab.GetComponent<OptionChestBehavior>()
                            || card.prefab.GetComponent<RouletteChestController>())
                        {
                            // Deduplicated by card name, not by prefab.
                            if (seenChests.Add(card.name))
                            {
                                Chests.Add(new DirectorCard { spawnCard = card, selectionWeight = 1, minimumStageCompletions = 0 });
                            }
                        }
                    }
                }
            }

            // Keys containing "/dccs" load as single selections, and the rest, which matched
            // "/dp", load as pools, so a key matching both counts as a selection.
            foreach (string key in dccsKeys.OrderBy(
                delegate(string s) { return s; }, StringComparer.Ordinal))
            {
                if (key.IndexOf("/dccs", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AsyncOperationHandle<DirectorCardCategorySelection> handle =
                        Addressables.LoadAssetAsync<DirectorCardCategorySelection>(key);
                    yield return handle;
                    Handles.Add(handle);
                    // Result is not checked here; AddStageSelection returns early on a null
                    // selection.
                    if (handle.Status == AsyncOperationStatus.Succeeded)
                    {
                        AddStageSelection(handle.Result, key, seenBodies);
                    }
                }
                else
                {
                    AsyncOperationHandle<DccsPool> poolHandle = Addressables.LoadAssetAsync<DccsPool>(key);
                    yield return poolHandle;
                    Handles.Add(poolHandle);
                    if (poolHandle.Status == AsyncOperationStatus.Succeeded && poolHandle.Result)
                    {
                        // Scans all three entry lists of each category whatever their conditions,
                        // so conditional and fallback selections contribute too.
                        foreach (DccsPool.Category category in poolHandle.Result.poolCategories)
                        {
                            if (category.alwaysIncluded != null)
                            {
                                foreach (DccsPool.PoolEntry entry in category.alwaysIncluded)
                                {
                                    AddStageSelection(entry.dccs, key, seenBodies);
                                }
                            }
                            if (category.includedIfConditionsMet != null)
                            {
                                foreach (DccsPool.ConditionalPoolEntry entry in category.includedIfConditionsMet)
                                {
                                    AddStageSelection(entry.dccs, key, seenBodies);
                                }
                            }
                            if (category.includedIfNoConditionsMet != null)
                            {
                                foreach (DccsPool.PoolEntry entry in category.includedIfNoConditionsMet)
                                {
                                    AddStageSelection(entry.dccs, key, seenBodies);
                                }
                            }
                        }
                    }
                }
            }
            // Set even if some loads failed; failures only leave the pools smaller.
            Ready = true;
            NoLimitsPlugin.Log.LogInfo(
                "Discovered " + Cards.Count + " allowlisted ordinary enemy cards, " + Chests.Count + " chest cards.");
            foreach (DirectorCard entry in Cards)
            {
                SpawnCard card = entry.GetSpawnCard();
                // Body never returns null for these entries, because both ways of adding to Cards
                // require a body.
                NoLimitsPlugin.Log.LogInfo("POOL " + Body(card).name + " / " + card.name + " boss=" + IsOrdinaryBoss(card));
            }
        }
    }
}
