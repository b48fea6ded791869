// Stand-in for the game engine (UnityEngine.TextureFormat): a texture's pixel format.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }
}
