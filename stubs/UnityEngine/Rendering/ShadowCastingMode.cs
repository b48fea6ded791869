// Stand-in for the game engine (UnityEngine.Rendering.ShadowCastingMode): whether a renderer casts shadows.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}
