// Stand-in for the game (RoR2.Items.BigmanController): the big man's ground slam, which hits
// hardest at a downward speed of YVelocityForMaxStrength or more.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Items
{
    public class BigmanController : MonoBehaviour
    {
        public float YVelocityForMaxStrength = -1000f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }
    }
}
