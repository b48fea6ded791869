// Stand-in for the game (EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase): a primary gun shot;
// ModifyBullet sets up each bullet before it is fired.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Bandit2.Weapon
{
    public class Bandit2FirePrimaryBase : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyBullet(BulletAttack bulletAttack)
        {
        }
    }
}
