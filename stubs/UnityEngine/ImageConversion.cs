// Stand-in for the game engine (UnityEngine.ImageConversion): decodes an image file into a texture.
// Only the PNG header is read here: the texture takes the image's width and height.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < png.Length; i++)
            {
                if (data[i] != png[i]) return false;
            }
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
}
