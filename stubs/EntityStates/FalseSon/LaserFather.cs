// Stand-in for the game (EntityStates.FalseSon.LaserFather): the R laser's charge-up.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class LaserFather : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }
    }
}
