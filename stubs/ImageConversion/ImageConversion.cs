// A plain stand-in for Unity's ImageConversion module: a PNG gives the texture its size, read
// from the picture's header; no pixels are decoded, as the stand-in draws nothing.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i]) return false;
            }
            return tex.Reinitialize(ReadInt(data, 16), ReadInt(data, 20));
        }

        private static int ReadInt(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }
}
