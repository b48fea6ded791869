// Stand-in for the game (EntityStates.Commando.DodgeState): the dive. It heads along the aim, ends
// sprinting, and each step moves the body by rollSpeed (move speed x a coefficient going from
// initialSpeedCoefficient to finalSpeedCoefficient over duration).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Commando
{
    public class DodgeState : BaseState
    {
        public static float duration;
        public static float initialSpeedCoefficient;
        public static float finalSpeedCoefficient;

        private float rollSpeed;
        private Vector3 forwardDirection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            forwardDirection = (inputBank != null ? inputBank.aimDirection : transform.forward).normalized;
            if (characterBody != null) characterBody.isSprinting = false;
            RecalculateRollSpeed();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecalculateRollSpeed()
        {
            rollSpeed = moveSpeedStat * Mathf.Lerp(initialSpeedCoefficient, finalSpeedCoefficient, fixedAge / duration);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            RecalculateRollSpeed();
            if (characterMotor != null) characterMotor.rootMotion += forwardDirection * rollSpeed * GetDeltaTime();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }
}
