// Stand-in for the game engine (UnityEngine.ParticleSystemCustomData): which custom data stream.
namespace UnityEngine
{
    public enum ParticleSystemCustomData
    {
        Custom1,
        Custom2,
    }
}
