/*
 * Derives every colour the mod draws with. The neutral colours are fixed, while the accent set is
 * rebuilt from a single base colour. Apply converts that base to HSV, scales its saturation and
 * value, and converts back with a chosen alpha for each shade. The static constructor applies
 * Crimson so the shades exist before Load runs. Load then reapplies from the saved settings, and
 * the result is read through the static properties.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DragUI.UI;

/// <summary>The preset accents, in <see cref="Theme.Palette"/>'s order; the config stores the names.</summary>
internal enum AccentColor { Crimson, Ember, Gold, Emerald, Teal, Azure, Royal, Violet, Rose, Silver }

/// <summary>
/// The colours everything in the mod wears. The accent and its shades (title bars, borders, switched-on buttons, highlighted rows) come from
/// <see cref="Settings.AccentColor"/>, or from a hex value in <see cref="Settings.CustomAccentColor"/> when that one parses.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// These neutral colours stay the same whatever the accent is, because Apply never touches
    /// them.
    /// </summary>
    public static readonly Color PanelBg = new(0.075f, 0.065f, 0.08f, 0.95f);
    public static readonly Color HudBg = new(0.075f, 0.065f, 0.08f, 0.86f);
    public static readonly Color Shadow = new(0f, 0f, 0f, 0.55f);
    public static readonly Color Divider = new(1f, 1f, 1f, 0.06f);
    public static readonly Color RowAlt = new(1f, 1f, 1f, 0.03f);
    public static readonly Color Button = new(0.17f, 0.15f, 0.17f, 1f);
    public static readonly Color ButtonHover = new(0.27f, 0.23f, 0.26f, 1f);
    public static readonly Color ButtonPressed = new(0.12f, 0.1f, 0.12f, 1f);
    public static readonly Color ButtonOutline = new(1f, 1f, 1f, 0.08f);
    public static readonly Color Text = new(0.92f, 0.9f, 0.88f, 1f);
    public static readonly Color TextDim = new(0.62f, 0.6f, 0.6f, 1f);
    public static readonly Color Alive = new(0.47f, 0.83f, 0.47f, 1f);
    public static readonly Color Respawning = new(0.92f, 0.73f, 0.32f, 1f);
    public static readonly Color Due = new(1f, 0.5f, 0.33f, 1f);
    public static readonly Color Unknown = new(0.55f, 0.55f, 0.58f, 1f);

    /// <summary>The ten preset accents, in the order the theme window shows them.</summary>
    public static readonly Dictionary<AccentColor, Color> Palette = new()
    {
        [AccentColor.Crimson] = new Color(0.66f, 0.12f, 0.15f),
        [AccentColor.Ember] = new Color(0.72f, 0.3f, 0.08f),
        [AccentColor.Gold] = new Color(0.62f, 0.46f, 0.08f),
        [AccentColor.Emerald] = new Color(0.12f, 0.52f, 0.28f),
        [AccentColor.Teal] = new Color(0.07f, 0.5f, 0.52f),
        [AccentColor.Azure] = new Color(0.12f, 0.4f, 0.72f),
        [AccentColor.Royal] = new Color(0.27f, 0.25f, 0.7f),
        [AccentColor.Violet] = new Color(0.48f, 0.18f, 0.66f),
        [AccentColor.Rose] = new Color(0.7f, 0.18f, 0.45f),
        [AccentColor.Silver] = new Color(0.48f, 0.48f, 0.52f),
    };

    /// <summary>
    /// Apply rewrites all of these together, so each one always belongs to the last base colour
    /// applied.
    /// </summary>
    public static Color Accent { get; private set; }
    public static Color AccentHover { get; private set; }
    public static Color CardOutline { get; private set; }
    public static Color TitleBg { get; private set; }
    public static Color RowHunted { get; private set; }
    public static Color CheckboxOutline { get; private set; }
    public static Color ScrollHandle { get; private set; }
    public static Color TextSelection { get; private set; }
    public static Color Synergy { get; private set; }

    static Theme()
    {
        // Without this, any accent read before Load would be default, fully transparent black.
        Apply(Palette[AccentColor.Crimson]);
    }

    /// <summary>Applies the saved choice: a parsable custom hex wins, otherwise the named swatch, otherwise Crimson.</summary>
    public static void Load()
    {
        var custom = Settings.CustomAccentColor;
        // An empty string means no custom colour is set. A non-empty value that fails to parse
        // logs a warning and falls through to the named swatch.
        if (custom.Length > 0)
        {
            if (TryParseHex(custom, out var color))
            {
                Apply(color);
                Core.Log.LogInfo($"Theme: custom accent {custom}.");
                return;
            }

            Core.Log.LogWarning($"Theme: CustomAccentColor '{custom}' isn't a colour like #3A7BD5; using {Settings.AccentColor}.");
        }

        // TryGetValue covers an AccentColor value that has no Palette entry, such as an
        // out-of-range number cast to the enum.
        Apply(Palette.TryGetValue(Settings.AccentColor, out var baseColor) ? baseColor : Palette[AccentColor.Crimson]);
    }

    private static void Apply(Color baseColor)
    {
        // Scales of 1 make this an HSV round trip that returns the base colour with alpha 1.
        Accent = Shade(baseColor, 1f, 1f, 1f);
        AccentHover = HoverOf(baseColor);
        CardOutline = Shade(baseColor, 0.87f, 0.94f, 0.65f);
        TitleBg = Shade(baseColor, 0.97f, 0.36f, 0.95f);
        RowHunted = Shade(baseColor, 1f, 1.06f, 0.17f);
        CheckboxOutline = Shade(baseColor, 0.87f, 0.94f, 0.8f);
        ScrollHandle = Shade(baseColor, 0.83f, 0.94f, 0.9f);
        TextSelection = Shade(baseColor, 1f, 1f, 0.5f);

        // A saturated green accent would swallow the green highlight, so it turns gold then.
        ToHsv(baseColor, out var hue, out var saturation, out _);
        // Hues from 75 to 170 degrees are green, and the saturation test lets greys through. For
        // example, Emerald (0.12, 0.52, 0.28) gives h = 60 × (0.16 / 0.4 + 2) = 144 and s ≈ 0.77,
        // so it turns gold. Silver has s ≈ 0.077 and keeps green.
        Synergy = saturation > 0.25f && hue >= 75f && hue <= 170f
            ? new Color(0.95f, 0.8f, 0.35f, 0.9f)
            : new Color(0.47f, 0.83f, 0.47f, 0.9f);
    }

    /// <summary>The slightly brighter, less saturated version of a colour used under the pointer.</summary>
    public static Color HoverOf(Color baseColor) => Shade(baseColor, 0.95f, 1.21f, 1f);

    private static Color Shade(Color baseColor, float sScale, float vScale, float alpha)
    {
        ToHsv(baseColor, out var h, out var s, out var v);
        // FromHsv clamps the scaled values to the 0–1 range. For example, Azure's v of 0.72
        // becomes 0.871 under HoverOf's 1.21, while a base with v above about 0.83 stops at 1.
        return FromHsv(h, s * sScale, v * vScale, alpha);
    }

    /// <summary>Parses six hex digits, with or without a leading '#'.</summary>
    public static bool TryParseHex(string text, out Color color)
    {
        color = default;
        // TrimStart removes every leading '#', not just one. Six digits can be at most 0xFFFFFF,
        // which fits an int.
        var hex = text.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, null, out var value))
        {
            return false;
        }

        // Each byte is shifted out in turn. For example, 0x3A7BD5 gives red 0x3A = 58, so 58 / 255
        // ≈ 0.227. The three-argument Color sets alpha to 1.
        color = new Color(((value >> 16) & 255) / 255f, ((value >> 8) & 255) / 255f, (value & 255) / 255f);
        return true;
    }

    private static void ToHsv(Color c, out float h, out float s, out float v)
    {
        var max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        var min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        var delta = max - min;

        v = max;
        // Black has no saturation, and this check avoids dividing by zero.
        s = max <= 0f ? 0f : delta / max;

        if (delta <= 0f)
        {
            h = 0f;
        }
        else if (max == c.r)
        {
            // Float % keeps the sign of its left operand, so a negative hue can reach the
            // correction below.
            h = 60f * ((c.g - c.b) / delta % 6f);
        }
        else if (max == c.g)
        {
            h = 60f * ((c.b - c.r) / delta + 2f);
        }
        else
        {
            h = 60f * ((c.r - c.g) / delta + 4f);
        }

        if (h < 0f)
        {
            h += 360f;
        }
    }

    private static Color FromHsv(float h, float s, float v, float alpha)
    {
        s = Mathf.Clamp01(s);
        v = Mathf.Clamp01(v);

        var chroma = v * s;
        // x is the middle-sized component before m is added. It grows and shrinks across each
        // 60-degree sextant.
        var x = chroma * (1f - Mathf.Abs(h / 60f % 2f - 1f));
        var m = v - chroma;

        // ToHsv keeps h in [0, 360), so each case picks one sextant, and the % only guards larger
        // input.
        var (r, g, b) = (h % 360f) switch
        {
            < 60f => (chroma, x, 0f),
            < 120f => (x, chroma, 0f),
            < 180f => (0f, chroma, x),
            < 240f => (0f, x, chroma),
            < 300f => (x, 0f, chroma),
            _ => (chroma, 0f, x),
        };

        // m lifts every channel so that the largest one equals v.
        return new Color(r + m, g + m, b + m, alpha);
    }
}
