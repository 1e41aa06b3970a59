using UnityEngine;

namespace DragUI.UI;

// Icon sprites, as white shapes that read well over the panels. Each one is drawn by coverage:
// the shape test is averaged over a 4x4 grid of points per pixel, which gives proper smooth
// edges without needing anti-aliasing from the GPU itself.
internal static class Icons
{
    private const int Size = 32;
    private const int Samples = 4;

    private static Sprite _resizeHorizontal;

    // Two arrowheads pointing left and right either side of an upright bar, for resizing
    // horizontally.
    public static Sprite ResizeHorizontal => _resizeHorizontal ??= Build("DragUI.ResizeHorizontal", (x, y) =>
    {
        var ax = Mathf.Abs(x);
        var ay = Mathf.Abs(y);

        // The bar is about 2.8 pixels wide and 22 tall, centred.
        var stem = ax <= 1.4f && ay <= 11f;
        // Each arrowhead is a triangle whose half-height falls linearly from 7 at 4.5 pixels out
        // to 0 at the tip, 14.5 pixels out.
        var head = ax >= 4.5f && ax <= 14.5f && ay <= (7f * (14.5f - ax) / 10f);

        return stem || head;
    });

    // Shapes are tests over a point's offset from the centre, in pixels: true where the point
    // is inside the shape.

    private static Sprite Build(string name, System.Func<float, float, bool> inside)
    {
        var pixels = new Color32[Size * Size];
        const float centre = Size / 2f;

        for (var py = 0; py < Size; py++)
        {
            for (var px = 0; px < Size; px++)
            {
                // Average a grid of sample points across the pixel for the coverage.
                var hits = 0;

                for (var sy = 0; sy < Samples; sy++)
                {
                    for (var sx = 0; sx < Samples; sx++)
                    {
                        // Samples sit at the centres of a 4x4 sub-grid, at offsets 0.125, 0.375,
                        // 0.625 and 0.875 across the pixel.
                        var dx = px + (sx + 0.5f) / Samples - centre;
                        var dy = py + (sy + 0.5f) / Samples - centre;

                        if (inside(dx, dy)) hits++;
                    }
                }

                // The colour stays white and only alpha carries the coverage: 8 hits of 16 gives 8
                // * 255 / 16 = 127.
                pixels[py * Size + px] = new(255, 255, 255, (byte)(hits * 255 / (Samples * Samples)));
            }
        }

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels32(pixels);
        // Passing true to Apply makes the texture non-readable and frees its CPU-side copy once
        // uploaded.
        texture.Apply(false, true);

        // At 100 pixels per unit with a centre pivot, the 32-pixel sprite is centred on its
        // position.
        var sprite = Sprite.Create(texture, new(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
