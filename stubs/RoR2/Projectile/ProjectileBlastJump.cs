// Stand-in for the game (RoR2.Projectile.ProjectileBlastJump): a projectile's blast that launches its
// owner. Trigger pushes ownerBody away from the projectile, bent up by upwardDirectionInfluence,
// with force forceCoefficient; with onlyApplyWhileAirborne a grounded owner is left alone.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileBlastJump : MonoBehaviour
    {
        public bool onlyApplyWhileAirborne;
        public float forceCoefficient;
        public float upwardDirectionInfluence;
        public CharacterBody ownerBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trigger()
        {
            CharacterMotor motor = ownerBody != null ? ownerBody.characterMotor : null;
            if (motor == null || (onlyApplyWhileAirborne && motor.isGrounded)) return;
            Vector3 away = (ownerBody.corePosition - transform.position).normalized;
            PhysForceInfo info = PhysForceInfo.Create();
            info.force = Vector3.Lerp(away, Vector3.up, upwardDirectionInfluence).normalized * forceCoefficient;
            motor.ApplyForceImpulse(ref info);
        }
    }
}
