// Stand-in for the game (EntityStates.VoidSurvivor.Weapon.ChargeMegaBlaster): the uncorrupted
// secondary's charge; it lasts baseDuration / attack speed.
using System.Runtime.CompilerServices;

namespace EntityStates.VoidSurvivor.Weapon
{
    public class ChargeMegaBlaster : BaseState
    {
        public float baseDuration;
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }
    }
}
