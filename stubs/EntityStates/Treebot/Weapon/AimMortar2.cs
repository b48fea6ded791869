// Stand-in for the game (EntityStates.Treebot.Weapon.AimMortar2): an aimed throw that adjusts the projectile it fires
// and costs healthCostFraction of the thrower's health.
using System.Runtime.CompilerServices;

namespace EntityStates.Treebot.Weapon
{
    public class AimMortar2 : AimThrowableBase
    {
        public float healthCostFraction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyProjectile(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
        }
    }
}
