// Stand-in for the game (EntityStates.Acolyte.ThrowJavelin): the javelin throw.
using System.Runtime.CompilerServices;

namespace EntityStates.Acolyte
{
    public class ThrowJavelin : GenericProjectileBaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FireProjectile()
        {
            base.FireProjectile();
        }
    }
}
