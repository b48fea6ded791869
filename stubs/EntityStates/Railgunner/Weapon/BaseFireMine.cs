// Stand-in for the game (EntityStates.Railgunner.Weapon.BaseFireMine): throwing a mine; the state lasts duration.
using System.Runtime.CompilerServices;

namespace EntityStates.Railgunner.Weapon
{
    public class BaseFireMine : BaseState
    {
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
