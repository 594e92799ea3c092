// Stand-in for the engine textures: Texture2D/RenderTexture hold Color32 pixels, Blit and ReadPixels copy them; Sprite.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Bilinear
    }

    public class Texture : Object
    {
        internal Color32[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }

        public int height { get; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data.Length < pixels.Length * 4)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        /// <summary>
        /// Uploads nothing, so Blit here sees pixel changes made without Apply, whereas Unity's
        /// Blit sees only what the last Apply sent to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                readable = false;
            }
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length)
            {
                throw new ArgumentException("Array size must be width * height of the texture.");
            }
            colors.CopyTo(pixels, 0);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var from = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height && sx >= 0 && sy >= 0
                        && dx >= 0 && dy >= 0)
                    {
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                    }
                }
            }
        }

        private void CheckReadable()
        {
            if (!readable)
            {
                throw new UnityException("Texture is not readable");
            }
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new, empty texture; Unity may hand back a pooled one released earlier, with
        /// undefined contents.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies source into dest, nearest-neighbour when the sizes differ; works on unreadable textures too.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture)
        {
            this.texture = texture;
        }

        public Texture2D texture { get; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new(texture);
    }
}
