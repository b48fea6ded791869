// Stand-in for the game (EntityStates.ProliferationFlowerTurret.FireShot): a flower turret's shot.
using System.Runtime.CompilerServices;

namespace EntityStates.ProliferationFlowerTurret
{
    public class FireShot : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
