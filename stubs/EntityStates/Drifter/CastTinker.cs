// Stand-in for the game (EntityStates.Drifter.CastTinker): the alternate special that fires the tinker projectile.
using System.Runtime.CompilerServices;

namespace EntityStates.Drifter
{
    public class CastTinker : BaseState
    {
        public float damageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
