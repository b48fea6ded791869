// Stand-in for the game (EntityStates.Chef.Dice): the chef's primary, throwing a cleaver
// (projectilePrefab, or projectileEnhancedPrefab when boosted).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Chef
{
    public class Dice : BaseSkillState
    {
        public GameObject projectilePrefab;
        public GameObject projectileEnhancedPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
