// Stand-in for the game (EntityStates.Treebot.Weapon.FireMortar2): the shot of Rex's aimed mortar,
// dealing damageCoefficient and costing healthCostFraction of Rex's health.
using System.Runtime.CompilerServices;

namespace EntityStates.Treebot.Weapon
{
    public class FireMortar2 : BaseState
    {
        public static float damageCoefficient;
        public static float healthCostFraction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
