// Stand-in for the game (EntityStates.FalseSon.LaserFatherCharged): the R laser firing; a new M1
// press ends it (back to the machine's main state).
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.FalseSon
{
    public class LaserFatherCharged : BaseState
    {
        public static float procCoefficientPerTick = 0.425f;

        public HurtBox lockedOnHurtBox;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && inputBank != null && inputBank.skill1.justPressed) outer.SetNextStateToMain();
        }
    }
}
