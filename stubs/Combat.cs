// Stand-in for the game (namespaces RoR2, RoR2.Orbs): characters and their masters, inventories,
// stats, damage, on-hit and on-kill item effects, stuns, damage over time and kill rewards. The methods
// the mod patches keep the IL shapes their transpilers look for (see the README's Stand-ins section); the
// rest is as plain as it can be.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Orbs;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : ulong
    {
        Generic = 0, BypassArmor = 1, BypassBlock = 2, VoidDeath = 4, BypassOneShotProtection = 8, BleedOnHit = 16
    }

    public struct ProcChainMask
    {
        public uint mask;
        /// <summary>Bits of the proc types that mods reserve.</summary>
        public ulong moddedMask;
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage, procCoefficient = 1f;
        public bool crit;
        public DamageType damageType;
        public ProcChainMask procChainMask;
        public Vector3 position;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex = TeamIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim.body;
            victimTeamIndex = victimBody.teamComponent.teamIndex;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (!attackerBody) return;
            attackerMaster = attackerBody.master;
            attackerTeamIndex = attackerBody.teamComponent.teamIndex;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private int[] itemStacks = new int[ItemCatalog.itemCount];
        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;
        public int GetItemCountEffective(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemStacks.Length ? itemStacks[(int)itemIndex] : 0;

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            int index = (int)itemDef.itemIndex;
            if (index >= itemStacks.Length) Array.Resize(ref itemStacks, ItemCatalog.itemCount);
            itemStacks[index] = (int)Math.Min(int.MaxValue, Math.Max(0L, (long)itemStacks[index] + count));
            onInventoryChanged?.Invoke();
        }

        public void RemoveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef, -count);

        /// <summary>The equipment cooldown factor of fuel cells, the autocast gesture and recharge boosts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateEquipmentCooldownScale()
        {
            int fuel = GetItemCountEffective(RoR2Content.Items.EquipmentMagazine);
            int gesture = GetItemCountEffective(RoR2Content.Items.AutoCastEquipment);
            int boost = GetItemCountEffective(RoR2Content.Items.BoostEquipmentRecharge);
            return Mathf.Pow(0.85f, fuel) * Mathf.Pow(0.5f, gesture) * Mathf.Pow(0.9f, boost);
        }
    }

    /// <summary>Moves copies of one item into another, up to maxToTransform of them.</summary>
    public class ItemTransformation
    {
        public ItemDef originalItem, newItem;
        public int maxToTransform { get; set; } = 1;
        public int TryTransform(Inventory inventory)
        {
            int moved = Math.Min(inventory.GetItemCountEffective(originalItem), maxToTransform);
            if (moved <= 0) return 0;
            inventory.RemoveItem(originalItem, moved);
            inventory.GiveItem(newItem, moved);
            return moved;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => instancesList;
        // The bond item: how many copies count, and the experience bonus they give on money.
        private static readonly uint maxStacks = 3;
        private static readonly float stackingBonus = 0.04f, baseBonus = 0.08f;
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool playerControlled;
        public uint money;
        private CharacterBody body;
        public Inventory inventory { get; private set; }

        private void Awake()
        {
            instancesList.Add(this);
            inventory = GetComponent<Inventory>() ?? gameObject.AddComponent<Inventory>();
            inventory.onInventoryChanged += () => { if (body) body.OnInventoryChanged(); };
        }

        private void OnDestroy() => instancesList.Remove(this);

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position)
        {
            GameObject bodyObject = Instantiate(bodyPrefab);
            bodyObject.transform.position = position;
            body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            if (TeamManager.instance) body.level = teamIndex == TeamIndex.Player ? TeamManager.instance.GetTeamLevel(teamIndex) : Run.instance ? Run.instance.ambientLevelFloor : 1;
            body.OnInventoryChanged();
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        public void GiveMoney(uint amount) => money = (uint)Math.Min(uint.MaxValue, (ulong)money + amount);

        /// <summary>Money that also brings the bond item's experience bonus.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveMoneyWithOnLevelUpFreeUnlock(uint amount)
        {
            GiveMoney(amount);
            int bond = inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock);
            if (bond <= 0 || !TeamManager.instance) return;
            uint stacks = Math.Min((uint)bond, maxStacks);
            float factor = baseBonus + stackingBonus * (stacks - 1);
            TeamManager.instance.GiveTeamExperience(teamIndex, (ulong)(amount * (double)factor));
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, ImmuneToExecutes = 1, ImmuneToVoidDeath = 2 }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instancesList;
        /// <summary>Raised inside RecalculateStats, after the items, for the stat-coefficient hook.</summary>
        public static event Action<CharacterBody> onRecalculateStats;
        private static readonly float minCooldownCoefficient = 0.25f;

        public bool isChampion, isElite, isBoss;
        public BodyFlags bodyFlags;
        public float baseMaxHealth = 100f, baseMoveSpeed = 7f, baseDamage = 12f, baseCrit = 1f, radius = 1f;
        public float maxHealth, moveSpeed, damage, crit, attackSpeed, bleedChance, skillCooldownScale = 1f, utilityCooldownScale = 1f, equipmentCooldownScale = 1f;
        public float level = 1f;
        public CharacterMaster master;
        private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        private readonly List<(BuffDef buff, float expires)> timedBuffs = new List<(BuffDef, float)>();
        public bool statsDirty = true;

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public Inventory inventory => master ? master.inventory : null;
        public Vector3 corePosition => transform.position;
        public float critMultiplier { [MethodImpl(MethodImplOptions.NoInlining)] get => 2f; }

        /// <summary>Elites below this health fraction are executed by the attacker's guillotines.</summary>
        public float executeEliteHealthFraction
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => inventory ? Util.ConvertAmplificationPercentageIntoReductionPercentage(13f * inventory.GetItemCountEffective(RoR2Content.Items.ExecuteLowHealthElite)) / 100f : 0f;
        }

        private void Awake()
        {
            instancesList.Add(this);
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>() ?? gameObject.AddComponent<TeamComponent>();
            healthComponent.body = this;
        }

        private void OnDestroy() => instancesList.Remove(this);

        private void FixedUpdate()
        {
            foreach ((BuffDef buff, float expires) timed in timedBuffs.ToArray())
                if (timed.expires <= Time.time) { timedBuffs.Remove(timed); RemoveBuff(timed.buff); }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        internal void OnInventoryChanged()
        {
            MarkAllStatsDirty();
            healthComponent.itemCounts = new HealthComponent.ItemCounts(inventory);
            RoR2.Items.BaseItemBodyBehavior.UpdateBodyItemBehaviorStacks(this);
        }

        internal void OnLevelUp(uint newLevel) { level = newLevel; MarkAllStatsDirty(); }

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef, out int count) ? count : 0;
        public void AddBuff(BuffDef buffDef) { buffs[buffDef] = GetBuffCount(buffDef) + 1; MarkAllStatsDirty(); }
        public void RemoveBuff(BuffDef buffDef) => RemoveBuffInternal(buffDef);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddBuff(buffDef);
            timedBuffs.Add((buffDef, Time.time + duration));
        }

        /// <summary>Seconds until the last timed stack of a buff runs out.</summary>
        public float GetTimedBuffRemaining(BuffDef buffDef)
        {
            float end = Time.time;
            foreach ((BuffDef buff, float expires) timed in timedBuffs) if (timed.buff == buffDef && timed.expires > end) end = timed.expires;
            return end - Time.time;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveBuffInternal(BuffDef buffDef)
        {
            int count = GetBuffCount(buffDef);
            if (count <= 0) return;
            buffs[buffDef] = count - 1;
            MarkAllStatsDirty();
            if (buffDef != RoR2Content.Buffs.MedkitHeal || !inventory) return;
            // When the medkit's delay ends it heals a flat amount and a share of maximum health.
            int medkit = inventory.GetItemCountEffective(RoR2Content.Items.Medkit);
            float heal = 20f + 0.05f * medkit * maxHealth;
            healthComponent.Heal(heal);
        }

        /// <summary>One free chest purchase per level gained with the bond item, at most three held.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFreeChestBuff()
        {
            if (GetBuffCount(RoR2Content.Buffs.FreeUnlocks) < 3) AddBuff(RoR2Content.Buffs.FreeUnlocks);
        }

        /// <summary>
        /// Only level, a few items and the cloak speed buff feed the stats here. Armor,
        /// regeneration, shields and most items are left out, unlike the game, which computes them
        /// all in this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            Inventory items = inventory;
            if (!items) return;
            int syringe = items.GetItemCountEffective(RoR2Content.Items.Syringe);
            int hoof = items.GetItemCountEffective(RoR2Content.Items.Hoof);
            int critGlasses = items.GetItemCountEffective(RoR2Content.Items.CritGlasses);
            int attackSpeedOnCrit = items.GetItemCountEffective(RoR2Content.Items.AttackSpeedOnCrit);
            int healOnCrit = items.GetItemCountEffective(RoR2Content.Items.HealOnCrit);
            int bleedOnCrit = items.GetItemCountEffective(RoR2Content.Items.BleedOnHitAndExplode);
            int bleedOnHit = items.GetItemCountEffective(RoR2Content.Items.BleedOnHit);
            int alienHead = items.GetItemCountEffective(RoR2Content.Items.AlienHead);
            int halfCooldowns = items.GetItemCountEffective(RoR2Content.Items.HalfAttackSpeedHalfCooldowns);
            int utilityMagazine = items.GetItemCountEffective(RoR2Content.Items.UtilitySkillMagazine);
            int magazineVoid = items.GetItemCountEffective(DLC1Content.Items.EquipmentMagazineVoid);
            float levelBonus = level - 1f;
            maxHealth = baseMaxHealth * (1f + 0.3f * levelBonus);
            damage = baseDamage * (1f + 0.2f * levelBonus);
            // Hooves scale speed by the square root of 1 + 0.28 per hoof, about 1.13 with one
            // hoof, unlike the game, where each hoof adds 14% of base speed.
            moveSpeed = baseMoveSpeed * Mathf.Pow(1f + 0.28f * hoof, 0.5f);
            if (HasBuff(RoR2Content.Buffs.CloakSpeed)) moveSpeed *= 1.4f;
            float attackSpeedBonus = 1f + 0.15f * syringe;
            attackSpeed = attackSpeedBonus;
            crit = baseCrit + 10f * critGlasses;
            if (attackSpeedOnCrit > 0) crit += 5f;
            if (healOnCrit > 0) crit += 5f;
            if (bleedOnCrit > 0) crit += 5f;
            bleedChance = 10f * bleedOnHit;
            float cooldown = 1f;
            for (int i = 0; i < alienHead; i++) cooldown *= 0.75f;
            for (int i = 0; i < halfCooldowns; i++) cooldown *= 0.5f;
            attackSpeed /= 1f + halfCooldowns;
            skillCooldownScale = Mathf.Clamp(cooldown, minCooldownCoefficient, 1f);
            utilityCooldownScale = skillCooldownScale;
            if (utilityMagazine > 0) utilityCooldownScale *= 2f / 3f;
            equipmentCooldownScale = items.CalculateEquipmentCooldownScale();
            if (magazineVoid > 0) skillCooldownScale *= 0.67f;
            onRecalculateStats?.Invoke(this);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        /// <summary>Item counts cached from the inventory when it changes.</summary>
        public struct ItemCounts
        {
            public int armorPlate, medkit, repeatHeal, goldOnHurt;
            public ItemCounts(Inventory inventory)
            {
                goldOnHurt = inventory ? inventory.GetItemCountEffective(DLC1Content.Items.GoldOnHurt) : 0;
                armorPlate = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.ArmorPlate) : 0;
                medkit = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.Medkit) : 0;
                repeatHeal = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.RepeatHeal) : 0;
            }
        }

        /// <summary>Corpsebloom: heals are stored and restored at a share of full health per second.</summary>
        private sealed class RepeatHealComponent : MonoBehaviour
        {
            internal HealthComponent healthComponent;
            internal float reserve;
            private CharacterBody body;
            private float healthFractionToRestorePerSecond = 0.1f;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RecalculateStats()
            {
                body = healthComponent.body;
                healthFractionToRestorePerSecond = 0.1f / Math.Max(1, body.inventory.GetItemCountEffective(RoR2Content.Items.RepeatHeal));
            }

            internal float RestoredPerSecond => healthFractionToRestorePerSecond * healthComponent.fullHealth;

            private void FixedUpdate()
            {
                float amount = Math.Min(reserve, RestoredPerSecond * Time.fixedDeltaTime);
                reserve -= amount;
                healthComponent.health = Math.Min(healthComponent.fullHealth, healthComponent.health + amount);
            }
        }

        public ItemCounts itemCounts;
        public CharacterBody body;
        public float health;
        public bool godMode;
        public float bearVoidReadyAt;
        private bool died;
        private RepeatHealComponent repeatHeal;

        public bool alive => health > 0f;
        public float fullHealth => body.maxHealth;
        public float combinedHealthFraction => fullHealth > 0f ? health / fullHealth : 0f;
        /// <summary>Corpsebloom's restore rate in health per second, 0 without the item.</summary>
        public float repeatHealPerSecond => repeatHeal ? repeatHeal.RestoredPerSecond : 0f;

        /// <summary>
        /// Heal here takes only the amount and returns nothing, unlike the game's Heal, which also
        /// takes a proc chain mask and a regeneration flag and returns the amount healed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heal(float amount)
        {
            if (!alive || amount <= 0f) return;
            if (itemCounts.repeatHeal > 0)
            {
                if (!repeatHeal) { repeatHeal = gameObject.AddComponent<RepeatHealComponent>(); repeatHeal.healthComponent = this; }
                repeatHeal.RecalculateStats();
                repeatHeal.reserve += amount;
                return;
            }
            health = Math.Min(fullHealth, health + amount);
        }

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        /// <summary>
        /// Damage here is changed only by crits, the death mark, armor plates and the void bear.
        /// There is no armor stat, shield, barrier or one-shot protection, unlike the game, so the
        /// BypassOneShotProtection flag has no effect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || godMode) return;
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            CharacterMaster attackerMaster = attacker ? attacker.master : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit && attacker) damage *= attacker.critMultiplier;
            if (body.HasBuff(RoR2Content.Buffs.DeathMark)) damage *= 1.5f;
            if ((damageInfo.damageType & DamageType.BypassArmor) == 0 && itemCounts.armorPlate > 0)
                damage = Mathf.Max(1f, damage - 5f * itemCounts.armorPlate);
            int bearVoid = body.inventory ? body.inventory.GetItemCountEffective(DLC1Content.Items.BearVoid) : 0;
            if (bearVoid > 0 && (damageInfo.damageType & DamageType.BypassBlock) == 0 && Time.time >= bearVoidReadyAt)
            {
                // The void bear blocks the hit, then recharges.
                damage = 0f;
                body.AddTimedBuff(RoR2Content.Buffs.BearVoidCooldown, 15f * Mathf.Pow(0.9f, bearVoid));
                bearVoidReadyAt = Time.time + 15f * Mathf.Pow(0.9f, bearVoid);
            }
            bool executed = false;
            if (attacker && attacker.inventory)
            {
                int lens = attacker.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid);
                if (lens > 0 && LocalCheckRoll(0.5f * lens * damageInfo.procCoefficient, attackerMaster)) executed = true;
            }
            if (itemCounts.goldOnHurt > 0 && damage > 0f && body.master) body.master.GiveMoney((uint)(3 + 3 * itemCounts.goldOnHurt));
            health = Math.Max(0f, health - damage);
            if (alive && body.isElite && attacker && combinedHealthFraction < attacker.executeEliteHealthFraction) executed = true;
            if ((damageInfo.damageType & DamageType.VoidDeath) != 0 && (body.bodyFlags & CharacterBody.BodyFlags.ImmuneToVoidDeath) == 0) health = 0f;
            var report = new DamageReport(damageInfo, this);
            if (executed && alive && (body.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) == 0)
            {
                float healthLost = health;
                health = 0f;
                GlobalEventManager.ServerCharacterExecuted(report, healthLost);
            }
            if (damageInfo.procCoefficient > 0f && attacker) GlobalEventManager.instance.ProcessHitEnemy(damageInfo, gameObject);
            SetStateOnHurt stun = GetComponent<SetStateOnHurt>();
            if (stun && alive) stun.OnTakeDamageServer(report);
            if (!alive) Die(report);

            static bool LocalCheckRoll(float chance, CharacterMaster master) => Util.CheckRoll(chance, master);
        }

        private void Die(DamageReport report)
        {
            if (died) return;
            died = true;
            GlobalEventManager.instance.OnCharacterDeath(report);
            DeathRewards rewards = GetComponent<DeathRewards>();
            if (rewards) rewards.OnKilledServer(report);
            if (body.master && !body.master.playerControlled) Destroy(body.master.gameObject);
            Destroy(gameObject);
        }
    }

    public class HurtBox : MonoBehaviour { }

    public class SetStateOnHurt : MonoBehaviour
    {
        public float stunnedUntil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            CharacterMaster master = damageReport.attackerMaster;
            if (!master || !master.inventory) return;
            int stunGrenades = master.inventory.GetItemCountEffective(RoR2Content.Items.StunChanceOnHit);
            int censers = master.inventory.GetItemCountEffective(DLC4Content.Items.VileCenser);
            float chance = 5f * stunGrenades;
            if (censers > 0) chance += 25f * (1f - Mathf.Clamp01(damageReport.victim.combinedHealthFraction));
            chance *= damageReport.damageInfo.procCoefficient;
            if (chance > 0f && Util.CheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(chance), master)) SetStun(2f);
        }

        /// <summary>
        /// A stun only records its end time, and nothing here reads it to stop the body acting,
        /// unlike the game, where a stun puts the body into a stunned state.
        /// </summary>
        public void SetStun(float duration) => stunnedUntil = Math.Max(stunnedUntil, Time.time + duration);
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint baseGoldReward = 10, expReward = 8;
        public uint goldReward { [MethodImpl(MethodImplOptions.NoInlining)] get => baseGoldReward; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnKilledServer(DamageReport damageReport)
        {
            CharacterBody attacker = damageReport.attackerBody;
            if (!attacker || !TeamManager.instance) return;
            uint gold = goldReward;
            TeamManager.instance.GiveTeamMoney(damageReport.attackerTeamIndex, gold, true);
            ExperienceManager.instance.AwardExperience(transform.position, attacker, expReward);
        }
    }

    /// <summary>
    /// Damage over time is only recorded as stacks, and nothing here ticks damage or expires a
    /// stack, unlike the game, where bleed and burn hurt the victim until they run out. InflictDot
    /// also ignores maxStacksFromAttacker, which the game uses to cap one attacker's stacks.
    /// </summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn }
        public struct DotStack { public DotIndex dotIndex; public float duration, damageMultiplier; public GameObject attacker; }
        public readonly List<DotStack> dotStackList = new List<DotStack>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, ProcChainMask procChainMask, DotIndex dotIndex, float damageMultiplier, float duration, uint? maxStacksFromAttacker)
        {
            if (!victimObject) return;
            DotController dots = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            dots.dotStackList.Add(new DotStack { dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier, attacker = attackerObject });
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport, float> onServerCharacterExecuted;

        private void Awake() => instance = this;

        internal static void ServerCharacterExecuted(DamageReport report, float healthLost) => onServerCharacterExecuted?.Invoke(report, healthLost);

        /// <summary>The attacker's on-hit item effects.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (!damageInfo.attacker || damageInfo.procCoefficient <= 0f) return;
            CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
            if (!attackerBody || !victimBody) return;
            CharacterMaster master = attackerBody.master;
            Inventory inventory = master ? master.inventory : null;
            if (!inventory) return;
            if (inventory.GetItemCountEffective(RoR2Content.Items.DeathMark) > 0) ProcDeathMark(victimBody, master);
            if ((damageInfo.damageType & DamageType.BleedOnHit) != 0 || (damageInfo.crit && inventory.GetItemCountEffective(RoR2Content.Items.BleedOnHitAndExplode) > 0))
                DotController.InflictDot(victim, damageInfo.attacker, null, damageInfo.procChainMask, DotController.DotIndex.Bleed, 1f, 3f * damageInfo.procCoefficient, null);
            int bleed = inventory.GetItemCountEffective(RoR2Content.Items.BleedOnHit);
            if (bleed > 0 && LocalCheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(10f * bleed * damageInfo.procCoefficient), master))
            {
                DotController.InflictDot(victim, damageInfo.attacker, null, damageInfo.procChainMask, DotController.DotIndex.Bleed, 1f, 3f * damageInfo.procCoefficient, null);
            }
            int hook = inventory.GetItemCountEffective(RoR2Content.Items.BounceNearby);
            if (hook > 0 && LocalCheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(20f * hook * damageInfo.procCoefficient), master))
            {
                LightningOrb orb = new LightningOrb { attacker = attackerBody, target = victimBody, damageValue = damageInfo.damage * (0.2f + 0.1f * (hook + 1)) };
                OrbManager.AddOrb(orb);
                // A nested condition ends the effect, so its failure jumps to the effect's end.
                if (damageInfo.crit) orb.damageValue *= attackerBody.critMultiplier;
            }
            int tentacle = inventory.GetItemCountEffective(DLC1Content.Items.SlowOnHitVoid);
            if (tentacle > 0 && LocalCheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(5f * tentacle * damageInfo.procCoefficient), master))
            {
                victimBody.AddTimedBuff(RoR2Content.Buffs.Nullified, 1f);
            }

            static bool LocalCheckRoll(float chance, CharacterMaster master) => Util.CheckRoll(chance, master);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcDeathMark(CharacterBody victimBody, CharacterMaster attackerMaster)
        {
            if (!victimBody.HasBuff(RoR2Content.Buffs.DeathMark)) victimBody.AddTimedBuff(RoR2Content.Buffs.DeathMark, 7f);
        }

        /// <summary>The killer's on-kill item effects.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterDeath(DamageReport damageReport)
        {
            CharacterMaster master = damageReport.attackerMaster;
            CharacterBody attackerBody = damageReport.attackerBody;
            if (!master || !master.inventory || !attackerBody) return;
            int bandolier = master.inventory.GetItemCountEffective(RoR2Content.Items.Bandolier);
            if (bandolier > 0 && LocalCheckRoll((1f - 1f / Mathf.Pow(bandolier + 1, 0.33f)) * 100f, master))
            {
                OrbManager.AddOrb(new AmmoPackOrb { attacker = attackerBody, target = attackerBody });
            }

            static bool LocalCheckRoll(float chance, CharacterMaster master) => Util.CheckRoll(chance, master);
        }
    }
}

namespace RoR2.Orbs
{
    /// <summary>Something an effect sends at a target; the manager keeps every orb sent.</summary>
    public class Orb { public CharacterBody attacker, target; public float damageValue; }
    public class LightningOrb : Orb { }
    public class AmmoPackOrb : Orb { }

    /// <summary>
    /// Orbs are only kept in this list and never travel or land. Lightning orbs deal no damage and
    /// ammo pack orbs restock nothing, unlike the game, where each orb delivers its effect when it
    /// arrives.
    /// </summary>
    public static class OrbManager
    {
        public static readonly List<Orb> orbs = new List<Orb>();
        public static void AddOrb(Orb orb) => orbs.Add(orb);
    }
}
