// Stand-in for the game (EntityStates.Bandit2.Weapon.BaseSidearmState): a step of the revolver
// specials, lasting duration seconds.
using System.Runtime.CompilerServices;

namespace EntityStates.Bandit2.Weapon
{
    public class BaseSidearmState : BaseState
    {
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
