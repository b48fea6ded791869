// Stand-in for the game (EntityStates.Bandit2.Weapon.FireSidearmResetRevolver): the Lights Out
// shot; its bullet carries ResetCooldownsOnKill.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Bandit2.Weapon
{
    public class FireSidearmResetRevolver : BaseFireSidearmRevolverState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyBullet(BulletAttack bulletAttack)
        {
            base.ModifyBullet(bulletAttack);
            bulletAttack.damageType |= DamageType.ResetCooldownsOnKill;
        }
    }
}
