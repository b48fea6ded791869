// Stand-in for the game engine's networking (UnityEngine.Networking.NetworkServer): the player
// hosts, so the server side is active.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; } = true;

        /// <summary>Shows a server object to the clients (there are none here).</summary>
        public static void Spawn(GameObject obj)
        {
        }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}
