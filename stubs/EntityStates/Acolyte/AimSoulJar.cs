// Stand-in for the game (EntityStates.Acolyte.AimSoulJar): the aimed Soul Jar throw.
using System.Runtime.CompilerServices;
using RoR2.Projectile;

namespace EntityStates.Acolyte
{
    public class AimSoulJar : AimThrowableBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectile(ref fireProjectileInfo);
        }
    }
}
