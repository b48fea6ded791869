// Stand-in for the game engine (UnityEngine.QueryTriggerInteraction): whether a physics query hits triggers.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }
}
