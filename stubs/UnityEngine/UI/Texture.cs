// Stand-in for Unity (Texture, Texture2D, Sprite): textures really hold their pixels; a Sprite is a rect of a texture with pivot, scale and 9-slice border.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public abstract class Texture : Object
    {
        public abstract int width { get; }
        public abstract int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] u_pixels;
        private int u_width, u_height;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            u_width = Math.Max(1, width);
            u_height = Math.Max(1, height);
            u_pixels = new Color[u_width * u_height];
        }

        public override int width => u_width;

        public override int height => u_height;

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here; Unity instead clamps or repeats
            // them according to the texture's wrap mode.
            if (x >= 0 && y >= 0 && x < u_width && y < u_height)
            {
                u_pixels[y * u_width + x] = color;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != u_pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture");
            }
            Array.Copy(colors, u_pixels, colors.Length);
        }

        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D u_texture;
        private Rect u_rect;
        private Vector2 u_pivot;
        private float u_pixelsPerUnit;
        private Vector4 u_border;

        private Sprite()
        {
        }

        public Vector4 border => u_border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.FullRect, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            return new Sprite
            {
                u_texture = texture, u_rect = rect, u_pivot = pivot, u_pixelsPerUnit = pixelsPerUnit, u_border = border
            };
        }
    }
}
