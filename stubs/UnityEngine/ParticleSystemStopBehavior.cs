// Stand-in for the game engine (UnityEngine.ParticleSystemStopBehavior): how a particle system stops.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }
}
