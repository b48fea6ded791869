// Stand-in for the game engine's networking (UnityEngine.Networking.NetworkInstanceId): a networked object's id.
namespace UnityEngine.Networking
{
    /// <summary>
    /// Printing one gives the type name here, unlike the engine's, which prints the number.
    /// </summary>
    public struct NetworkInstanceId : System.IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool Equals(NetworkInstanceId other) => Value == other.Value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);

        public override int GetHashCode() => (int)Value;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Equals(b);

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => !a.Equals(b);
    }
}
