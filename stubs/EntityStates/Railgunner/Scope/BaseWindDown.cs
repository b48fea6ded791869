// Stand-in for the game (EntityStates.Railgunner.Scope.BaseWindDown): lowering the scope, for duration seconds.
using System.Runtime.CompilerServices;

namespace EntityStates.Railgunner.Scope
{
    public class BaseWindDown : BaseState
    {
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
