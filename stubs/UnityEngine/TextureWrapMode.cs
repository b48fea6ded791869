// Stand-in for the game engine (UnityEngine.TextureWrapMode): how a texture is sampled past its edge.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }
}
