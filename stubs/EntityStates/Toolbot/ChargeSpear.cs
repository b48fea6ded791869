// Stand-in for the game (EntityStates.Toolbot.ChargeSpear): the Rebar Puncher's charge, lasting
// baseChargeDuration / attack speed (at least baseMinChargeDuration / attack speed).
using System.Runtime.CompilerServices;

namespace EntityStates.Toolbot
{
    public class ChargeSpear : BaseState
    {
        public float baseChargeDuration;
        public float baseMinChargeDuration;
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
