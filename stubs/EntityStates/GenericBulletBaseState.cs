// Stand-in for the game (EntityStates.GenericBulletBaseState): a state that fires one shot on enter
// and lasts baseDuration / attack speed.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates
{
    public class GenericBulletBaseState : BaseState
    {
        public float baseDuration;
        public float damageCoefficient;
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            FireBullet(new Ray(transform != null ? transform.position : Vector3.zero, transform != null ? transform.forward : Vector3.forward));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void FireBullet(Ray aimRay)
        {
        }
    }
}
