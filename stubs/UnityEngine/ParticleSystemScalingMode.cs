// Stand-in for the game engine (UnityEngine.ParticleSystemScalingMode): what a particle system's size follows.
namespace UnityEngine
{
    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local,
        Shape,
    }
}
