// Stand-in for the game (EntityStates.FireFlower2): Rex's tendril skill; it throws projectilePrefab
// and lasts baseDuration / attack speed.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates
{
    public class FireFlower2 : BaseState
    {
        public static GameObject projectilePrefab;
        public static float baseDuration;

        public float duration { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }
    }
}
