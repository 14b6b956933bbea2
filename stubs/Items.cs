// Stand-in for the game (namespaces RoR2 and RoR2.Items): item behaviours that a body holds while it
// has the item, each reading its count from its stack field, and the other item mechanics the mod
// patches (orbiting projectiles, nearby-body capacity, icicles, titans, the holdout zone's focus).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Items
{
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int stack;

        private static readonly (ItemDef item, Type behavior)[] behaviors =
        {
            (DLC3Content.Items.ShockDamageAura, typeof(DroneShockDamageBodyBehavior)),
            (RoR2Content.Items.Mushroom, typeof(MushroomBodyBehavior)),
            (DLC4Content.Items.LowHealthOrbSpawner, typeof(LowHealthOrbSpawnerBehavior)),
            (DLC2Content.Items.OnLevelUpFreeUnlock, typeof(OnLevelUpFreeUnlockBehavior))
        };

        /// <summary>Adds, updates or removes each behaviour to match the body's item counts.</summary>
        public static void UpdateBodyItemBehaviorStacks(CharacterBody body)
        {
            foreach ((ItemDef item, Type type) in behaviors)
            {
                int count = body.inventory ? body.inventory.GetItemCountEffective(item) : 0;
                var behavior = (BaseItemBodyBehavior)body.gameObject.GetComponent(type);
                if (count <= 0) { if (behavior) Destroy(behavior); continue; }
                if (!behavior)
                {
                    behavior = (BaseItemBodyBehavior)body.gameObject.AddComponent(type);
                    behavior.body = body;
                }
                behavior.stack = count;
            }
        }
    }

    public class DroneShockDamageBodyBehavior : BaseItemBodyBehavior
    {
        /// <summary>Seconds the shock aura lasts.</summary>
        public float duration { [MethodImpl(MethodImplOptions.NoInlining)] get => 5f + 10f / stack; }
    }

    public class MushroomBodyBehavior : BaseItemBodyBehavior
    {
        private HealingWard mushroomHealingWard;

        private void FixedUpdate()
        {
            if (!mushroomHealingWard) mushroomHealingWard = gameObject.AddComponent<HealingWard>();
            // This stub keeps the ward up and resizes it every tick whether or not the body moves,
            // unlike the game, where Bustling Fungus raises its healing ward only after the body
            // has stood still for a moment.
            mushroomHealingWard.Networkradius = body.radius + 1.5f * stack;
        }
    }

    /// <summary>At low health, may restore the body by consuming the item, then cools down.</summary>
    public class LowHealthOrbSpawnerBehavior : BaseItemBodyBehavior
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetRollChanceNormalized() => Util.ConvertAmplificationPercentageIntoReductionPercentage(10f * stack) / 100f;

        private void FixedUpdate()
        {
            if (body.healthComponent.combinedHealthFraction >= 0.25f || body.HasBuff(DLC4Content.Buffs.LowHealthOrbSpawnerCooldown)) return;
            if (Util.CheckRoll(100f * GetRollChanceNormalized(), body.master)) ProcessRestoration();
            else body.AddTimedBuff(DLC4Content.Buffs.LowHealthOrbSpawnerCooldown, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessRestoration()
        {
            body.healthComponent.health = Math.Min(body.healthComponent.fullHealth, body.healthComponent.health + body.healthComponent.fullHealth * (0.25f + 0.25f * stack));
            var transformation = new ItemTransformation { originalItem = DLC4Content.Items.LowHealthOrbSpawner, newItem = DLC4Content.Items.LowHealthOrbSpawnerConsumed };
            transformation.maxToTransform = int.MaxValue;
            transformation.TryTransform(body.inventory);
            body.AddTimedBuff(DLC4Content.Buffs.LowHealthOrbSpawnerCooldown, 30f);
        }
    }

    /// <summary>The bond item: a free chest purchase on each level gained, until it expires some levels later.</summary>
    public class OnLevelUpFreeUnlockBehavior : BaseItemBodyBehavior
    {
        private float lastLevel, startLevel;

        private void Start() { lastLevel = startLevel = body.level; }

        private void FixedUpdate()
        {
            if (body.level <= lastLevel) return;
            lastLevel = body.level;
            body.AddFreeChestBuff();
            LevelThresholdCheck();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LevelThresholdCheck()
        {
            if (body.level >= startLevel + 5f * stack) body.inventory.RemoveItem(DLC2Content.Items.OnLevelUpFreeUnlock, stack);
        }
    }
}

namespace RoR2
{
    public class HealingWard : MonoBehaviour { public float Networkradius; }

    public class LunarSunBehavior : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetMaxProjectiles(Inventory inventory) => 2 + inventory.GetItemCountEffective(DLC1Content.Items.LunarSun);
    }

    public class AttackSpeedPerNearbyCollider : MonoBehaviour
    {
        private int maxCharacterCount;
        public int capacity => maxCharacterCount;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateValues(int itemCount) => maxCharacterCount = 1 + 2 * itemCount;
    }

    public class IcicleAuraController : MonoBehaviour
    {
        public GameObject owner;
        public int baseIcicleMax = 6, icicleMaxPerStack = 3;
        public int maxIcicleCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
                int count = body && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.Icicle) : 1;
                return baseIcicleMax + icicleMaxPerStack * (count - 1);
            }
        }
    }

    public static class GoldTitanManager
    {
        /// <summary>The strength of the titans the last channel raised.</summary>
        public static float channeledStrength;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryStartChannelingTitansServer(int itemCount)
        {
            if (itemCount <= 0) return false;
            channeledStrength = Mathf.Pow(itemCount, 0.5f);
            return true;
        }
    }

    public class HoldoutZoneController : MonoBehaviour
    {
        public float chargeRate = 1f;
        public int focusConvergenceCount;
        private FocusConvergenceController focus;

        private void Awake() => focus = new FocusConvergenceController { zone = this };
        private void FixedUpdate() => focus.DoUpdate();

        /// <summary>Focus items speed the charge, up to a cap on how many count.</summary>
        private class FocusConvergenceController
        {
            internal HoldoutZoneController zone;
            private static readonly int cap = 3;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void DoUpdate() => zone.chargeRate = 1f + 0.3f * Math.Min(zone.focusConvergenceCount, cap);
        }
    }
}
