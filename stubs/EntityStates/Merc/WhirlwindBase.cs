// Stand-in for the game (EntityStates.Merc.WhirlwindBase): the Whirlwind state; OnEnter builds its
// attack's damage from baseDamageCoefficient.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Merc
{
    public class WhirlwindBase : BaseState
    {
        public float baseDamageCoefficient;
        public OverlapAttack overlapAttack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            overlapAttack = new OverlapAttack { damage = damageStat * baseDamageCoefficient };
        }
    }
}
