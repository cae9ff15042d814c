using RoR2;
using System;
using UnityEngine;

namespace SummonSnapshotMod
{
    /// <summary>
    /// Visual only: from level 5 (1 + DroneUpgradeHidden stacks) the model keeps its level-4 size,
    /// plus 25% of that size per level above 4 while the predicate (GrowModelsBeyondLevel4) is
    /// true. The level-4 size is the model's scale as last seen at level 4 or below, or as first
    /// seen.
    /// </summary>
    internal sealed class LevelFourDroneVisualCap : MonoBehaviour
    {
        private Func<bool> growBeyondLevel4;
        private Vector3 levelFourScale;
        private bool levelFourScaleSeen;

        public void Configure(Func<bool> growBeyondLevel4)
        {
            this.growBeyondLevel4 = growBeyondLevel4;
        }

        private void LateUpdate()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            CharacterModel model = GetComponentInChildren<CharacterModel>();
            if (!body || !body.master || !body.master.inventory || !model) return;
            int level = 1 + body.master.inventory.GetItemCountEffective(DLC3Content.Items.DroneUpgradeHidden);
            if (level <= 4 || !levelFourScaleSeen)
            {
                levelFourScale = model.transform.localScale;
                levelFourScaleSeen = true;
            }
            if (level <= 4) return;
            float factor = growBeyondLevel4() ? 1f + 0.25f * (level - 4) : 1f;
            model.transform.localScale = levelFourScale * factor;
        }
    }
}
