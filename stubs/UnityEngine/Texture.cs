// Stand-in for UnityEngine's Texture2D and Sprite: they keep their pixels and settings and draw nothing; also Resources.
using StandIn;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here, and every texture keeps Color32
        /// pixels, while Unity creates the texture in the requested format, with mipmaps when
        /// mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: the array doesn't match the texture's size.");
            _pixels = (Color32[])colors.Clone();
        }

        /// <summary>Here the pixels stay readable after Apply.</summary>
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        /// <summary>Nothing to upload here.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);

        /// <summary>
        /// The extrude and meshType arguments are ignored here because this stub builds no mesh,
        /// unlike Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) =>
            new()
            {
                texture = texture,
                rect = rect,
                // Unity stores the pivot in pixels from the rect's corner.
                pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, in no particular order.</summary>
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            Engine.Objects.Where(o => !o.destroyed && type.Managed.IsInstanceOfType(o)).ToArray();
    }
}
