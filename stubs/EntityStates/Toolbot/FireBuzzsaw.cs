// Stand-in for the game (EntityStates.Toolbot.FireBuzzsaw): the Buzzsaw; on enter it builds the
// overlap attack each tick deals: damageStat × damageCoefficientPerSecond / baseFireFrequency.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Toolbot
{
    public class FireBuzzsaw : BaseState
    {
        public static float damageCoefficientPerSecond;
        public static float baseFireFrequency;
        public OverlapAttack attack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            attack = new OverlapAttack { damage = damageStat * damageCoefficientPerSecond / baseFireFrequency };
        }
    }
}
