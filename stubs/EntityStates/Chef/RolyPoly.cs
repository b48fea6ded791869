// Stand-in for the game (EntityStates.Chef.RolyPoly): the chef's roll: a charge (chargeDuration),
// then the roll itself with its attack; hasBoost marks the boosted roll, projectilePrefab its spin.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Chef
{
    public class RolyPoly : BaseSkillState
    {
        public bool hasBoost;
        public GameObject projectilePrefab;
        public OverlapAttack attack;

        public float chargeDuration { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartChargeRolyPoly()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRolyPoly()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformAttack()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RolyPolyFixedUpdate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
