// Stand-in for the game (EntityStates.Captain.Weapon.FireTazer): the tazer's fire state; it calls
// Fire once its delay has passed and it has not fired yet.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Captain.Weapon
{
    public class FireTazer : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 1f;

        public float delay;
        public float duration;
        public bool hasFired;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= delay) Fire();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            hasFired = true;
        }
    }
}
