// Stand-in for the game engine's networking (UnityEngine.Networking.NetworkBehaviour): a scripted
// component whose changed state is marked with dirty bits to be sent to clients.
namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public uint syncVarDirtyBits { get; private set; }

        public void SetDirtyBit(uint dirtyBit)
        {
            syncVarDirtyBits |= dirtyBit;
        }
    }
}
