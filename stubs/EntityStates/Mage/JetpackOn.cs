// Stand-in for the game (EntityStates.Mage.JetpackOn): the hover: while in it the body falls no
// faster than hoverVelocity.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Mage
{
    public class JetpackOn : BaseState
    {
        public static float hoverVelocity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor != null)
            {
                Vector3 velocity = characterMotor.velocity;
                velocity.y = Mathf.Max(velocity.y, hoverVelocity);
                characterMotor.velocity = velocity;
            }
        }
    }
}
