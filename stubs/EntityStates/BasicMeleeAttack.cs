// Stand-in for the game (EntityStates.BasicMeleeAttack): a melee swing lasting duration seconds;
// forceFire keeps its hit box firing.
using System.Runtime.CompilerServices;

namespace EntityStates
{
    public class BasicMeleeAttack : BaseState
    {
        public float duration;
        public float damageCoefficient;
        public float baseDuration;
        public bool forceFire;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
