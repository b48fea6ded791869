// Stand-in for the game (EntityStates.Drifter.BluntForceBase): the primary's melee hits.
using System.Runtime.CompilerServices;

namespace EntityStates.Drifter
{
    public class BluntForceBase : BaseState
    {
        public float damageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
