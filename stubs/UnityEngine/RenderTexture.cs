// Stand-in for the game engine (UnityEngine.RenderTexture): a texture a camera renders into.
namespace UnityEngine
{
    public class RenderTexture : Object
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        public void Release()
        {
        }
    }
}
