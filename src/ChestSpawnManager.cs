/*
 * Rebuilds the stage's interactable card selection on the server when the chest module is enabled,
 * so that more kinds of chest can spawn and cost fewer director credits. The prefix on
 * RebuildCards works on a copy of the incoming selection. It adds allowed chests that are not
 * already present to the Chests category, then swaps every chest card for one pointing at a
 * cheaper clone of its spawn card. The copy and the clones are registered on an OwnedSelection
 * component, which destroys them when the stage info object goes away.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Orbs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using System.Security;
using System.Security.Permissions;

[module: UnverifiableCode]
namespace NoLimits
{
    internal static class ChestSpawnManager
    {
        internal static void Install()
        {
        }

        internal static void Uninstall()
        {
        }

        [HarmonyPatch(typeof(ClassicStageInfo), "RebuildCards")]
        private static class ChestCards
        {
            /// <summary>
            /// __1 is replaced by reference, so the game uses the copy while the incoming selection
            /// asset keeps its own cards.
            /// </summary>
            private static void Prefix(ref DirectorCardCategorySelection __1)
            {
                if (!DifficultyManager.Server || !Rules.Enabled(Module.Chests) || !DifficultyManager.Stage || !__1 || !ContentPool.Ready) return;
                var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
                selection.CopyFrom(__1);
                // Cloning the array means the per-category card writes below go into this copy's
                // own array, not one it might share with the source.
                selection.categories = (DirectorCardCategorySelection.Category[])selection.categories.Clone();
                var category = selection.FindCategoryIndexByName("Chests");
                if (category < 0) category = selection.AddCategory("Chests", 1);
                // This collects the spawn cards already present in any category. Add returns false
                // for a duplicate, so each chest is added at most once, even when both pools list
                // it.
                var existing = new HashSet<SpawnCard>();
                foreach (var cat in selection.categories)
                {
                    foreach (var existingCard in cat.cards) existing.Add(existingCard.GetSpawnCard());
                }
                var chests = new List<DirectorCard>(ContentPool.Chests);
                chests.AddRange(QualityCompatibility.ChestCards);
                foreach (var chest in chests)
                {
                    var name = chest.GetSpawnCard().name;
                    // An allow-list by spawn card name. The legendary chest is added only when its
                    // setting is on, and quality chests are accepted through their own check.
                    var vanilla = name == "iscChest1" || name == "iscChest2"
                        || name == "iscEquipmentBarrel"
                        || name == "iscCategoryChestDamage" || name == "iscCategoryChestHealing" || name == "iscCategoryChestUtility"
                        || name == "iscCategoryChest2Damage" || name == "iscCategoryChest2Healing" || name == "iscCategoryChest2Utility"
                        || name == "iscLunarChest" || name == "iscVoidChest" || name == "iscCasinoChest" || name == "iscHollowChest";
                    var legendaryChest = name == "iscGoldChest" && NoLimitsPlugin.Settings.AllowLegendaryChestsEverywhere.Value;
                    if ((vanilla || legendaryChest || QualityCompatibility.IsQualityChest(chest.GetSpawnCard())) && chest.IsAvailable() && existing.Add(chest.GetSpawnCard()))
                    {
                        selection.AddCard(category, chest);
                    }
                }
                // When there is no stage info instance, holder is null and the copy and clones are
                // not registered for destruction.
                var holder = ClassicStageInfo.instance ? ClassicStageInfo.instance.gameObject.AddComponent<OwnedSelection>() : null;
                if (holder) holder.Selection = selection;
                // Holds one clone per original spawn card, shared by every card and category that
                // uses it.
                var clones = new Dictionary<SpawnCard, SpawnCard>();
                for (var i = 0; i < selection.categories.Length; i++)
                {
                    var source = (DirectorCard[])selection.categories[i].cards.Clone();
                    for (var j = 0; j < source.Length; j++)
                    {
                        var card = source[j];
                        var original = card.GetSpawnCard();
                        // Only cards whose prefab has a chest, option chest or roulette component
                        // are cheapened.
                        if (original && original.prefab && (original.prefab.GetComponent<ChestBehavior>() || original.prefab.GetComponent<OptionChestBehavior>() || original.prefab.GetComponent<RouletteChestController>()))
                        {
                            if (!clones.TryGetValue(original, out SpawnCard clone))
                            {
                                clone = UnityEngine.Object.Instantiate(original);
                                // The original name is kept so checks by name, like the allow-list
                                // above, still match the clone.
                                clone.name = original.name;
                                // For example, a cost of 15 with a multiplier of 2 gives 7.5,
                                // which rounds up to 8. Math.Max keeps every cost at least 1.
                                clone.directorCreditCost = Math.Max(1, (int)Math.Ceiling((double)original.directorCreditCost / NoLimitsPlugin.Settings.ChestCreditMultiplier.Value));
                                clones.Add(original, clone);
                                if (holder) holder.Cards.Add(clone);
                            }
                            // A new card copies the listed settings and points at the clone, so
                            // the original DirectorCard object is never edited.
                            source[j] = new DirectorCard { spawnCard = clone, selectionWeight = card.selectionWeight, minimumStageCompletions = card.minimumStageCompletions, spawnDistance = card.spawnDistance, preventOverhead = card.preventOverhead, requiredUnlockableDef = card.requiredUnlockableDef, forbiddenUnlockableDef = card.forbiddenUnlockableDef };
                        }
                    }
                    selection.categories[i].cards = source;
                }
                __1 = selection;
            }
        }

        private sealed class OwnedSelection : MonoBehaviour
        {
            internal DirectorCardCategorySelection Selection;
            internal readonly List<SpawnCard> Cards = new List<SpawnCard>();

            /// <summary>
            /// Destroys the selection copy and the cloned spawn cards created for this stage,
            /// skipping any already destroyed.
            /// </summary>
            private void OnDestroy()
            {
                if (Selection) UnityEngine.Object.Destroy(Selection);
                foreach (var card in Cards)
                {
                    if (card) UnityEngine.Object.Destroy(card);
                }
            }
        }
    }
}
