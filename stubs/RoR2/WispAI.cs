// Stand-in for the game (RoR2.WispAI): a simple AI that drives its body each physics step.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class WispAI : MonoBehaviour
    {
        public CharacterBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
        }
    }
}
