// Stand-in for the game (RoR2.HealingWard): a zone that heals its team's members within radius.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class HealingWard : MonoBehaviour
    {
        public TeamFilter teamFilter;
        public float radius;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HealOccupants()
        {
        }
    }
}
