// Stand-in for the game (EntityStates.BaseState): a state that reads its body's stats on enter.
using UnityEngine;

namespace EntityStates
{
    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody != null)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }

        /// <summary>The body's aim (its input bank's aim origin and direction), else the object's forward.</summary>
        public Ray GetAimRay()
        {
            if (inputBank != null) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return new Ray(transform != null ? transform.position : Vector3.zero, transform != null ? transform.forward : Vector3.forward);
        }
    }
}
