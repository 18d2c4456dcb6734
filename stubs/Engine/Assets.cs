/*
 * Stand-in for UnityEngine's assets: textures that hold their size and pixels in memory (there
 * is no GPU, so Apply has nothing to upload), sprites cut from them, fonts, TextMeshPro's font
 * asset (TMPro), and Resources.FindObjectsOfTypeAll, which searches every object that exists.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            => Resize(width, height);

        /// <summary>4x4 white, made once and kept while it exists.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                return white;
            }
        }

        void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }

        /// <summary>Row 0 is the bottom row, as in the engine.</summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        /// <summary>RGBA32 bytes, bottom row first; fewer than width*height*4 bytes is an error.</summary>
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            var b = data.Items;
            if (b.Length < pixels.Length * 4) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(b[4 * i] / 255f, b[4 * i + 1] / 255f, b[4 * i + 2] / 255f, b[4 * i + 3] / 255f);
        }

        /// <summary>The pixels held here are the texture; there is nothing to upload.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>PNG only: takes the image's size from its header; the pixels are not decoded (left clear).</summary>
        internal bool LoadPng(byte[] d)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 24 || !d.Take(8).SequenceEqual(sig)) return false;
            int Be(int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
            Resize(Be(16), Be(20));
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Resizes the texture to the image; false when the data is not an image.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => tex.LoadPng(data.Items);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Left, bottom, right, top, in pixels.</summary>
        public Vector4 border { get; private set; }

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
    }

    public static class Resources
    {
        /// <summary>Every existing object of that type (or derived), hidden or not, in creation order.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            lock (Object.All) return new(Object.All.Where(type.Managed.IsInstanceOfType).ToArray());
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>The font the asset was made from.</summary>
        public UnityEngine.Font sourceFontFile { get; set; }
    }
}
