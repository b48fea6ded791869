// Stand-in for the game (EntityStates.Huntress.HuntressWeapon.FireSeekingArrow): the Huntress's
// Strafe. On enter the state's duration and the interval between its arrows are divided by the
// attack speed (ldfld attackSpeedStat; div).
using System.Runtime.CompilerServices;

namespace EntityStates.Huntress.HuntressWeapon
{
    public class FireSeekingArrow : BaseState
    {
        public float baseDuration;
        public float duration;
        public float baseArrowReloadDuration;
        public float arrowReloadDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            arrowReloadDuration = baseArrowReloadDuration / attackSpeedStat;
        }
    }
}
