// Stand-in for the game (namespace RoR2): the application, runs and difficulties, teams and
// experience, item and buff definitions with their catalogs, random numbers and small utilities.
// Plain bodies written from what the mod calls; each does what its name says and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static bool loadFinished;
        public static event Action onLoadFinished;

        /// <summary>Publishes the game's content, then tells listeners that loading finished.</summary>
        public static void FinishLoading()
        {
            GameContent.Build();
            if (!GlobalEventManager.instance) new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            loadFinished = true;
            onLoadFinished?.Invoke();
        }
    }

    public static class Language
    {
        /// <summary>
        /// The built-in difficulty tokens give plain words here, not the game's own difficulty
        /// names, so FindByName finds the three built-in difficulties only by these words.
        /// </summary>
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["DIFFICULTY_EASY_NAME"] = "Easy", ["DIFFICULTY_NORMAL_NAME"] = "Normal", ["DIFFICULTY_HARD_NAME"] = "Hard"
        };
        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Count }

    public class DifficultyDef
    {
        public readonly float scalingValue;
        public readonly string nameToken, iconPath, descriptionToken, serverTag;
        public readonly Color color;
        public readonly bool countsAsHardMode;
        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue; this.nameToken = nameToken; this.iconPath = iconPath; this.descriptionToken = descriptionToken;
            this.color = color; this.serverTag = serverTag; this.countsAsHardMode = countsAsHardMode;
        }
    }

    public static class DifficultyCatalog
    {
        private static readonly List<DifficultyDef> defs = new List<DifficultyDef>
        {
            new DifficultyDef(1, "DIFFICULTY_EASY_NAME", "", "", new Color(0, 1, 0), "easy", false),
            new DifficultyDef(2, "DIFFICULTY_NORMAL_NAME", "", "", new Color(1, 1, 0), "normal", false),
            new DifficultyDef(3, "DIFFICULTY_HARD_NAME", "", "", new Color(1, 0, 0), "hard", true)
        };
        /// <summary>Adds a definition past the game's own and returns its index.</summary>
        public static DifficultyIndex Add(DifficultyDef def) { defs.Add(def); return (DifficultyIndex)(defs.Count - 1); }
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static DifficultyIndex FindByName(string name) =>
            (DifficultyIndex)defs.FindIndex(d => string.Equals(Language.GetString(d.nameToken), name, StringComparison.OrdinalIgnoreCase));
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        /// <summary>The highest ambient level.</summary>
        public static int ambientLevelCap = 99;
        public DifficultyIndex selectedDifficulty;
        public ulong seed;
        public Xoroshiro128Plus treasureRng, stageRng;
        public int stageClearCount;
        public float runStopwatch, difficultyCoefficient = 1f, ambientLevel = 1f;
        public int ambientLevelFloor = 1;
        public readonly List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableLunarEquipmentDropList = new List<PickupIndex>();
        private GameObject stage;

        /// <summary>Starts a run on a difficulty: the run object, its team and experience managers.</summary>
        public static Run Begin(DifficultyIndex difficulty, ulong seed)
        {
            var run = new GameObject("Run").AddComponent<Run>();
            run.selectedDifficulty = difficulty;
            run.seed = seed;
            run.treasureRng = new Xoroshiro128Plus(seed);
            run.stageRng = new Xoroshiro128Plus(seed + 1);
            foreach (ItemDef item in ItemCatalog.allItems)
                if (item.tier == ItemTier.Lunar) run.availableLunarItemDropList.Add(PickupCatalog.FindPickupIndex(item.itemIndex));
            run.gameObject.AddComponent<TeamManager>();
            run.gameObject.AddComponent<ExperienceManager>();
            instance = run;
            onRunStartGlobal?.Invoke(run);
            return run;
        }

        /// <summary>Leaves the current stage (a stage after the first counts as cleared) and enters a new one.</summary>
        public SceneDirector EnterStage(string sceneName)
        {
            if (stage) { Destroy(stage); stageClearCount++; }
            stage = Stage.Build(SceneCatalog.FindSceneDef(sceneName), stageRng);
            return stage.GetComponent<SceneDirector>();
        }

        public void End() => Destroy(gameObject);

        private void FixedUpdate()
        {
            // The stopwatch here advances on every physics step, while the game's run stopwatch
            // has a pause flag that stops it.
            runStopwatch += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        public void RecalculateDifficultyCoefficent() => RecalculateDifficultyCoefficentInternal();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecalculateDifficultyCoefficentInternal()
        {
            DifficultyDef def = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float minutes = runStopwatch / 60f;
            // Player count plays no part here, unlike the game, whose coefficient starts from a
            // player factor of 0.7 plus 0.3 per player and scales the per-minute term by player
            // count to the 0.2 power. With one player those factors come to 1 and 1, so for a solo
            // run this stub's value matches the game's.
            difficultyCoefficient = (1f + 0.0506f * def.scalingValue * minutes) * Mathf.Pow(1.15f, stageClearCount);
            float level = 1f + (difficultyCoefficient - 1f) / 0.33f;
            ambientLevel = Mathf.Min(level, ambientLevelCap);
            ambientLevelFloor = (int)ambientLevel;
        }

        private void OnDestroy()
        {
            if (stage) Destroy(stage);
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray()) Destroy(master.gameObject);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray()) Destroy(body.gameObject);
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        private int mask;
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var result = new TeamMask();
            for (TeamIndex t = TeamIndex.Neutral; t < TeamIndex.Count; t++) if (t != team) result.mask |= 1 << (int)t;
            return result;
        }
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance;
        /// <summary>The native level cap; the table ends there.</summary>
        public const uint naturalLevelCap = 99;
        private static readonly ulong[] levelToExperience = BuildTable();
        /// <summary>The experience of the native level cap.</summary>
        public static readonly ulong hardExpCap = levelToExperience[naturalLevelCap];
        // One slot per team index; the synced snapshot carries six.
        private readonly ulong[] teamExperience = new ulong[6];
        private readonly uint[] teamLevels = new uint[6] { 1, 1, 1, 1, 1, 1 };
        private readonly ulong[] teamNextLevelExperience = new ulong[6];

        private static ulong[] BuildTable()
        {
            var table = new ulong[naturalLevelCap + 1];
            for (uint level = 2; level <= naturalLevelCap; level++)
                table[level] = (ulong)(12d * Math.Pow(level - 1, 2.5d));
            return table;
        }

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ulong GetExperienceForLevel(uint level) => levelToExperience[Math.Min(Math.Max(level, 1u), naturalLevelCap)];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint FindLevelForExperience(ulong experience)
        {
            uint level = 1;
            while (level < naturalLevelCap && levelToExperience[level + 1] <= experience) level++;
            return level;
        }

        public ulong GetTeamExperience(TeamIndex teamIndex) => teamIndex >= 0 && (int)teamIndex < teamExperience.Length ? teamExperience[(int)teamIndex] : 0;
        public uint GetTeamLevel(TeamIndex teamIndex) => teamIndex >= 0 && (int)teamIndex < teamLevels.Length ? teamLevels[(int)teamIndex] : 1;
        public ulong GetTeamNextLevelExperience(TeamIndex teamIndex) => teamNextLevelExperience[(int)teamIndex];

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            ulong current = GetTeamExperience(teamIndex);
            SetTeamExperience(teamIndex, current + experience < current ? ulong.MaxValue : current + experience);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTeamExperience(TeamIndex teamIndex, ulong newExperience)
        {
            if (teamIndex < 0 || (int)teamIndex >= teamExperience.Length) return;
            if (newExperience > hardExpCap) newExperience = hardExpCap;
            int team = (int)teamIndex;
            teamExperience[team] = newExperience;
            uint level = FindLevelForExperience(newExperience);
            teamNextLevelExperience[team] = GetExperienceForLevel(level + 1);
            if (level == teamLevels[team]) return;
            teamLevels[team] = level;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body.teamComponent.teamIndex == teamIndex) body.OnLevelUp(level);
        }

        /// <summary>Shares money among the team's masters; kill money also carries the bond item's bonus.</summary>
        public void GiveTeamMoney(TeamIndex teamIndex, uint money, bool fromKill)
        {
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray())
            {
                if (master.teamIndex != teamIndex) continue;
                if (fromKill) master.GiveMoneyWithOnLevelUpFreeUnlock(money);
                else master.GiveMoney(money);
            }
        }
    }

    public class ExperienceManager : MonoBehaviour
    {
        public static ExperienceManager instance;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount) =>
            TeamManager.instance.GiveTeamExperience(body.teamComponent.teamIndex, amount);
    }

    /// <summary>A seeded 128-bit xorshift generator.</summary>
    public class Xoroshiro128Plus
    {
        private ulong s0, s1;
        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }
        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16);
                s1 = (b << 37) | (b >> 27);
                return result;
            }
        }
        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);
        /// <summary>An int from min up to, not including, maxExclusive.</summary>
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)((long)maxExclusive - minInclusive));
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
        /// <summary>A generator for one chest or shrine, seeded from the run's treasure generator.</summary>
        public static Xoroshiro128Plus ForTreasure() => new Xoroshiro128Plus(Run.instance ? Run.instance.treasureRng.nextUlong : 0UL);
    }

    public static class Util
    {
        private static Xoroshiro128Plus rng = new Xoroshiro128Plus(1UL);
        /// <summary>Reseeds the rolls of CheckRoll.</summary>
        public static void ResetRolls(ulong seed) => rng = new Xoroshiro128Plus(seed);
        /// <summary>
        /// The master argument is ignored, so luck never changes a roll here, unlike the game,
        /// which takes luck from the master and rolls again according to it.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master) => percentChance > 0f && rng.nextNormalizedFloat * 100f < percentChance;
        public static float ConvertAmplificationPercentageIntoReductionPercentage(float amplificationPercentage) =>
            (1f - 100f / (100f + amplificationPercentage)) * 100f;

        public class GetTotalItemCountFromTeamArgs
        {
            public ItemIndex itemIndex;
            public bool requiresAlive = true, requiresConnected = true, onlyPlayerControlledCharacters = true;
            public TeamIndex? requiredTeam = TeamIndex.Player;
            public GetTotalItemCountFromTeamArgs(ItemIndex itemIndex) { this.itemIndex = itemIndex; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetTotalItemCountFromTeam(GetTotalItemCountFromTeamArgs args)
        {
            int total = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (args.requiredTeam.HasValue && master.teamIndex != args.requiredTeam.Value) continue;
                if (args.onlyPlayerControlledCharacters && !master.playerControlled) continue;
                // requiresConnected is never checked here, so a player master counts whether or
                // not its player is connected, while the game skips masters whose player is not
                // connected.
                if (args.requiresAlive && !master.GetBody()) continue;
                if (master.inventory) total += master.inventory.GetItemCountEffective(args.itemIndex);
            }
            return total;
        }
    }

    public struct ResourceAvailability
    {
        public bool available;
        public void MakeAvailable() => available = true;
    }

    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, VoidTier1, NoTier }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex;
        public ItemTier tier;
        public bool hidden;
    }

    public class BuffDef : ScriptableObject
    {
        public bool isDebuff;
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> allItems = new List<ItemDef>();
        public static int itemCount => allItems.Count;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < allItems.Count ? allItems[(int)index] : null;
        internal static ItemDef Register(string name, ItemTier tier, bool hidden = false)
        {
            var def = new ItemDef { name = name, tier = tier, hidden = hidden, itemIndex = (ItemIndex)allItems.Count };
            allItems.Add(def);
            PickupCatalog.Add(def);
            return def;
        }
        internal static BuffDef Buff(string name, bool isDebuff = false) => new BuffDef { name = name, isDebuff = isDebuff };

        static ItemCatalog()
        {
            foreach (Type content in new[] { typeof(RoR2Content.Items), typeof(DLC1Content.Items), typeof(DLC2Content.Items), typeof(DLC3Content.Items), typeof(DLC4Content.Items) })
                RuntimeHelpers.RunClassConstructor(content.TypeHandle);
        }
    }

    public class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef Bandolier = ItemCatalog.Register("Bandolier", ItemTier.Tier2);
            public static readonly ItemDef BounceNearby = ItemCatalog.Register("BounceNearby", ItemTier.Tier3);
            public static readonly ItemDef BleedOnHit = ItemCatalog.Register("BleedOnHit", ItemTier.Tier1);
            public static readonly ItemDef DeathMark = ItemCatalog.Register("DeathMark", ItemTier.Tier2);
            public static readonly ItemDef ExecuteLowHealthElite = ItemCatalog.Register("ExecuteLowHealthElite", ItemTier.Tier2);
            public static readonly ItemDef AttackSpeedOnCrit = ItemCatalog.Register("AttackSpeedOnCrit", ItemTier.Tier2);
            public static readonly ItemDef HealOnCrit = ItemCatalog.Register("HealOnCrit", ItemTier.Tier1);
            public static readonly ItemDef BleedOnHitAndExplode = ItemCatalog.Register("BleedOnHitAndExplode", ItemTier.Boss);
            public static readonly ItemDef CritGlasses = ItemCatalog.Register("CritGlasses", ItemTier.Tier1);
            public static readonly ItemDef Syringe = ItemCatalog.Register("Syringe", ItemTier.Tier1);
            public static readonly ItemDef Hoof = ItemCatalog.Register("Hoof", ItemTier.Tier1);
            public static readonly ItemDef Icicle = ItemCatalog.Register("Icicle", ItemTier.Tier3);
            public static readonly ItemDef Medkit = ItemCatalog.Register("Medkit", ItemTier.Tier1);
            public static readonly ItemDef Phasing = ItemCatalog.Register("Phasing", ItemTier.Tier2);
            public static readonly ItemDef RepeatHeal = ItemCatalog.Register("RepeatHeal", ItemTier.Lunar);
            public static readonly ItemDef StunChanceOnHit = ItemCatalog.Register("StunChanceOnHit", ItemTier.Tier1);
            public static readonly ItemDef UtilitySkillMagazine = ItemCatalog.Register("UtilitySkillMagazine", ItemTier.Tier3);
            public static readonly ItemDef AlienHead = ItemCatalog.Register("AlienHead", ItemTier.Tier3);
            public static readonly ItemDef HalfAttackSpeedHalfCooldowns = ItemCatalog.Register("HalfAttackSpeedHalfCooldowns", ItemTier.Lunar);
            public static readonly ItemDef ArmorPlate = ItemCatalog.Register("ArmorPlate", ItemTier.Tier1);
            public static readonly ItemDef Mushroom = ItemCatalog.Register("Mushroom", ItemTier.Tier1);
            public static readonly ItemDef EquipmentMagazine = ItemCatalog.Register("EquipmentMagazine", ItemTier.Tier2);
            public static readonly ItemDef AutoCastEquipment = ItemCatalog.Register("AutoCastEquipment", ItemTier.Lunar);
            public static readonly ItemDef BoostEquipmentRecharge = ItemCatalog.Register("BoostEquipmentRecharge", ItemTier.Tier1);
        }
        public static class Buffs
        {
            public static readonly BuffDef DeathMark = ItemCatalog.Buff("DeathMark", true);
            public static readonly BuffDef CloakSpeed = ItemCatalog.Buff("CloakSpeed");
            public static readonly BuffDef Nullified = ItemCatalog.Buff("Nullified", true);
            public static readonly BuffDef PhasingCooldown = ItemCatalog.Buff("PhasingCooldown");
            public static readonly BuffDef MedkitHeal = ItemCatalog.Buff("MedkitHeal");
            public static readonly BuffDef FreeUnlocks = ItemCatalog.Buff("FreeUnlocks");
            public static readonly BuffDef BearVoidCooldown = ItemCatalog.Buff("BearVoidCooldown");
        }
    }

    public class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef LunarSun = ItemCatalog.Register("LunarSun", ItemTier.Lunar);
            public static readonly ItemDef RandomlyLunar = ItemCatalog.Register("RandomlyLunar", ItemTier.Lunar);
            public static readonly ItemDef CritGlassesVoid = ItemCatalog.Register("CritGlassesVoid", ItemTier.VoidTier1);
            public static readonly ItemDef BearVoid = ItemCatalog.Register("BearVoid", ItemTier.VoidTier1);
            public static readonly ItemDef SlowOnHitVoid = ItemCatalog.Register("SlowOnHitVoid", ItemTier.VoidTier1);
            public static readonly ItemDef EquipmentMagazineVoid = ItemCatalog.Register("EquipmentMagazineVoid", ItemTier.VoidTier1);
            public static readonly ItemDef GoldOnHurt = ItemCatalog.Register("GoldOnHurt", ItemTier.Tier1);
        }
    }

    public class DLC2Content
    {
        public static class Items
        {
            public static readonly ItemDef ExtraShrineItem = ItemCatalog.Register("ExtraShrineItem", ItemTier.Tier2);
            public static readonly ItemDef OnLevelUpFreeUnlock = ItemCatalog.Register("OnLevelUpFreeUnlock", ItemTier.Tier2);
        }
    }

    public class DLC3Content
    {
        public static class Items
        {
            public static readonly ItemDef ShockDamageAura = ItemCatalog.Register("ShockDamageAura", ItemTier.Tier2);
        }
    }

    public class DLC4Content
    {
        public static class Items
        {
            public static readonly ItemDef LowHealthOrbSpawner = ItemCatalog.Register("LowHealthOrbSpawner", ItemTier.Tier3);
            public static readonly ItemDef LowHealthOrbSpawnerConsumed = ItemCatalog.Register("LowHealthOrbSpawnerConsumed", ItemTier.NoTier);
            public static readonly ItemDef VileCenser = ItemCatalog.Register("VileCenser", ItemTier.Tier2);
        }
        public static class Buffs
        {
            public static readonly BuffDef LowHealthOrbSpawnerCooldown = ItemCatalog.Buff("LowHealthOrbSpawnerCooldown");
        }
    }
}
