// Stand-in for the game (RoR2.EntityStateMachine): runs one EntityState at a time on a GameObject.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        /// <summary>The machine on the object with that customName, or null.</summary>
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == customName) return machine;
            }
            return null;
        }

        public void SetState(EntityState newState) => SetNextState(newState);

        public void SetNextStateToMain()
        {
            if (mainStateType.stateType != null) SetNextState((EntityState)System.Activator.CreateInstance(mainStateType.stateType));
        }

        public EntityState state { get; private set; }

        /// <summary>
        /// The state switches at once here; the game's SetNextState waits for the machine's next
        /// FixedUpdate, and only SetState switches at once.
        /// </summary>
        public void SetNextState(EntityState newState)
        {
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        private void FixedUpdate()
        {
            state?.FixedUpdate();
        }

        private void Update()
        {
            state?.Update();
        }
    }
}
