/*
 * Multiplies chest loot on the server when the loot module is enabled, through Harmony patches on
 * the game's chest behaviours. Each multiplied drop count comes from Count, a random value drawn
 * between the configured minimum and maximum. Regular chests get their dropCount overwritten
 * before BaseItemDrop, and their orb spawns are redirected into that same physical drop. Option,
 * delusion and roulette chests instead run their own drop method again from a postfix.
 * Thread-static flags and the option state mark these nested calls so the patches do not multiply
 * their own extra drops, and OptionSpread reads the option state to fan droplets around the chest.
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
    internal static class ChestLootManager
    {
        /// <summary>
        /// Set while ExtraDelusionDrops calls BaseItemDrop again, so MultiDrop keeps the forced
        /// dropCount of 1 instead of drawing a new count.
        /// </summary>
        [ThreadStatic] private static bool fixedSingle;
        /// <summary>
        /// The option-chest batch currently dropping, or null outside one. OptionDrops refuses to
        /// start a batch while this is set, so the nested ItemDrop calls from its postfix add no
        /// drops of their own.
        /// </summary>
        [ThreadStatic] private static OptionState option;
        /// <summary>
        /// True while RouletteDrops ejects extra pickups, so the prefix on the nested
        /// EjectPickupServer calls leaves them unmultiplied.
        /// </summary>
        [ThreadStatic] private static bool rouletteExtra;
        private static int Count()
        {
            var s = NoLimitsPlugin.Settings;
            // Min and Max order the two settings, so swapped values still give a valid range: a
            // minimum of 5 and a maximum of 2 pass bounds 2 and 5.
            return RandomSource.Inclusive(Math.Min(s.ChestDropMin.Value, s.ChestDropMax.Value), Math.Max(s.ChestDropMin.Value, s.ChestDropMax.Value));
        }

        /// <summary>
        /// The count is the total number of drops wanted, and the original call has already made
        /// one, so the loop adds count minus 1. A count of 0 or 1 adds nothing. The flag's previous
        /// value is restored in finally, so an exception cannot leave it set.
        /// </summary>
        private static void ExtraDelusionDrops(ChestBehavior chest, int count)
        {
            if (count <= 1) return;
            var was = fixedSingle;
            fixedSingle = true;
            try
            {
                for (var i = 1; i < count; i++)
                {
                    // Each extra drop rolls a fresh pickup and is limited to a single item, which
                    // fixedSingle protects from MultiDrop.
                    chest.Roll();
                    chest.dropCount = 1;
                    AccessTools.Method(typeof(ChestBehavior), "BaseItemDrop").Invoke(chest, null);
                }
            }
            finally
            {
                fixedSingle = was;
            }
        }

        /// <summary>
        /// Total is the number of ItemDrop calls in one batch. Index is the position of the current
        /// call, starting at 0 for the original call, and Previous is the state this one replaced.
        /// </summary>
        private sealed class OptionState
        {
            internal int Total;
            internal int Index;
            internal OptionState Previous;
        }

        [HarmonyPatch(typeof(ChestBehavior), "BaseItemDrop")]
        private static class MultiDrop
        {
            private static void Prefix(ChestBehavior __instance)
            {
                // A chest with no pickup or a dropCount below 1 is left alone, so empty chests are
                // not turned into drops.
                if (!DifficultyManager.Server || !Rules.Enabled(Module.Loot) || __instance.currentPickup.pickupIndex == PickupIndex.none || __instance.dropCount < 1)
                {
                    return;
                }
                if (!fixedSingle) __instance.dropCount = Count();
            }
        }

        [HarmonyPatch(typeof(ChestBehavior), "BaseItemOrbSpawn")]
        private static class PhysicalDrops
        {
            /// <summary>
            /// Returning false skips the orb spawn. The item is dropped through BaseItemDrop
            /// instead, where MultiDrop multiplies it.
            /// </summary>
            private static bool Prefix(ChestBehavior __instance)
            {
                if (!DifficultyManager.Server || !Rules.Enabled(Module.Loot)) return true;
                AccessTools.Method(typeof(ChestBehavior), "BaseItemDrop").Invoke(__instance, null);
                return false;
            }
        }

        [HarmonyPatch(typeof(OptionChestBehavior), "ItemDrop")]
        private static class OptionDrops
        {
            private static void Prefix(OptionChestBehavior __instance, out OptionState __state)
            {
                __state = null;
                // A batch starts only on the server, with the module on, when no batch is already
                // running and the chest has generated pickups. Otherwise __state stays null and
                // the postfix does nothing.
                if (!DifficultyManager.Server || !Rules.Enabled(Module.Loot) || option != null) return;
                var generated = AccessTools.Field(typeof(OptionChestBehavior), "generatedPickups").GetValue(__instance) as List<UniquePickup>;
                if (generated == null || generated.Count == 0) return;
                __state = new OptionState { Total = Count(), Previous = option };
                option = __state;
            }

            private static void Postfix(OptionChestBehavior __instance, OptionState __state)
            {
                if (__state == null) return;
                try
                {
                    // The loop re-rolls and calls ItemDrop Total minus 1 more times. Those nested
                    // calls find option set, so their prefix leaves their own __state null.
                    for (var i = 1; i < __state.Total; i++)
                    {
                        __state.Index = i;
                        __instance.Roll();
                        __instance.ItemDrop();
                    }
                }
                finally
                {
                    option = __state.Previous;
                }
            }

            /// <summary>
            /// Clears the batch if ItemDrop threw. The exception is returned unchanged, so it still
            /// propagates.
            /// </summary>
            private static Exception Finalizer(Exception __exception, OptionState __state)
            {
                if (__state != null) option = __state.Previous;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet), new Type[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) })]
        private static class OptionSpread
        {
            private static void Prefix(GenericPickupController.CreatePickupInfo __0, ref Vector3 __1, ref Vector3 __2)
            {
                // Only option pickups, those with pickerOptions, are spread. Batches of one are
                // left in place.
                if (option == null || __0.pickerOptions == null || option.Total <= 1) return;
                // For example, Total 4 and Index 1 give a 90 degree turn: the position moves 0.7
                // units along the turned forward direction, and the velocity is turned by the same
                // angle.
                var rotation = Quaternion.AngleAxis(360f * option.Index / option.Total, Vector3.up);
                __1 += rotation * Vector3.forward * 0.7f;
                __2 = rotation * __2;
            }
        }

        [HarmonyPatch(typeof(ChestBehavior), nameof(ChestBehavior.DelusionItemDrop), new Type[] { typeof(DelusionChestController) })]
        private static class DelusionDrops
        {
            private static void Prefix(DelusionChestController __0, out int __state)
            {
                // Extra drops are counted only for a delusion chest whose selection was made
                // correctly. Otherwise __state is 0 and the postfix adds nothing.
                __state = DifficultyManager.Server && Rules.Enabled(Module.Loot) && __0 && __0.isDelusionSelected && __0.IsSelectedCorrectly() ? Count() : 0;
            }

            private static void Postfix(ChestBehavior __instance, int __state)
            {
                ExtraDelusionDrops(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(RouletteChestController), "EjectPickupServer")]
        private static class RouletteDrops
        {
            private static void Prefix(RouletteChestController __instance, UniquePickup __0, out int __state)
            {
                __state = 0;
                // Nested extra ejections and empty pickups are skipped.
                if (!DifficultyManager.Server || !Rules.Enabled(Module.Loot) || rouletteExtra || __0.Equals(UniquePickup.none)) return;
                __state = Count();
                __instance.dropCount = 1;
            }
            private static void Postfix(RouletteChestController __instance, int __state)
            {
                if (__state <= 1) return;
                rouletteExtra = true;
                try
                {
                    // The extra pickups come from the controller's own rng and drop table.
                    var roll = (Xoroshiro128Plus)AccessTools.Field(typeof(RouletteChestController), "rng").GetValue(__instance);
                    for (var i = 1; i < __state; i++)
                    {
                        var pickup = __instance.dropTable.GeneratePickup(roll);
                        var rotation = __instance.ejectionTransform.rotation;
                        try
                        {
                            // Each extra ejection turns the ejection transform by its share of a
                            // circle, so a __state of 3 gives turns of 120 and 240 degrees. The
                            // rotation is restored after each ejection, even when the ejection
                            // throws.
                            __instance.ejectionTransform.rotation = Quaternion.AngleAxis(360f * i / __state, Vector3.up) * rotation;
                            AccessTools.Method(typeof(RouletteChestController), "EjectPickupServer").Invoke(__instance, new object[] { pickup });
                        }
                        finally
                        {
                            __instance.ejectionTransform.rotation = rotation;
                        }
                    }
                }
                finally
                {
                    rouletteExtra = false;
                }
            }
        }
    }
}
