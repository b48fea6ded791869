// Stand-in for the game (EntityStates.FalseSon.LaserFatherBurst): the alternate R; entering fires
// the burst laser (damageCoefficient × damage).
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class LaserFatherBurst : BaseState
    {
        public static float damageCoefficient = 12.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            FireBurstLaser();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBurstLaser()
        {
        }
    }
}
