// Stand-in for the game (EntityStates.FalseSon.MeridiansWillTeleport): the alternate utility's teleport.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class MeridiansWillTeleport : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
