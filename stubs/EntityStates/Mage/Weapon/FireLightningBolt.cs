// Stand-in for the game (EntityStates.Mage.Weapon.FireLightningBolt): the lightning bolt shot;
// ModifyProjectileInfo adjusts the shot's FireProjectileInfo before it is fired.
using System.Runtime.CompilerServices;
using RoR2.Projectile;

namespace EntityStates.Mage.Weapon
{
    public class FireLightningBolt : FireFireBolt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
        }
    }
}
