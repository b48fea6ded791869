// Stand-in for the game engine's networking (UnityEngine.Networking.NetworkIdentity): the network id
// of its GameObject (here the object's instance id).
namespace UnityEngine.Networking
{
    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId => new NetworkInstanceId((uint)gameObject.GetInstanceID());
    }
}
