// Stand-in for the game's run and stage (RoR2.Run, RoR2.Stage) and its scoreboard (RoR2.UI): the
// current run, the start events fired from Start, and a scoreboard with one strip per player.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;

        void Awake() => instance = this;
        void Start() => onRunStartGlobal?.Invoke(this);
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        void Start() => onStageStartGlobal?.Invoke(this);
    }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
    }

    public class ItemInventoryDisplay : MonoBehaviour
    {
        public Inventory inventory { get; private set; }
        public void SetSubscribedInventory(Inventory newInventory) => inventory = newInventory;
    }

    public class UIElementAllocator<T>
    {
        public readonly List<T> elements = new List<T>();
    }

    public class ScoreboardStrip : MonoBehaviour
    {
        public HGTextMeshProUGUI nameLabel;
        public ItemInventoryDisplay itemInventoryDisplay;

        /// <summary>
        /// Here Awake creates the name label and the item display itself. In the game, these are
        /// references set on the strip's prefab.
        /// </summary>
        void Awake()
        {
            nameLabel = gameObject.AddComponent<HGTextMeshProUGUI>();
            itemInventoryDisplay = gameObject.AddComponent<ItemInventoryDisplay>();
        }

        public void SetMaster(CharacterMaster newMaster)
        {
            nameLabel.text = Util.GetBestMasterName(newMaster);
            itemInventoryDisplay.SetSubscribedInventory(newMaster ? newMaster.inventory : null);
        }
    }

    public class ScoreboardController : MonoBehaviour
    {
        readonly UIElementAllocator<ScoreboardStrip> stripAllocator = new UIElementAllocator<ScoreboardStrip>();

        public IReadOnlyList<ScoreboardStrip> strips => stripAllocator.elements;

        /// <summary>
        /// One strip per player master.
        /// </summary>
        public void Rebuild() => On.RoR2.UI.ScoreboardController.Call(self =>
        {
            var players = new List<CharacterMaster>();
            foreach (var master in CharacterMaster.readOnlyInstancesList) if (master.GetComponent<PlayerCharacterMasterController>()) players.Add(master);
            self.SetStripCount(players.Count);
            for (int i = 0; i < players.Count; i++) self.stripAllocator.elements[i].SetMaster(players[i]);
        }, this);

        void SetStripCount(int count)
        {
            var elements = stripAllocator.elements;
            while (elements.Count > count) { Destroy(elements[elements.Count - 1].gameObject); elements.RemoveAt(elements.Count - 1); }
            while (elements.Count < count)
            {
                var strip = new GameObject("ScoreboardStrip");
                strip.transform.parent = transform;
                elements.Add(strip.AddComponent<ScoreboardStrip>());
            }
        }
    }
}
