// Stand-in for the game (EntityStates.Huntress.ArrowRain): the Arrow Rain cast state.
using System.Runtime.CompilerServices;

namespace EntityStates.Huntress
{
    public class ArrowRain : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoFireArrowRain()
        {
        }
    }
}
