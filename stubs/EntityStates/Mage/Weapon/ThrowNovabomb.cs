// Stand-in for the game (EntityStates.Mage.Weapon.ThrowNovabomb): the thrown lightning bomb.
using System.Runtime.CompilerServices;
using RoR2.Projectile;

namespace EntityStates.Mage.Weapon
{
    public class ThrowNovabomb : BaseThrowBombState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
        }
    }
}
