// Stand-in for the item quality plugin (GUID com.Gorakh.ItemQualities), a soft dependency of the mod:
// only what the mod reads by reflection. A few frames after it loads, its catalog makes one variant
// of every item for each quality tier and becomes available; it also has two quality chest cards.
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace ItemQualities
{
    public enum QualityTier { None = -1, Uncommon, Rare, Epic, Legendary, Count }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.2.0")]
    public sealed class ItemQualitiesPlugin : BaseUnityPlugin
    {
        private void Awake() => StartCoroutine(QualityCatalog.Build());
    }

    public static class QualityCatalog
    {
        public static ResourceAvailability Availability;
        // Per base item, its variant of each tier; per variant, its base item and tier.
        private static readonly Dictionary<ItemIndex, ItemIndex[]> variants = new Dictionary<ItemIndex, ItemIndex[]>();
        private static readonly Dictionary<ItemIndex, (ItemIndex baseItem, QualityTier tier)> origins = new Dictionary<ItemIndex, (ItemIndex, QualityTier)>();

        internal static IEnumerator Build()
        {
            yield return null;
            yield return null;
            int count = ItemCatalog.itemCount;
            for (int i = 0; i < count; i++)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                if (item.hidden || item.tier == ItemTier.NoTier) continue;
                var tiers = new ItemIndex[(int)QualityTier.Count];
                for (QualityTier tier = 0; tier < QualityTier.Count; tier++)
                {
                    tiers[(int)tier] = ItemCatalog.Register(item.name + tier, item.tier).itemIndex;
                    origins[tiers[(int)tier]] = (item.itemIndex, tier);
                }
                variants[item.itemIndex] = tiers;
            }
            ItemQualitiesContent.SpawnCards.Build();
            Availability.MakeAvailable();
        }

        /// <summary>The item's variant of a tier; QualityTier.None gives the base item.</summary>
        public static ItemIndex GetItemIndexOfQuality(ItemIndex itemIndex, QualityTier qualityTier)
        {
            ItemIndex baseItem = origins.TryGetValue(itemIndex, out var origin) ? origin.baseItem : itemIndex;
            if (qualityTier == QualityTier.None) return baseItem;
            return variants.TryGetValue(baseItem, out ItemIndex[] tiers) ? tiers[(int)qualityTier] : ItemIndex.None;
        }

        public static QualityTier GetQualityTier(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null && origins.TryGetValue(def.itemIndex, out var origin) ? origin.tier : QualityTier.None;
        }

        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickupIndex, QualityTier qualityTier)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return pickupIndex;
            ItemIndex variant = GetItemIndexOfQuality(def.itemIndex, qualityTier);
            return variant == ItemIndex.None ? pickupIndex : PickupCatalog.FindPickupIndex(variant);
        }
    }

    public static class ItemQualitiesContent
    {
        public static class SpawnCards
        {
            public static InteractableSpawnCard QualityChest1, QualityChest2;

            internal static void Build()
            {
                QualityChest1 = Chest("iscQualityChest1", 20);
                QualityChest2 = Chest("iscQualityChest2", 40);
            }

            private static InteractableSpawnCard Chest(string name, int cost)
            {
                var prefab = new GameObject(name.Substring(3), true);
                prefab.AddComponent<ChestBehavior>();
                var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
                card.name = name;
                card.prefab = prefab;
                card.directorCreditCost = cost;
                return card;
            }
        }
    }
}
