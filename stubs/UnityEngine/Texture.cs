// Stand-in for Unity's textures and ImageConversion: pixels are kept in memory; LoadImage really decodes PNG/JPEG data with StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Format and mipChain are ignored in this stub. Unity uses them to set the pixel format and to
    /// allocate mipmaps.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public class Texture : Object { public int width { get; protected set; } public int height { get; protected set; } public TextureWrapMode wrapMode { get; set; } public FilterMode filterMode { get; set; } }
    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height) { Reinitialize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        private static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4); for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; } return white; } }
        internal void Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public void SetPixel(int x, int y, Color color) { Readable()[y * width + x] = color; }
        public Color32[] GetPixels32() => (Color32[])Readable().Clone();
        internal Color32[] Readable() => pixels ?? throw new InvalidOperationException("Texture is not readable");
        /// <summary>
        /// This does nothing in this stub. Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }
    public static class ImageConversion
    {
        /// <summary>Rows are stored bottom-up, as the engine does.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height); var target = tex.Readable();
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++) { int i = ((image.Height - 1 - y) * image.Width + x) * 4; target[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]); }
            tex.Apply(false, markNonReadable); return true;
        }
    }
}
