// Stand-in for the game (EntityStates.Treebot.TreebotFireFruitSeed): Rex's Harvest shot; it fires
// projectilePrefab with damageCoefficient and lasts baseDuration / attack speed.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Treebot
{
    public class TreebotFireFruitSeed : BaseState
    {
        public float damageCoefficient;
        public float baseDuration;
        public GameObject projectilePrefab;

        public float duration { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }
    }
}
