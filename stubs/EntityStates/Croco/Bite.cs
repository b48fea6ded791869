// Stand-in for the game (EntityStates.Croco.Bite): the bite melee attack.
using System.Runtime.CompilerServices;

namespace EntityStates.Croco
{
    public class Bite : BasicMeleeAttack
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
