// Stand-in for the game (RoR2.SeekerController): the Seeker's Tranquility (chakra gate) stacks; the
// command from the owner's side increments them on the server (the player hosts).
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

namespace RoR2
{
    public class SeekerController : NetworkBehaviour
    {
        /// <summary>Tranquility stacks given.</summary>
        public int chakraGate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncrementChakraGateServer()
        {
            chakraGate++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallCmdIncrementChakraGate()
        {
            IncrementChakraGateServer();
        }
    }
}
