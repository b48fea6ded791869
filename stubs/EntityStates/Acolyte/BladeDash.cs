// Stand-in for the game (EntityStates.Acolyte.BladeDash): the Acolyte's dash.
using System.Runtime.CompilerServices;

namespace EntityStates.Acolyte
{
    public class BladeDash : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
