// Stand-in for the Unity engine's image conversion (UnityEngine.ImageConversionModule): LoadImage reads the image's
// size from a PNG header and makes a blank texture of that size; no pixels are decoded.
using System;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.Reinitialize(w, h);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var b = new byte[24]; b[0] = 0x89; b[1] = (byte)'P'; b[2] = (byte)'N'; b[3] = (byte)'G';
            b[16] = (byte)(tex.width >> 24); b[17] = (byte)(tex.width >> 16); b[18] = (byte)(tex.width >> 8); b[19] = (byte)tex.width;
            b[20] = (byte)(tex.height >> 24); b[21] = (byte)(tex.height >> 16); b[22] = (byte)(tex.height >> 8); b[23] = (byte)tex.height;
            return b;
        }
    }
}
