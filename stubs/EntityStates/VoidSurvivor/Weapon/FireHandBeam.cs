// Stand-in for the game (EntityStates.VoidSurvivor.Weapon.FireHandBeam): the uncorrupted primary
// shot; it lasts baseDuration / attack speed.
using System.Runtime.CompilerServices;

namespace EntityStates.VoidSurvivor.Weapon
{
    public class FireHandBeam : BaseState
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
