// Stand-in for the game (EntityStates.Loader.BaseChargeFist): the Loader charging a fist for
// chargeDuration seconds.
using System.Runtime.CompilerServices;

namespace EntityStates.Loader
{
    public class BaseChargeFist : BaseSkillState
    {
        public float chargeDuration { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
