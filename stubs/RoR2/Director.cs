// Stand-in for the game's scene director (RoR2): spawn cards, director cards and their category
// selection, purchasable interactables that summon a master, and the stage population that fires
// the director's events and spawns cards picked by weight with its credits.
using System;
using System.Collections.Generic;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public enum CostTypeIndex { None, Money }

    public class UnlockableDef : ScriptableObject { }
    public class EliteDef : ScriptableObject { }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public int maxSpawnsPerStage = -1;
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;
        public UnlockableDef requiredUnlockableDef;
        public UnlockableDef forbiddenUnlockableDef;
        public bool isExclusivelyElite;
        public EliteDef eliteDef;

        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
        }

        public Category[] categories = new Category[0];

        public void AddCard(int categoryIndex, DirectorCard card)
        {
            var cards = categories[categoryIndex].cards ?? new DirectorCard[0];
            Array.Resize(ref cards, cards.Length + 1);
            cards[cards.Length - 1] = card;
            categories[categoryIndex].cards = cards;
        }
    }

    public class SummonMasterBehavior : MonoBehaviour
    {
        public GameObject masterPrefab;
        public int droneUpgradeCount;
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorSpawnRequest(SpawnCard spawnCard) { this.spawnCard = spawnCard; }
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }

        public static DirectorCore instance { get; private set; }

        /// <summary>
        /// An active copy of the card's prefab, or null when the card has none.
        /// </summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) => On.RoR2.DirectorCore.Call((self, request) =>
        {
            // Here the copy keeps the prefab's own position and is always set active. The game's
            // director places each spawn by the request's placement rule and returns null when no
            // spot is found.
            if (request.spawnCard == null || !request.spawnCard.prefab) return null;
            var spawned = Instantiate(request.spawnCard.prefab);
            spawned.SetActive(true);
            return spawned;
        }, this, directorSpawnRequest);

        void Awake() => instance = this;
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;
        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;

        public int interactableCredit;
        public DirectorCardCategorySelection interactableCategories;
        public int seed;

        /// <summary>
        /// Spends the credits on affordable cards picked by weight, each spawned through the
        /// DirectorCore of the scene.
        /// </summary>
        public void PopulateScene()
        {
            onPrePopulateSceneServer?.Invoke(this);
            onGenerateInteractableCardSelection?.Invoke(this, interactableCategories);
            var random = new System.Random(seed);
            for (int credit = interactableCredit; ;)
            {
                var affordable = new List<DirectorCard>();
                int total = 0;
                // Here only cost and weight filter the cards. The game's scene director also drops
                // cards whose minimum stage completions or unlockable rules are unmet, and
                // interactables that have reached their per-stage spawn cap.
                foreach (var category in interactableCategories.categories)
                    foreach (var card in category.cards ?? new DirectorCard[0])
                        if (card != null && card.spawnCard && card.selectionWeight > 0 && card.spawnCard.directorCreditCost <= credit) { affordable.Add(card); total += card.selectionWeight; }
                if (affordable.Count == 0) return;
                int pick = random.Next(total);
                var chosen = affordable.Find(card => (pick -= card.selectionWeight) < 0);
                credit -= Math.Max(1, chosen.spawnCard.directorCreditCost);
                var spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(chosen.spawnCard));
                if (spawned) onSpawnInteractableServer?.Invoke(this, spawned, chosen);
            }
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }
}
