// Stand-in for the game engine (UnityEngine.Texture2D): an image of a width and height.
namespace UnityEngine
{
    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }

        public int height { get; internal set; }

        public TextureWrapMode wrapMode { get; set; }
    }
}
