// Stand-in for the game (EntityStates.Loader.BaseSwingChargedFist): the Loader's fist punch after a
// charge; she lunges at a speed between minLungeSpeed and maxLungeSpeed.
using System.Runtime.CompilerServices;

namespace EntityStates.Loader
{
    public class BaseSwingChargedFist : BaseSkillState
    {
        /// <summary>Damage per unit of lunge speed (0.3 as the code names it).</summary>
        public static float velocityDamageCoefficient = 0.3f;

        public float minLungeSpeed;
        public float maxLungeSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
