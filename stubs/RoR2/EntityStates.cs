// Stand-in for the game's entity states (EntityStates, RoR2.EntityStateMachine): a state machine
// that ticks its state every fixed step and can return to its main state, and the Sacrifice Totem's
// success state, whose own tick uses the totem's purchase interaction.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }
}

namespace EntityStates.Totem
{
    public class SacrificeSuccess : EntityState
    {
        public override void FixedUpdate() => On.EntityStates.Totem.SacrificeSuccess.Call(self => self.Tick(), this);

        /// <summary>
        /// Keeps the totem closed until the success has played for 2 seconds, then returns to the
        /// main state. A totem without a PurchaseInteraction throws.
        /// </summary>
        void Tick()
        {
            base.FixedUpdate();
            outer.GetComponent<PurchaseInteraction>().available = fixedAge >= 2f;
            if (fixedAge >= 2f) outer.SetNextStateToMain();
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;
        public EntityStates.SerializableEntityStateType mainStateType;

        public void SetNextState(EntityStates.EntityState newState)
        {
            newState.outer = this;
            state = newState;
        }

        public void SetNextStateToMain() => SetNextState((EntityStates.EntityState)Activator.CreateInstance(mainStateType.stateType));

        void FixedUpdate() => state?.FixedUpdate();
    }
}
