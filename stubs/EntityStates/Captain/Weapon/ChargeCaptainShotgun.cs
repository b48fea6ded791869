// Stand-in for the game (EntityStates.Captain.Weapon.ChargeCaptainShotgun): the shotgun's charge
// state; OnEnter scales the static base charge times by the attack speed.
using System.Runtime.CompilerServices;

namespace EntityStates.Captain.Weapon
{
    public class ChargeCaptainShotgun : BaseState
    {
        public static float baseChargeDuration = 1.2f;
        public static float baseMinChargeDuration = 0.1f;

        public float chargeDuration;
        public float minChargeDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            chargeDuration = baseChargeDuration / attackSpeedStat;
            minChargeDuration = baseMinChargeDuration / attackSpeedStat;
        }
    }
}
