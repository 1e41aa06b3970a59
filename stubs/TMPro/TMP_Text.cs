// Stand-in for TextMeshPro's text component (TMP_Text, TextMeshProUGUI), its font asset, settings and enums; preferred sizes are rough.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 4097,
        MidlineRight = 4100,
        CaplineLeft = 8193,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static class TMP_Settings
    {
        /// <summary>No font assets exist here unless the host makes one.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);

        public virtual string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>Rough: every visible character is half the font size wide; the longest line, unwrapped.</summary>
        public float preferredWidth => Measure(text, float.PositiveInfinity).x;

        /// <summary>Rough: one font size per line, the lines wrapped to the rect's width when wrapping is on.</summary>
        public float preferredHeight => Measure(text, WrapWidth).y;

        /// <summary>Rough preferred width and height of the given text at this component's size and wrapping.</summary>
        public Vector2 GetPreferredValues(string text) => Measure(text, WrapWidth);

        public void ForceMeshUpdate() { }

        private float WrapWidth => enableWordWrapping ? rectTransform.rect.width : float.PositiveInfinity;

        private Vector2 Measure(string value, float width)
        {
            var lines = Lines(Plain(value), width);
            return new Vector2(lines.Max(l => l.Length) * CharWidth, lines.Count * fontSize);
        }

        private string Plain(string value) => richText ? Tags.Replace(value ?? string.Empty, string.Empty) : value ?? string.Empty;

        private float CharWidth => fontSize * 0.5f;

        private List<string> Lines(string plain, float width)
        {
            var lines = new List<string>();
            foreach (var paragraph in plain.Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && candidate.Length * CharWidth > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
