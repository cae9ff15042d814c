using RoR2;
using System;
using UnityEngine;

namespace SummonSnapshotMod
{
    /// <summary>
    /// Hides the item displays of a summon body's model while its predicate is true. The predicate
    /// is read again each frame, so a later change of the ItemDisplays settings reaches bodies that
    /// already exist; when it turns false, the model shows the body's items again.
    /// </summary>
    internal sealed class SummonItemDisplayFilter : MonoBehaviour
    {
        private Func<bool> shouldHide;
        private bool hidden;

        public void Configure(Func<bool> shouldHide)
        {
            this.shouldHide = shouldHide;
        }

        private void LateUpdate()
        {
            bool hide = shouldHide();
            if (hide == hidden) return;
            CharacterModel model = GetComponentInChildren<CharacterModel>();
            CharacterBody body = GetComponent<CharacterBody>();
            if (!model) return;
            hidden = hide;
            if (hide) model.DisableAllItemDisplays();
            else if (body && body.inventory) model.UpdateItemDisplay(body.inventory);
        }
    }
}
