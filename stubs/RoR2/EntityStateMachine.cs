// Stand-in for the game (RoR2.EntityStateMachine): runs one EntityState at a time on a GameObject.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;

        public EntityState state { get; private set; }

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
