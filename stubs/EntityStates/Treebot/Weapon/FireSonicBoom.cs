// Stand-in for the game (EntityStates.Treebot.Weapon.FireSonicBoom): Rex's sonic boom; on enter it
// pushes Rex back against the aim with selfKnockbackForce × the motor's mass.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Treebot.Weapon
{
    public class FireSonicBoom : BaseState
    {
        public static float selfKnockbackForce;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor == null || inputBank == null) return;
            Ray aimRay = new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            float mass = characterMotor.mass;
            characterMotor.ApplyForce(-aimRay.direction * (selfKnockbackForce * mass), false, false);
        }
    }
}
