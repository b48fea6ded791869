// Stand-in for the game (EntityStates.Mage.Weapon.Flamethrower): the flamethrower state and its
// numbers (per cast: duration, tick damage, entry delay, reach; shared: the rest).
using System.Runtime.CompilerServices;

namespace EntityStates.Mage.Weapon
{
    public class Flamethrower : BaseState
    {
        public static float tickFrequency;
        public static float totalDamageCoefficient;
        public static float procCoefficientPerTick;
        public static float ignitePercentChance;

        public float flamethrowerDuration;
        public float tickDamageCoefficient;
        public float entryDuration;
        public float maxDistance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
