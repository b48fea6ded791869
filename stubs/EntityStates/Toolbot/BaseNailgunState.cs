// Stand-in for the game (EntityStates.Toolbot.BaseNailgunState): the Nailgun; FireBullet fires one
// bullet along the aim ray whose proc coefficient is read from the static procCoefficient.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Toolbot
{
    public class BaseNailgunState : BaseState
    {
        public static float procCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBullet()
        {
            Ray aimRay = GetAimRay();
            new BulletAttack
            {
                owner = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                damage = damageStat,
                procCoefficient = procCoefficient,
            }.Fire();
        }
    }
}
