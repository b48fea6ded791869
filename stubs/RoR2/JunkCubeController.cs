// Stand-in for the game (RoR2.JunkCubeController): a junk cube; launching it sets the hits it takes before it dies.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class JunkCubeController : MonoBehaviour
    {
        public int ActivationCount;
        public TeamIndex ownerTeam = TeamIndex.None;

        public GameObject owner { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LaunchInternal()
        {
            ActivationCount = 3; // a launched cube dies on its third hit
        }
    }
}
