// Stand-in for the game's content set (namespace RoR2): a few monsters and bosses with their spawn
// cards, chests and a shrine, drop tables, three ordinary stages and one special scene, each stage
// with its monster and interactable selections, all published under addressable keys.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class GameContent
    {
        private static bool built;
        private static GameObject playerPrefab;

        public static void Build()
        {
            if (built) return;
            built = true;
            CharacterSpawnCard beetle = Monster("Beetle", 10), lemurian = Monster("Lemurian", 11), wisp = Monster("Wisp", 10), golem = Monster("Golem", 40);
            CharacterSpawnCard queen = Monster("BeetleQueen2", 300, champion: true), titan = Monster("Titan", 300, champion: true), vagrant = Monster("Vagrant", 300, champion: true);
            CharacterSpawnCard titanGold = Monster("Titan", 300, champion: true, cardName: "cscTitanGold");
            CharacterSpawnCard spider = Monster("Spider", 12), giant = Monster("Giant", 300, champion: true);
            CharacterSpawnCard brother = Monster("Brother", 300, champion: true), scavLunar = Monster("ScavLunar1", 300, champion: true, cardName: "cscLunarScav1");

            PickupDropTable tier1 = Table("dtTier1", ItemTier.Tier1), tier2 = Table("dtTier2", ItemTier.Tier2), tier3 = Table("dtTier3", ItemTier.Tier3);
            PickupDropTable lunar = Table("dtLunar", ItemTier.Lunar), voidTable = Table("dtVoid", ItemTier.VoidTier1);
            // The game's chest prefabs also carry a purchase interaction that holds their price;
            // these prefabs hold only the behaviour component that each setup callback adds, and
            // the card's credit cost is the only cost set.
            InteractableSpawnCard chest1 = Interactable("Chest1", 15, o => o.AddComponent<ChestBehavior>().dropTable = tier1);
            InteractableSpawnCard chest2 = Interactable("Chest2", 30, o => o.AddComponent<ChestBehavior>().dropTable = tier2);
            InteractableSpawnCard gold = Interactable("GoldChest", 200, o => o.AddComponent<ChestBehavior>().dropTable = tier3);
            InteractableSpawnCard damage = Interactable("CategoryChestDamage", 20, o => o.AddComponent<ChestBehavior>().dropTable = tier1);
            InteractableSpawnCard lunarChest = Interactable("LunarChest", 25, o => o.AddComponent<ChestBehavior>().dropTable = lunar);
            InteractableSpawnCard casino = Interactable("CasinoChest", 20, o => o.AddComponent<RouletteChestController>().dropTable = tier1);
            InteractableSpawnCard voidChest = Interactable("VoidChest", 25, o => o.AddComponent<OptionChestBehavior>().dropTable = voidTable);
            InteractableSpawnCard shrine = Interactable("ShrineChance", 20, o =>
            {
                ShrineChanceBehavior behavior = o.AddComponent<ShrineChanceBehavior>();
                behavior.dropTable = tier1;
                behavior.chanceDollDropTable = tier2;
            });

            Scene("plains", 1,
                Selection("dccsPlainsMonsters", ("Champions", new[] { queen, titan }), ("Minibosses", new[] { golem }), ("Basic Monsters", new[] { beetle, lemurian, wisp })),
                Selection("dccsPlainsInteractables", ("Chests", new SpawnCard[] { chest1, chest1, chest1, chest2, damage }), ("Shrines", new[] { shrine })));
            Scene("beach", 1,
                Selection("dccsBeachMonsters", ("Champions", new[] { vagrant, giant, titanGold }), ("Basic Monsters", new[] { beetle, spider })),
                Selection("dccsBeachInteractables", ("Chests", new SpawnCard[] { chest1, casino, lunarChest, voidChest }), ("Shrines", new[] { shrine })));
            DirectorCardCategorySelection lakeMonsters = Selection("dccsLakeMonstersA", ("Champions", new[] { titan }), ("Basic Monsters", new[] { lemurian, scavLunar }));
            Scene("lake", 2, lakeMonsters, Selection("dccsLakeInteractables", ("Containers", new SpawnCard[] { chest1 })), publish: false);
            var pool = ScriptableObject.CreateInstance<DccsPool>();
            pool.poolCategories = new[] { new DccsPool.Category { name = "Standard", alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = lakeMonsters } } } };
            Addressables.Register("RoR2/Base/lake/dpLakeMonsters.asset", pool);
            Scene("moon", 5, Selection("dccsMoonMonsters", ("Champions", new[] { brother })), Selection("dccsMoonInteractables"), final: true);
            Addressables.Register("RoR2/Base/plains/dccsPlainsMonstersUNUSED.asset", Selection("dccsPlainsMonstersUNUSED", ("Basic Monsters", new[] { Monster("Unused", 10) })));

            playerPrefab = Character("Commando", false, TeamIndex.Player);
            playerPrefab.GetComponent<CharacterMaster>().playerControlled = true;
            playerPrefab.GetComponent<CharacterMaster>().bodyPrefab.AddComponent<Interactor>();
        }

        /// <summary>A player-controlled survivor for the host's player.</summary>
        public static CharacterBody SpawnPlayer(Vector3 position)
        {
            GameObject master = UnityEngine.Object.Instantiate(playerPrefab);
            return master.GetComponent<CharacterMaster>().SpawnBody(position);
        }

        private static GameObject Character(string name, bool champion, TeamIndex team)
        {
            var body = new GameObject(name + "Body", true);
            body.AddComponent<TeamComponent>().teamIndex = team;
            body.AddComponent<HealthComponent>();
            body.AddComponent<CharacterBody>().isChampion = champion;
            body.AddComponent<SetStateOnHurt>();
            body.AddComponent<DeathRewards>();
            var master = new GameObject(name + "Master", true);
            master.AddComponent<Inventory>();
            CharacterMaster characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = body;
            characterMaster.teamIndex = team;
            return master;
        }

        private static CharacterSpawnCard Monster(string name, int cost, bool champion = false, string cardName = null)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = cardName ?? "csc" + name;
            card.prefab = Character(name, champion, TeamIndex.Monster);
            card.directorCreditCost = cost;
            Addressables.Register($"RoR2/Base/{name}/{card.name}.asset", card);
            return card;
        }

        private static InteractableSpawnCard Interactable(string name, int cost, Action<GameObject> setup)
        {
            var prefab = new GameObject(name, true);
            setup(prefab);
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = "isc" + name;
            card.prefab = prefab;
            card.directorCreditCost = cost;
            Addressables.Register($"RoR2/Base/{name}/{card.name}.asset", card);
            return card;
        }

        private static PickupDropTable Table(string name, ItemTier tier)
        {
            var table = ScriptableObject.CreateInstance<PickupDropTable>();
            table.name = name;
            table.pickups = Enumerable.Range(0, ItemCatalog.itemCount).Select(i => ItemCatalog.GetItemDef((ItemIndex)i))
                .Where(item => item.tier == tier && !item.hidden).Select(item => PickupCatalog.FindPickupIndex(item.itemIndex)).ToArray();
            return table;
        }

        /// <summary>A selection with one card per spawn card entry, repeated entries weighing more.</summary>
        private static DirectorCardCategorySelection Selection(string name, params (string category, SpawnCard[] cards)[] categories)
        {
            var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.name = name;
            foreach ((string category, SpawnCard[] cards) in categories)
            {
                int index = selection.AddCategory(category, 1f);
                foreach (IGrouping<SpawnCard, SpawnCard> card in cards.GroupBy(c => c))
                    selection.AddCard(index, new DirectorCard { spawnCard = card.Key, selectionWeight = card.Count() });
            }
            return selection;
        }

        private static void Scene(string name, int stageOrder, DirectorCardCategorySelection monsters, DirectorCardCategorySelection interactables, bool final = false, bool publish = true)
        {
            var scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.name = scene.baseSceneName = name;
            scene.stageOrder = stageOrder;
            scene.isFinalStage = final;
            scene.validForRandomSelection = !final;
            // The game's SceneDef holds no director card selections, because each stage's
            // ClassicStageInfo holds its monster and interactable cards; this stub puts both
            // selections on the scene definition instead.
            scene.monsterSelection = monsters;
            scene.interactableSelection = interactables;
            SceneCatalog.sceneDefs.Add(scene);
            string title = char.ToUpperInvariant(name[0]) + name.Substring(1);
            if (publish) Addressables.Register($"RoR2/Base/{name}/dccs{title}Monsters.asset", monsters);
            Addressables.Register($"RoR2/Base/{name}/dccs{title}Interactables.asset", interactables);
        }
    }
}
