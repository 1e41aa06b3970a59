using UnityEngine;

namespace DragUI.UI;

/// <summary>
/// Antialiased rounded rectangle sprites built from a signed-distance shape, shared by all panel sizes; the
/// Image's pixelsPerUnitMultiplier sets the visible corner radius.
/// </summary>
internal static class RoundedSprites
{
    /// <summary>Corner radius (source px) baked into the fill and outline textures.</summary>
    public const float SourceRadius = 16f;

    /// <summary>Side length of the fill and outline textures.</summary>
    private const int Size = 64;

    /// <summary>Outline stroke in source px.</summary>
    private const float OutlineWidth = 2.5f;

    /// <summary>Distance (source px) the drop shadow reaches out before fading.</summary>
    public const float ShadowSpread = 24f;

    /// <summary>Side length of the shadow texture.</summary>
    private const int ShadowSize = 112;

    /// <summary>
    /// Built lazily on first use and shared by every panel, so each texture is made only once.
    /// </summary>
    private static Sprite _fill;
    private static Sprite _outline;
    private static Sprite _shadow;

    /// <summary>Solid rounded rect.</summary>
    public static Sprite Fill => _fill ??= Build("VBH.RoundedFill", Size, Size / 2f, SourceRadius, SourceRadius + 1f,
        d => Mathf.Clamp01(0.5f - d));

    /// <summary>
    /// The fill's edge as a ring about <see cref="OutlineWidth" /> px wide, just inside the shape.
    /// </summary>
    public static Sprite Outline => _outline ??= Build("VBH.RoundedOutline", Size, Size / 2f, SourceRadius, SourceRadius + 1f,
        d => Mathf.Clamp01(0.5f - d)
             * Mathf.Clamp01(0.5f + d + OutlineWidth));

    /// <summary>
    /// Soft shadow around the rounded rect, fading out over <see cref="ShadowSpread" /> px.
    /// </summary>
    public static Sprite Shadow => _shadow ??= Build("VBH.Shadow", ShadowSize, Size / 2f, SourceRadius, SourceRadius + ShadowSpread + 1f,
        d => 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-6f, ShadowSpread - 2f, d)));

    /// <summary>Image.pixelsPerUnitMultiplier that gives the corners the given radius.</summary>
    public static float MultiplierFor(float radius) => SourceRadius / Mathf.Max(0.5f, radius);

    /// <summary>
    /// Builds a white texture whose alpha is <paramref name="alpha" /> of each pixel's distance from the rounded
    /// box edge (in px, negative inside), and a 9-sliced sprite from it with the given border.
    /// </summary>
    private static Sprite Build(string name, int size, float halfExtent, float radius, float border, System.Func<float, float> alpha)
    {
        var pixels = new Color32[size * size];
        var center = size / 2f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Sampling at pixel centres keeps the shape symmetric; for size 64 the centre is
                // 32, so pixel 0 samples at -31.5.
                var distance = RoundedBoxDistance(x + 0.5f - center, y + 0.5f - center, halfExtent, radius);
                // Alpha 1 inside, 0 outside, with about a one-pixel ramp across the edge from the
                // caller's alpha function.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha(distance) * 255f));
            }
        }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.SetPixels32(pixels);
        // The second argument marks the texture non-readable once uploaded, so the pixel array
        // can't be read back later.
        texture.Apply(false, true);

        // The border equals the corner radius plus a pixel (or plus the shadow spread), so
        // 9-slicing stretches only the straight middle and keeps the corners intact.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>Signed distance from the rounded box edge (negative inside), for a box spanning +/- halfExtent with <paramref name="radius" /> corners.</summary>
    private static float RoundedBoxDistance(float px, float py, float halfExtent, float radius)
    {
        // The offsets run from the inner box whose corners are the radius centres; outside that
        // box the distance is Euclidean to the corner circle.
        var qx = Mathf.Abs(px) - (halfExtent - radius);
        var qy = Mathf.Abs(py) - (halfExtent - radius);
        var ox = Mathf.Max(qx, 0f);
        var oy = Mathf.Max(qy, 0f);
        // Inside the shape, the Min term gives the negative distance to the nearest straight edge.
        return Mathf.Sqrt((ox * ox) + (oy * oy)) + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
    }
}
