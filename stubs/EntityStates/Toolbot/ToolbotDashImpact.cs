// Stand-in for the game (EntityStates.Toolbot.ToolbotDashImpact): Transport Mode stopped by a heavy
// enemy, carrying the charge's damageBoostFromSpeed.
using System.Runtime.CompilerServices;

namespace EntityStates.Toolbot
{
    public class ToolbotDashImpact : BaseState
    {
        public float damageBoostFromSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
