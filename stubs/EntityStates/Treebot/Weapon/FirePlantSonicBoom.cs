// Stand-in for the game (EntityStates.Treebot.Weapon.FirePlantSonicBoom): the Bramble Volley variant
// of FireSonicBoom, hitting with damageCoefficient × damage.
using System.Runtime.CompilerServices;

namespace EntityStates.Treebot.Weapon
{
    public class FirePlantSonicBoom : FireSonicBoom
    {
        public float damageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
