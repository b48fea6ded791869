// Stand-in for the game engine (UnityEngine.ParticleSystemCurveMode): how a particle value is given.
namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }
}
