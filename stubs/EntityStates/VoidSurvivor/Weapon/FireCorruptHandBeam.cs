// Stand-in for the game (EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam): the corrupted
// primary beam. Each FireBullet fires one bullet worth the per-second values divided by tickRate.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.VoidSurvivor.Weapon
{
    public class FireCorruptHandBeam : BaseState
    {
        public float tickRate;
        public float damageCoefficientPerSecond;
        public float procCoefficientPerSecond;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBullet()
        {
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = transform.position,
                aimVector = inputBank != null ? inputBank.aimDirection : transform.forward,
                damage = damageStat * damageCoefficientPerSecond / tickRate,
                procCoefficient = procCoefficientPerSecond / tickRate,
            }.Fire();
        }
    }
}
