// Stand-in for the game (EntityStates.Acolyte.Weapon.BladeSprintStrike): a blade swing that dashes
// along dashVector (the aim direction, set on enter); the body still falls while it dashes.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Acolyte.Weapon
{
    public class BladeSprintStrike : BaseBladeCombo
    {
        public Vector3 dashVector;

        public override void OnEnter()
        {
            base.OnEnter();
            SetDashVector();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDashVector()
        {
            InputBankTest input = gameObject.GetComponent<InputBankTest>();
            dashVector = input != null ? input.aimDirection : transform.forward;
        }

        protected override Vector3 Movement(CharacterMotor motor) => dashVector * forwardSpeed + Vector3.up * motor.velocity.y;
    }
}
