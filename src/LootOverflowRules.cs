/*
 * Creates extra pickup droplets on the server while the Items module is enabled. For Shrine of
 * Chance, a prefix pushes a thread-static frame and the CreatePickupDroplet prefix records the
 * pickup dropped while that frame is innermost. The postfix then checks the doll-win flag and
 * schedules extra doll drops through DeferredEffects, and the finalizer pops the frame even when
 * the method throws. Lunar extras are queued from QueueLunar, which runs when a droplet lands
 * (LandingScope) or when a pickup is created directly (Eulogy). LunarDrop spawns each extra with
 * lunarExtra set, so the extra droplet is tagged and its landing queues nothing further.
 */
namespace NoLimits;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;

/// <summary>
/// Overflow rules for loot. A winning Shrine of Chance purchase repeats its doll drop once per
/// extra activation of the shrine item stack, keeping the original pickup's quality. Lunar
/// pickups, while the team holds more than 20 of the lunar-conversion item, spawn extra random
/// lunar pickups of the same kind per extra activation.
/// </summary>
static class LootOverflowRules
{
    /// <summary>
    /// Innermost frame of a per-thread stack; nested AddShrineStack calls each get their own frame,
    /// linked through Previous.
    /// </summary>
    [System.ThreadStatic]
    static ShrineFrame shrine;

    sealed class ShrineFrame
    {
        internal ShrineFrame Previous;
        internal UniquePickup Pickup;
    }

    /// <summary>
    /// Holds everything DollDrop needs, captured at the moment of the win because the drops run
    /// later through DeferredEffects.
    /// </summary>
    sealed class ShrineWork
    {
        internal PickupDropTable Table;
        internal Xoroshiro128Plus Rng;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal UniquePickup Original;
    }

    static bool Active => DifficultyManager.Server && Rules.Enabled(Module.Items);

    /// <summary>
    /// args[0] is the ShrineWork passed to ScheduleWorld. The table is checked again because
    /// Unity's null check also catches an object destroyed before the deferred call. Each droplet's
    /// stored velocity is rotated to a random yaw.
    /// </summary>
    static void DollDrop(object[] args, object[] locals)
    {
        ShrineWork argument = (ShrineWork)args[0];

        if (!argument.Table)
        {
            return;
        }

        UniquePickup drop = QualityCompatibility.PreserveQuality(
            argument.Original,
            argument.Table.GeneratePickup(argument.Rng));
        PickupDropletController.CreatePickupDroplet(
            new GenericPickupController.CreatePickupInfo { pickup = drop },
            argument.Position,
            Quaternion.AngleAxis(RandomSource.Unit() * 360f, Vector3.up) * argument.Velocity);
        DollExtras++;
    }

    internal static int DollExtras;

    [HarmonyPatch(typeof(ShrineChanceBehavior), nameof(ShrineChanceBehavior.AddShrineStack))]
    static class ChanceDoll
    {
        static void Prefix(out ShrineFrame __state)
        {
            __state = new ShrineFrame { Previous = shrine };
            shrine = __state;
        }

        static void Postfix(ShrineChanceBehavior __instance, Interactor __0, ShrineFrame __state)
        {
            // Pickup stays UniquePickup.none when the shrine call created no droplet; if several
            // droplets were created, the last one recorded supplies the quality that is kept.
            if (!Active || !__0 || __state.Pickup == UniquePickup.none || !__instance.chanceDollDropTable)
            {
                return;
            }

            bool win = (bool)AccessTools.Field(typeof(ShrineChanceBehavior), "chanceDollWin").GetValue(__instance);

            if (!win)
            {
                return;
            }

            CharacterBody body = __0.GetComponent<CharacterBody>();

            if (!body || !body.inventory)
            {
                return;
            }

            // The chance passed is 40 per effective stack of the extra-shrine item. One is
            // subtracted so the activation the shrine already paid out is not repeated.
            int activations = NativeProcOverflow.ActivationCount(
                true,
                40f * body.inventory.GetItemCountEffective(DLC2Content.Items.ExtraShrineItem),
                body.master) - 1;

            if (activations > 0)
            {
                ShrineWork work = new()
                {
                    Table = __instance.chanceDollDropTable,
                    Rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong),
                    Position = __instance.dropletOrigin.position,
                    Velocity = __instance.dropletOrigin.forward * 20f,
                    Original = __state.Pickup
                };

                DeferredEffects.ScheduleWorld(DollDrop, activations, work);
            }
        }

        static System.Exception Finalizer(System.Exception __exception, ShrineFrame __state)
        {
            // Restores the previous frame whether or not AddShrineStack threw; returning
            // __exception leaves any exception as it was.
            if (__state != null)
            {
                shrine = __state.Previous;
            }

            return __exception;
        }
    }

    [HarmonyPatch(
        typeof(PickupDropletController),
        nameof(PickupDropletController.CreatePickupDroplet),
        typeof(GenericPickupController.CreatePickupInfo),
        typeof(Vector3),
        typeof(Vector3))]
    static class CaptureShrineDrop
    {
        /// <summary>
        /// Records a pickup only while a shrine frame is open, so droplets created elsewhere are
        /// ignored.
        /// </summary>
        static void Prefix(GenericPickupController.CreatePickupInfo __0)
        {
            if (shrine != null)
            {
                shrine.Pickup = __0.pickup;
            }
        }
    }

    /// <summary>
    /// Item index of the most recent extra lunar pickup, or None when that extra was equipment.
    /// </summary>
    internal static ItemIndex LastLunarExtra = ItemIndex.None;

    /// <summary>
    /// Marker component: a droplet carrying it is an extra, and its landing must not queue more
    /// extras.
    /// </summary>
    sealed class ExtraLunarDroplet : MonoBehaviour
    {
    }

    static void QueueLunar(GenericPickupController.CreatePickupInfo info)
    {
        // Skips pickups with picker options, and any call made while an extra is being created or
        // is landing.
        if (!Active || lunarExtra || !Run.instance || info.pickerOptions != null)
        {
            return;
        }

        PickupDef vanillaPickup = PickupCatalog.GetPickupDef(info.pickup.pickupIndex);

        if (vanillaPickup == null || (vanillaPickup.itemIndex == ItemIndex.None && vanillaPickup.equipmentIndex == EquipmentIndex.None))
        {
            return;
        }

        // A pickup not flagged lunar still counts when the base item that
        // QualityCompatibility.BaseItem maps it to is in the Lunar tier.
        bool lunar = vanillaPickup.isLunar;

        if (!lunar && vanillaPickup.itemIndex != ItemIndex.None)
        {
            ItemDef lunarItem = ItemCatalog.GetItemDef(QualityCompatibility.BaseItem(vanillaPickup.itemIndex));
            lunar = lunarItem && lunarItem.tier == ItemTier.Lunar;
        }

        if (!lunar)
        {
            return;
        }

        // Counts the lunar-conversion item across every holder, whatever their team, alive state,
        // connection or control.
        int lunarLuck = Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs(DLC1Content.Items.RandomlyLunar.itemIndex)
        {
            requiresAlive = false,
            requiredTeam = null,
            requiresConnected = false,
            onlyPlayerControlledCharacters = false
        });

        // At 20 stacks or fewer nothing happens; at 21 stacks the chance passed below is 5 × 21 =
        // 105.
        if (lunarLuck <= 20)
        {
            return;
        }

        int activations = NativeProcOverflow.ActivationCount(true, 5f * lunarLuck) - 1;

        // The flag makes LunarDrop draw from the lunar equipment list when the original was
        // equipment, and from the item list otherwise.
        DeferredEffects.ScheduleWorld(LunarDrop, activations, info, vanillaPickup.equipmentIndex != EquipmentIndex.None);
    }

    static void LunarDrop(object[] args, object[] locals)
    {
        GenericPickupController.CreatePickupInfo pickupInfo = (GenericPickupController.CreatePickupInfo)args[0];
        bool equipment = (bool)args[1];
        List<PickupIndex> availableDrops = equipment
            ? Run.instance.availableLunarEquipmentDropList : Run.instance.availableLunarItemDropList;

        if (availableDrops.Count == 0)
        {
            return;
        }

        UniquePickup lunarPickup = QualityCompatibility.PreserveQuality(
            pickupInfo.pickup,
            new UniquePickup(availableDrops[RandomSource.Inclusive(0, availableDrops.Count - 1)]));

        // Set before the droplet is created so that TagExtra marks it; the finally block clears
        // the flag even if creation throws.
        lunarExtra = true;

        try
        {
            // A random horizontal direction of length 1.2. The droplet starts that far from the
            // position and is launched upward at 10 with 3.6 outward.
            Vector3 offset = Quaternion.AngleAxis(RandomSource.Unit() * 360f, Vector3.up) * Vector3.forward * 1.2f;

            pickupInfo.pickup = lunarPickup;
            pickupInfo.pickerOptions = null;
            pickupInfo.prefabOverride = null;
            PickupDropletController.CreatePickupDroplet(pickupInfo, pickupInfo.position + offset, Vector3.up * 10f + offset * 3f);
            LunarExtras++;
            PickupDef lunarDef = PickupCatalog.GetPickupDef(lunarPickup.pickupIndex);
            LastLunarExtra = lunarDef?.itemIndex ?? ItemIndex.None;
        }
        finally
        {
            lunarExtra = false;
        }
    }

    internal static int LunarExtras;

    /* Set while an extra lunar pickup is being created or an extra lunar droplet lands, so that
    extra pickups never queue further extras. */
    [System.ThreadStatic]
    static bool lunarExtra;

    /// <summary>
    /// True while a droplet is landing, so that Eulogy skips pickups LandingScope has already
    /// handled.
    /// </summary>
    [System.ThreadStatic]
    static bool dropletScope;

    [HarmonyPatch(typeof(PickupDropletController), "OnEnable")]
    static class TagExtra
    {
        static void Postfix(PickupDropletController __instance)
        {
            if (lunarExtra && !__instance.GetComponent<ExtraLunarDroplet>())
            {
                __instance.gameObject.AddComponent<ExtraLunarDroplet>();
            }
        }
    }

    [HarmonyPatch(typeof(PickupDropletController), "CreatePickup")]
    static class LandingScope
    {
        static void Prefix(PickupDropletController __instance, out byte __state)
        {
            // Bit 1 holds the previous lunarExtra and bit 2 the previous dropletScope, so the
            // Finalizer can restore both after nested landings.
            __state = (byte)((lunarExtra ? 1 : 0) | (dropletScope ? 2 : 0));
            dropletScope = true;
            lunarExtra |= __instance.GetComponent<ExtraLunarDroplet>();
            GenericPickupController.CreatePickupInfo info = (GenericPickupController.CreatePickupInfo)AccessTools.Field(
                typeof(PickupDropletController), "createPickupInfo").GetValue(__instance);
            info.position = __instance.transform.position;              // the droplet's landing position
            // Runs before the pickup exists. A tagged droplet has already set lunarExtra, so
            // QueueLunar returns at once for it.
            QueueLunar(info);
        }

        static System.Exception Finalizer(System.Exception __exception, byte __state)
        {
            lunarExtra = (__state & 1) != 0;
            dropletScope = (__state & 2) != 0;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GenericPickupController), nameof(GenericPickupController.CreatePickup))]
    static class Eulogy
    {
        static void Postfix(GenericPickupController.CreatePickupInfo __0)
        {
            if (!dropletScope)
            {
                QueueLunar(__0);                                        // pickups created outside a droplet landing
            }
        }
    }
}
