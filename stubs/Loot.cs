// Stand-in for the game (namespace RoR2): pickups and their catalog, drop tables, pickup droplets that
// land on a later frame, chests (plain, option and roulette), the delusion choice and the chance shrine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public readonly struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public bool isLunar;
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> defs = new List<PickupDef>();
        internal static void Add(ItemDef item) => defs.Add(new PickupDef { pickupIndex = new PickupIndex(defs.Count), itemIndex = item.itemIndex, isLunar = item.tier == ItemTier.Lunar });
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < defs.Count ? defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => defs.Find(d => d.itemIndex == itemIndex)?.pickupIndex ?? PickupIndex.none;
    }

    public readonly struct UniquePickup : IEquatable<UniquePickup>
    {
        public readonly PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public UniquePickup WithPickupIndex(PickupIndex index) => new UniquePickup(index);
        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex;
        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);
        public override int GetHashCode() => pickupIndex.GetHashCode();
        public static bool operator ==(UniquePickup a, UniquePickup b) => a.Equals(b);
        public static bool operator !=(UniquePickup a, UniquePickup b) => !a.Equals(b);
    }

    /// <summary>Draws one of its pickups, each equally likely.</summary>
    public class PickupDropTable : ScriptableObject
    {
        public PickupIndex[] pickups = new PickupIndex[0];
        /// <summary>
        /// The entries here carry no weights, unlike the game's basic drop tables, which first pick
        /// a tier by its weight and then an item within that tier.
        /// </summary>
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => pickups.Length == 0 ? UniquePickup.none : new UniquePickup(pickups[rng.RangeInt(0, pickups.Length)]);
    }

    public class Interactor : MonoBehaviour { }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public UniquePickup[] pickerOptions;
            public GameObject prefabOverride;
        }

        public static readonly List<GenericPickupController> instancesList = new List<GenericPickupController>();
        public UniquePickup pickup;
        public UniquePickup[] pickerOptions;

        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericPickupController CreatePickup(CreatePickupInfo createPickupInfo)
        {
            var pickupObject = new GameObject("GenericPickup");
            pickupObject.transform.position = createPickupInfo.position;
            GenericPickupController controller = pickupObject.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            controller.pickerOptions = createPickupInfo.pickerOptions;
            return controller;
        }
    }

    /// <summary>A pickup in flight; it lands on a later frame and becomes a pickup there.</summary>
    public class PickupDropletController : MonoBehaviour
    {
        public static readonly List<PickupDropletController> instancesList = new List<PickupDropletController>();
        public Vector3 velocity;
        private GenericPickupController.CreatePickupInfo createPickupInfo;
        private int landingFrame;

        private void Awake() { instancesList.Add(this); landingFrame = Time.frameCount + 1; }
        private void OnEnable() { }
        private void OnDestroy() => instancesList.Remove(this);
        public GenericPickupController.CreatePickupInfo pickupInfo => createPickupInfo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            PickupDropletController controller = droplet.AddComponent<PickupDropletController>();
            pickupInfo.position = position;
            controller.createPickupInfo = pickupInfo;
            controller.velocity = velocity;
        }

        /// <summary>
        /// The stored velocity is never applied here. The droplet stays where it was spawned and
        /// becomes a pickup on the next frame, unlike the game, where it flies under physics and
        /// creates its pickup when it hits the ground.
        /// </summary>
        private void FixedUpdate()
        {
            if (Time.frameCount < landingFrame) return;
            CreatePickup();
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreatePickup()
        {
            createPickupInfo.position = transform.position;
            GenericPickupController.CreatePickup(createPickupInfo);
        }
    }

    public class ChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        /// <summary>Sends the item straight to the opener as an orb instead of dropping it.</summary>
        public bool dropAsOrb;
        public float dropUpVelocityStrength = 20f, dropForwardVelocityStrength = 2f;
        public int dropCount = 1;
        public UniquePickup currentPickup;
        private Xoroshiro128Plus rng;
        private Interactor opener;

        private void Awake()
        {
            rng = Xoroshiro128Plus.ForTreasure();
            Roll();
        }

        public void Roll() => currentPickup = dropTable ? dropTable.GeneratePickup(rng) : UniquePickup.none;

        public void Open(Interactor activator)
        {
            opener = activator;
            ItemDrop();
        }

        public void ItemDrop()
        {
            if (dropAsOrb) BaseItemOrbSpawn();
            else BaseItemDrop();
        }

        /// <summary>Drops dropCount pickups fanned out around the chest: the current one, then a fresh roll each.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BaseItemDrop()
        {
            if (currentPickup.pickupIndex == PickupIndex.none || dropCount < 1) return;
            Vector3 velocity = Vector3.up * dropUpVelocityStrength + transform.forward * dropForwardVelocityStrength;
            Quaternion step = Quaternion.AngleAxis(360f / dropCount, Vector3.up);
            for (int i = 0; i < dropCount; i++)
            {
                if (i > 0) Roll();
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = currentPickup }, transform.position + Vector3.up * 1.5f, velocity);
                velocity = step * velocity;
            }
            currentPickup = UniquePickup.none;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BaseItemOrbSpawn()
        {
            CharacterBody body = opener ? opener.GetComponent<CharacterBody>() : null;
            PickupDef def = PickupCatalog.GetPickupDef(currentPickup.pickupIndex);
            if (body && body.inventory && def != null) body.inventory.GiveItem(ItemCatalog.GetItemDef(def.itemIndex));
            currentPickup = UniquePickup.none;
        }

        /// <summary>Drops the delusion item when the opener chose it correctly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DelusionItemDrop(DelusionChestController delusionChestController)
        {
            if (!delusionChestController.isDelusionSelected || !delusionChestController.IsSelectedCorrectly()) return;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = delusionChestController.delusionPickup },
                transform.position + Vector3.up * 1.5f, Vector3.up * dropUpVelocityStrength);
        }
    }

    public class DelusionChestController : MonoBehaviour
    {
        public bool isDelusionSelected;
        public UniquePickup delusionPickup, selectedPickup;
        public void Select(UniquePickup choice) { selectedPickup = choice; isDelusionSelected = true; }
        public bool IsSelectedCorrectly() => isDelusionSelected && selectedPickup == delusionPickup;
    }

    /// <summary>A chest whose single droplet offers a choice among several generated pickups.</summary>
    public class OptionChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public int numOptions = 3;
        public float dropUpVelocityStrength = 20f, dropForwardVelocityStrength = 2f;
        private List<UniquePickup> generatedPickups;
        private Xoroshiro128Plus rng;

        private void Awake()
        {
            rng = Xoroshiro128Plus.ForTreasure();
            Roll();
        }

        public void Roll()
        {
            generatedPickups = new List<UniquePickup>();
            for (int i = 0; i < numOptions && dropTable; i++) generatedPickups.Add(dropTable.GeneratePickup(rng));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemDrop()
        {
            if (generatedPickups == null || generatedPickups.Count == 0) return;
            PickupDropletController.CreatePickupDroplet(
                new GenericPickupController.CreatePickupInfo { pickup = generatedPickups[0], pickerOptions = generatedPickups.ToArray() },
                transform.position + Vector3.up * 1.5f, Vector3.up * dropUpVelocityStrength + transform.forward * dropForwardVelocityStrength);
            generatedPickups.Clear();
        }
    }

    /// <summary>A chest that cycles its drop table and ejects the entry it stops on.</summary>
    public class RouletteChestController : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public Transform ejectionTransform;
        public int dropCount = 1;
        private Xoroshiro128Plus rng;

        private void Awake()
        {
            rng = Xoroshiro128Plus.ForTreasure();
            ejectionTransform = new GameObject(name + " Ejection").transform;
            ejectionTransform.position = transform.position + Vector3.up;
        }

        /// <summary>
        /// This stub draws once and ejects at once on Open, with no cycling, unlike the game's
        /// roulette chest, which cycles its entries over time before ejecting the one it stops on.
        /// </summary>
        public void Open() => EjectPickupServer(dropTable.GeneratePickup(rng));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EjectPickupServer(UniquePickup pickup)
        {
            if (pickup == UniquePickup.none) return;
            for (int i = 0; i < dropCount; i++)
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup },
                    ejectionTransform.position, ejectionTransform.forward * 10f + Vector3.up * 10f);
        }
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable, chanceDollDropTable;
        public Transform dropletOrigin;
        public float failureChance = 0.45f;
        private bool chanceDollWin;
        private Xoroshiro128Plus rng;

        private void Awake()
        {
            rng = Xoroshiro128Plus.ForTreasure();
            dropletOrigin = transform;
        }

        /// <summary>A purchase: on a win it drops an item, from the doll's table when the doll item rolls.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddShrineStack(Interactor activator)
        {
            chanceDollWin = false;
            // A purchase here never raises the cost or closes the shrine, unlike the game, where
            // each win raises the shrine's cost and the shrine shuts after its last allowed win.
            if (rng.nextNormalizedFloat < failureChance) return;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            int dolls = body && body.inventory ? body.inventory.GetItemCountEffective(DLC2Content.Items.ExtraShrineItem) : 0;
            PickupDropTable table = dropTable;
            if (dolls > 0 && chanceDollDropTable && Util.CheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(40f * dolls), body.master))
            {
                chanceDollWin = true;
                table = chanceDollDropTable;
            }
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = table.GeneratePickup(rng) }, dropletOrigin.position, dropletOrigin.forward * 20f);
        }
    }
}
