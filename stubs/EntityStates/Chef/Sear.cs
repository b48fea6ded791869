// Stand-in for the game (EntityStates.Chef.Sear): the chef's secondary; each tick deals
// tickDamageCoefficient, the class-wide total is totalDamageCoefficient.
using System.Runtime.CompilerServices;

namespace EntityStates.Chef
{
    public class Sear : BaseSkillState
    {
        public static float totalDamageCoefficient = 6f;
        public float tickDamageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
