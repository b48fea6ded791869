// Stand-in for the game (EntityStates.Engi.EngiWeapon.EngiLaserCutter): the laser cutter; FireLaser
// shoots one bullet of laserRadius along the body's facing.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Engi.EngiWeapon
{
    public class EngiLaserCutter : BaseState
    {
        public float laserRadius;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireLaser()
        {
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = transform.position,
                aimVector = transform.forward,
                radius = laserRadius,
                damage = damageStat,
            }.Fire();
        }
    }
}
