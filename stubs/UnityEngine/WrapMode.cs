// Stand-in for the game engine (UnityEngine.WrapMode): how a curve reads past its ends.
namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8,
    }
}
