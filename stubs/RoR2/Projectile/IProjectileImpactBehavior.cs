// Stand-in for the game (RoR2.Projectile.IProjectileImpactBehavior): a part of a projectile told
// when the projectile hits something.
namespace RoR2.Projectile
{
    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }
}
