// Stand-in for the game (EntityStates.Bandit2.Weapon.FireSidearmSkullRevolver): the Desperado
// shot; its bullet carries GiveSkullOnKill.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Bandit2.Weapon
{
    public class FireSidearmSkullRevolver : BaseFireSidearmRevolverState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyBullet(BulletAttack bulletAttack)
        {
            base.ModifyBullet(bulletAttack);
            bulletAttack.damageType |= DamageType.GiveSkullOnKill;
        }
    }
}
