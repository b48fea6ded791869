// Stand-in for the game engine (UnityEngine.RenderTextureFormat): a render texture's pixel format.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32,
    }
}
