// Stand-in for the game (EntityStates.VoidSurvivor.CorruptionTransitionBase): the shared base of
// the states that enter and leave the corrupted form.
using System.Runtime.CompilerServices;

namespace EntityStates.VoidSurvivor
{
    public class CorruptionTransitionBase : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
