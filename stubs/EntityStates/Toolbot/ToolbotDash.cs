// Stand-in for the game (EntityStates.Toolbot.ToolbotDash): Transport Mode's charge; its damage
// coefficients are static.
using System.Runtime.CompilerServices;

namespace EntityStates.Toolbot
{
    public class ToolbotDash : BaseState
    {
        public static float chargeDamageCoefficient;
        public static float knockbackDamageCoefficient;

        /// <summary>The charge's damage boost: none here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDamageBoostFromSpeed()
        {
            return 1f;
        }
    }
}
