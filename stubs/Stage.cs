// Stand-in for the game (namespace RoR2): scenes, spawn cards and their selections, the scene director
// that spends a stage's credits, the combat directors that earn credit and spawn monsters over time, and
// the teleporter with its boss event.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SceneType { Invalid, Menu, Stage, Intermission }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName;
        public SceneType sceneType = SceneType.Stage;
        public bool isFinalStage, validForRandomSelection = true;
        public int stageOrder;
        public DirectorCardCategorySelection monsterSelection, interactableSelection;
        public int interactableCredits = 200, monsterCredits = 60;
    }

    public static class SceneCatalog
    {
        internal static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static IEnumerable<SceneDef> allSceneDefs => sceneDefs;
        public static SceneDef FindSceneDef(string name) => sceneDefs.FirstOrDefault(s => s.baseSceneName == name);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public SceneDef sceneDef;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class UnlockableDef : ScriptableObject { }

    public static class DirectorCore
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;

        /// <summary>Makes a live copy of the prefab; a character card also spawns the master's body.</summary>
        public virtual GameObject DoSpawn(Vector3 position, TeamIndex team)
        {
            GameObject spawned = Instantiate(prefab);
            spawned.transform.position = position;
            return spawned;
        }
    }

    public class InteractableSpawnCard : SpawnCard { }

    public class CharacterSpawnCard : SpawnCard
    {
        public bool forbiddenAsBoss;
        public override GameObject DoSpawn(Vector3 position, TeamIndex team)
        {
            GameObject spawned = base.DoSpawn(position, team);
            CharacterMaster master = spawned.GetComponent<CharacterMaster>();
            master.teamIndex = team;
            master.SpawnBody(position);
            return spawned;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1, minimumStageCompletions;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public string requiredUnlockable = "", forbiddenUnlockable = "";
        public UnlockableDef requiredUnlockableDef, forbiddenUnlockableDef;
        public int cost => spawnCard.directorCreditCost;
        public SpawnCard GetSpawnCard() => spawnCard;
        /// <summary>Available once enough stages are cleared and with no unlockable required.</summary>
        public bool IsAvailable() => (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions)
            && !requiredUnlockableDef && string.IsNullOrEmpty(requiredUnlockable);
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo { public T value; public float weight; }
        private readonly List<ChoiceInfo> choices;
        public WeightedSelection(int capacity = 8) { choices = new List<ChoiceInfo>(capacity); }
        public int Count => choices.Count;
        public float totalWeight => choices.Sum(c => c.weight);
        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });
        public void AddChoice(ChoiceInfo choice) => choices.Add(choice);
        public ChoiceInfo GetChoice(int i) => choices[i];
        public T Evaluate(float normalizedIndex)
        {
            float target = normalizedIndex * totalWeight;
            foreach (ChoiceInfo choice in choices) { if (target < choice.weight) return choice.value; target -= choice.weight; }
            return choices.Count > 0 ? choices[choices.Count - 1].value : default;
        }
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category { public string name; public DirectorCard[] cards; public float selectionWeight; }
        public Category[] categories = new Category[0];

        public void CopyFrom(DirectorCardCategorySelection other) => categories = other.categories;
        public int FindCategoryIndexByName(string name) => Array.FindIndex(categories, c => c.name == name);

        public int AddCategory(string name, float selectionWeight)
        {
            categories = categories.Append(new Category { name = name, cards = new DirectorCard[0], selectionWeight = selectionWeight }).ToArray();
            return categories.Length - 1;
        }

        public void AddCard(int categoryIndex, DirectorCard card) =>
            categories[categoryIndex].cards = categories[categoryIndex].cards.Append(card).ToArray();

        /// <summary>Each card weighs its own weight times its category's share.</summary>
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var selection = new WeightedSelection<DirectorCard>();
            foreach (Category category in categories)
            {
                float sum = category.cards.Where(c => c.IsAvailable()).Sum(c => c.selectionWeight);
                if (sum <= 0f) continue;
                foreach (DirectorCard card in category.cards)
                    if (card.IsAvailable()) selection.AddChoice(card, category.selectionWeight * card.selectionWeight / sum);
            }
            return selection;
        }
    }

    public class DccsPool : ScriptableObject
    {
        public class PoolEntry { public DirectorCardCategorySelection dccs; public float weight = 1f; }
        public class ConditionalPoolEntry : PoolEntry { }
        public class Category
        {
            public string name;
            public PoolEntry[] alwaysIncluded = new PoolEntry[0];
            public ConditionalPoolEntry[] includedIfConditionsMet = new ConditionalPoolEntry[0];
            public PoolEntry[] includedIfNoConditionsMet = new PoolEntry[0];
        }
        public Category[] poolCategories = new Category[0];
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance;
        public WeightedSelection<DirectorCard> monsterSelection, interactableSelection;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Builds the stage's monster and interactable cards from the two selections.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildCards(DirectorCardCategorySelection forcedMonsterCategory, DirectorCardCategorySelection forcedInteractableCategory)
        {
            monsterSelection = forcedMonsterCategory ? forcedMonsterCategory.GenerateDirectorCardWeightedSelection() : new WeightedSelection<DirectorCard>();
            interactableSelection = forcedInteractableCategory ? forcedInteractableCategory.GenerateDirectorCardWeightedSelection() : new WeightedSelection<DirectorCard>();
        }
    }

    /// <summary>Spends a stage's credits once at its start: interactables first, then monsters.</summary>
    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public int interactableCredit, monsterCredit;
        public Xoroshiro128Plus rng;
        public readonly List<GameObject> spawnedInteractables = new List<GameObject>();
        public readonly List<GameObject> spawnedMonsters = new List<GameObject>();

        public void PopulateScene()
        {
            if (!NetworkServer.active) return;
            onPrePopulateSceneServer?.Invoke(this);
            ClassicStageInfo stage = ClassicStageInfo.instance;
            interactableCredit = Spend(stage.interactableSelection, interactableCredit, TeamIndex.None, spawnedInteractables);
            monsterCredit = Spend(stage.monsterSelection, monsterCredit, TeamIndex.Monster, spawnedMonsters);
        }

        private int Spend(WeightedSelection<DirectorCard> cards, int credit, TeamIndex team, List<GameObject> spawned)
        {
            while (true)
            {
                var affordable = new WeightedSelection<DirectorCard>();
                for (int i = 0; i < cards.Count; i++)
                    if (cards.GetChoice(i).value.cost <= credit && cards.GetChoice(i).value.cost > 0) affordable.AddChoice(cards.GetChoice(i));
                if (affordable.Count == 0) return credit;
                DirectorCard card = affordable.Evaluate(rng.nextNormalizedFloat);
                credit -= card.cost;
                // Each object lands at a random point of a square on the plane y = 0, with x and z
                // each from RangeFloat(-50, 50). Nothing checks the ground, overlaps or a node
                // graph, unlike the game's scene director, which places what it buys on the
                // stage's nodes.
                spawned.Add(card.spawnCard.DoSpawn(new Vector3(rng.RangeFloat(-50, 50), 0, rng.RangeFloat(-50, 50)), team));
            }
        }
    }

    public class DirectorPlacementRule
    {
        public Vector3 position;
        public float minDistance, maxDistance;
        public bool IgnoreSwarmsArtifact;
    }

    /// <summary>Earns credit over time and buys monsters from its card selection.</summary>
    public class CombatDirector : MonoBehaviour
    {
        public class DirectorMoneyWave { public float multiplier = 1f; }

        public struct SpawnArgs
        {
            public DirectorCard card;
            public DirectorPlacementRule placementRule;
            public bool isBoss;
        }


        public DirectorCardCategorySelection monsterCards;
        public float monsterCredit, creditMultiplier = 1f;
        public float minSeriesSpawnInterval = 0.1f, maxSeriesSpawnInterval = 1f, minRerollSpawnInterval = 2.333f, maxRerollSpawnInterval = 4.333f;
        public bool ignoreTeamSizeLimit, skipSpawnIfTooCheap = true, resetMonsterCardIfFailed = true, increaseSpawnDistanceOnFailure;
        public uint maxSquadCount;
        public int maximumNumberToSpawnBeforeSkipping = 6, maximumNumberOfSpawnsPerWaveOverride;
        public float minSpawnRange, spawnDistanceMultiplier = 1f;
        public bool isBossDirector;
        /// <summary>Placements that fail, one per attempt, as on a crowded map.</summary>
        public int blockedPlacements;
        public readonly List<CharacterMaster> spawnedMembers = new List<CharacterMaster>();
        private DirectorMoneyWave[] moneyWaves;
        private DirectorCard currentMonsterCard, _bossOverride;
        private bool hasStartedWave;
        private int spawnCountInCurrentWave;
        private float monsterSpawnTimer;
        private Xoroshiro128Plus rng;
        private WeightedSelection<DirectorCard> monsterSelection;

        public const int teamSizeLimit = 40;

        public WeightedSelection<DirectorCard> finalMonsterCardsSelection
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => monsterSelection ??= monsterCards ? monsterCards.GenerateDirectorCardWeightedSelection()
                : ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : new WeightedSelection<DirectorCard>();
        }

        private void Awake()
        {
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            moneyWaves = new[] { new DirectorMoneyWave(), new DirectorMoneyWave { multiplier = 0.5f } };
        }

        private void OnEnable() { }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance) return;
            float income = 0f;
            foreach (DirectorMoneyWave wave in moneyWaves) income += wave.multiplier;
            monsterCredit += income * creditMultiplier * Run.instance.difficultyCoefficient * Time.fixedDeltaTime;
            monsterSpawnTimer -= Time.fixedDeltaTime;
            if (monsterSpawnTimer > 0f) return;
            monsterSpawnTimer += AttemptSpawnOnTarget(null)
                ? rng.RangeFloat(minSeriesSpawnInterval, maxSeriesSpawnInterval)
                : rng.RangeFloat(minRerollSpawnInterval, maxRerollSpawnInterval);
        }

        /// <summary>
        /// The multiplier is fixed at 1 in this stub, so every spawn costs the card's plain cost.
        /// The game's combat director raises the cost when it makes a monster elite.
        /// </summary>
        private float GetNextActiveEliteMultiplier() => 1f;

        private DirectorCard PickCard(float credit)
        {
            var selection = new WeightedSelection<DirectorCard>();
            WeightedSelection<DirectorCard> cards = finalMonsterCardsSelection;
            for (int i = 0; i < cards.Count; i++)
                if (cards.GetChoice(i).value.cost <= credit) selection.AddChoice(cards.GetChoice(i));
            return selection.Count == 0 ? null : selection.Evaluate(rng.nextNormalizedFloat);
        }

        /// <summary>Spawns the current card near the target, choosing a new card when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AttemptSpawnOnTarget(Transform spawnTarget)
        {
            // A boss director spends only on its boss wave.
            if (currentMonsterCard == null && !isBossDirector) currentMonsterCard = PickCard(monsterCredit);
            if (currentMonsterCard == null) return false;
            if (!hasStartedWave) { hasStartedWave = true; spawnCountInCurrentWave = 0; }
            float cost = currentMonsterCard.cost * GetNextActiveEliteMultiplier();
            int waveLimit = maximumNumberOfSpawnsPerWaveOverride > 0 ? maximumNumberOfSpawnsPerWaveOverride : maximumNumberToSpawnBeforeSkipping;
            if (monsterCredit < cost || spawnCountInCurrentWave >= waveLimit)
            {
                if (resetMonsterCardIfFailed) currentMonsterCard = null;
                hasStartedWave = false;
                return false;
            }
            spawnedMembers.RemoveAll(m => !m);
            if (!ignoreTeamSizeLimit && CharacterMaster.readOnlyInstancesList.Count(m => m.teamIndex == TeamIndex.Monster) >= teamSizeLimit) return false;
            if (maxSquadCount > 0 && spawnedMembers.Count >= maxSquadCount) return false;
            var placement = new DirectorPlacementRule { position = spawnTarget ? spawnTarget.position : transform.position, minDistance = minSpawnRange, maxDistance = 60f * spawnDistanceMultiplier };
            if (!Spawn(new SpawnArgs { card = currentMonsterCard, placementRule = placement, isBoss = isBossDirector })) return false;
            monsterCredit -= cost;
            spawnCountInCurrentWave++;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Spawn(SpawnArgs args)
        {
            if (blockedPlacements > 0) { blockedPlacements--; return false; }
            DirectorPlacementRule rule = args.placementRule;
            // No node lies in a ring whose inner edge is past its outer edge.
            if (rule.minDistance > rule.maxDistance) return false;
            // The point is drawn on a flat ring around the rule's position. The real placement
            // draws from the stage's node graph. Here a position never fails unless
            // blockedPlacements is above zero or the ring is inverted.
            float distance = rng.RangeFloat(rule.minDistance, rule.maxDistance);
            Vector3 position = rule.position + Quaternion.AngleAxis(rng.RangeFloat(0, 360), Vector3.up) * Vector3.forward * distance;
            GameObject spawned = args.card.spawnCard.DoSpawn(position, TeamIndex.Monster);
            CharacterMaster master = spawned.GetComponent<CharacterMaster>();
            if (args.isBoss && master.GetBody()) master.GetBody().isBoss = true;
            spawnedMembers.Add(master);
            return true;
        }

        /// <summary>Starts a boss wave: the override card if one is set, else a champion from the selection.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNextSpawnAsBoss()
        {
            isBossDirector = true;
            if (_bossOverride != null) currentMonsterCard = _bossOverride;
            else
            {
                var bosses = new WeightedSelection<DirectorCard>();
                WeightedSelection<DirectorCard> cards = finalMonsterCardsSelection;
                for (int i = 0; i < cards.Count; i++)
                {
                    CharacterSpawnCard card = cards.GetChoice(i).value.spawnCard as CharacterSpawnCard;
                    CharacterBody body = card && card.prefab ? card.prefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>() : null;
                    if (card && !card.forbiddenAsBoss && body && body.isChampion) bosses.AddChoice(cards.GetChoice(i));
                }
                currentMonsterCard = bosses.Count == 0 ? null : bosses.Evaluate(rng.nextNormalizedFloat);
            }
            hasStartedWave = false;
            if (currentMonsterCard == null) return;
            monsterCredit = Math.Max(monsterCredit, currentMonsterCard.cost * GetNextActiveEliteMultiplier());
            maximumNumberOfSpawnsPerWaveOverride = 1;
            monsterSpawnTimer = 0f;
            enabled = true;
        }

        public void OverrideNextBossCard(DirectorCard card, bool forceElite) => _bossOverride = card;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public CombatDirector bossDirector, companionBoss, bonusDirector;

        private void Awake()
        {
            instance = this;
            bossDirector = NewDirector("BossDirector");
            companionBoss = NewDirector("CompanionDirector");
            bonusDirector = NewDirector("BonusDirector");
        }

        private CombatDirector NewDirector(string name)
        {
            var director = new GameObject(name).AddComponent<CombatDirector>();
            director.transform.position = transform.position;
            director.enabled = false;
            return director;
        }

        /// <summary>The teleporter's event: the boss wave, its companion and the bonus director start.</summary>
        public void Activate()
        {
            bossDirector.SetNextSpawnAsBoss();
            companionBoss.SetNextSpawnAsBoss();
            bonusDirector.enabled = true;
        }

        private void OnDestroy()
        {
            foreach (CombatDirector director in new[] { bossDirector, companionBoss, bonusDirector }) if (director) Destroy(director.gameObject);
            if (instance == this) instance = null;
        }
    }

    /// <summary>Builds a stage: its scene info, cards, scene director, combat directors and teleporter; destroying
    /// the returned director object ends the stage.</summary>
    public static class Stage
    {
        public static GameObject Build(SceneDef scene, Xoroshiro128Plus rng)
        {
            var director = new GameObject("Director");
            var info = new GameObject("SceneInfo");
            info.AddComponent<SceneInfo>().sceneDef = scene;
            ClassicStageInfo stageInfo = info.AddComponent<ClassicStageInfo>();
            stageInfo.RebuildCards(scene.monsterSelection, scene.interactableSelection);
            SceneDirector sceneDirector = director.AddComponent<SceneDirector>();
            sceneDirector.rng = new Xoroshiro128Plus(rng.nextUlong);
            sceneDirector.interactableCredit = scene.interactableCredits;
            sceneDirector.monsterCredit = scene.monsterCredits;
            sceneDirector.PopulateScene();
            director.AddComponent<CombatDirector>();
            director.AddComponent<CombatDirector>();
            var teleporter = new GameObject("Teleporter");
            teleporter.AddComponent<TeleporterInteraction>();
            StageObjects objects = director.AddComponent<StageObjects>();
            objects.objects.Add(info);
            objects.objects.Add(teleporter);
            objects.objects.AddRange(sceneDirector.spawnedInteractables);
            return director;
        }

        /// <summary>Destroys what the stage made when the stage goes.</summary>
        private sealed class StageObjects : MonoBehaviour
        {
            public readonly List<GameObject> objects = new List<GameObject>();
            private void OnDestroy()
            {
                foreach (GameObject o in objects) Destroy(o);
                foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray()) if (!master.playerControlled) Destroy(master.gameObject);
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray()) if (!body.master || !body.master.playerControlled) Destroy(body.gameObject);
            }
        }
    }
}
