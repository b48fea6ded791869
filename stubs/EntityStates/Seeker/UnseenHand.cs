// Stand-in for the game (EntityStates.Seeker.UnseenHand): the Seeker's Unseen Hand, firing
// fistProjectilePrefab.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Seeker
{
    public class UnseenHand : BaseState
    {
        public static GameObject fistProjectilePrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
