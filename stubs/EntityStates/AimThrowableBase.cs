// Stand-in for the game (EntityStates.AimThrowableBase): an aimed throw that fires its projectile
// with damageCoefficient.
using System.Runtime.CompilerServices;

namespace EntityStates
{
    public class AimThrowableBase : BaseState
    {
        public float damageCoefficient;

        /// <summary>Adjusts the projectile the throw is about to fire.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyProjectile(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void FireProjectile()
        {
        }
    }
}
