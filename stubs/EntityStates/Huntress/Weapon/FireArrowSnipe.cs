// Stand-in for the game (EntityStates.Huntress.Weapon.FireArrowSnipe): a Ballista bolt; ModifyBullet
// sets up its bullet.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Huntress.Weapon
{
    public class FireArrowSnipe : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModifyBullet(BulletAttack bulletAttack)
        {
        }
    }
}
