using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>
/// One window that dresses the mod in any of ten matching colour sets: a swatch per palette entry, and a hex box for the person who wants exactly their own.
///
/// Picking a swatch is enough; there is no Save button. Pick Crimson and you are back to the original look.
/// </summary>
internal sealed class ThemePanel : Window
{
    /// <summary>Five columns of swatch, then the custom box underneath them.</summary>
    private const float PanelWidth = 420f;
    /// <summary>
    /// Five swatches of 72 with gaps of 8 span 392, so starting at 14 they end at 406 and leave a
    /// 14 margin inside the 420 width.
    /// </summary>
    private const int Columns = 5;
    private const float SwatchWidth = 72f;
    private const float SwatchHeight = 40f;
    private const float SwatchGap = 8f;
    /// <summary>
    /// The grid's two rows end at 79 + 40 + 48 = 167, which leaves room for the custom heading at
    /// 189.
    /// </summary>
    private const float GridTop = 79f;
    private const float CustomTop = 189f;
    private const float InputWidth = 150f;
    private const float UseWidth = 70f;
    private const float StatusTop = 251f;

    /// <summary>
    /// Holds one outline per palette entry, keyed by colour, so Refresh can show the mark on just
    /// the chosen swatch.
    /// </summary>
    private readonly Dictionary<AccentColor, Image> _selected = [];
    private readonly TMP_InputField _custom;
    private readonly TextMeshProUGUI _status;
    /// <summary>
    /// Holds a refusal message until the next swatch pick or accepted hex value, so Refresh keeps
    /// showing it in the meantime.
    /// </summary>
    private string? _error;

    public override Vector2 SavedPosition
    {
        get => Settings.ThemePanelPosition;
        set => Settings.ThemePanelPosition = value;
    }

    public ThemePanel(Transform parent)
        : base("Theme", parent, "Theme", "the mod's colours",
            PanelWidth, StatusTop + 70f)
    {
        Heading("ACCENT COLOUR", 55f);

        var i = 0;
        foreach (var (color, rgb) in Theme.Palette)
        {
            // Palette order fills the rows left to right. For example, the eighth entry (i = 7)
            // sits in column 2 of row 1, at x = 14 + 2 * 80 = 174 and y = 79 + 48 = 127.
            var x = 14f + (i % Columns) * (SwatchWidth + SwatchGap);
            var y = GridTop + (i / Columns) * (SwatchHeight + SwatchGap);

            var swatch = UIFactory.CreateButton(color.ToString(), Root, color.ToString(), 12f, () => Pick(color));
            UIFactory.Place(swatch.Rect, x, y, SwatchWidth, SwatchHeight);
            swatch.SetColors(rgb, Theme.HoverOf(rgb));

            var mark = UIFactory.AddOutline(swatch.Rect, 7f, Theme.Text);
            // Marks start hidden; Refresh decides which one to show.
            mark.gameObject.SetActive(false);
            _selected[color] = mark;

            i++;
        }

        Heading("CUSTOM (HEX CODE)", CustomTop);

        // A "#RRGGBB" the person already has.
        _custom = UIFactory.CreateInputField("Custom", Root, "#3A7BD5", 14f, UseCustom);
        UIFactory.Place(_custom.GetComponent<RectTransform>(), 14f, 213f, InputWidth, 30f);
        // The box shows the saved text as it stands, even when it does not parse.
        _custom.text = Settings.CustomAccentColor;

        var use = UIFactory.CreateButton("Use", Root, "Use", 13f, () => UseCustom(_custom.text));
        UIFactory.Place(use.Rect, 14f + InputWidth + 8f, 213f, UseWidth, 30f);
        use.SetColors(Theme.Accent, Theme.AccentHover);

        _status = UIFactory.CreateText("Status", Root, string.Empty, 13f, Theme.Text, TextAlignmentOptions.CaplineLeft);
        UIFactory.Place(_status.rectTransform, 14f, StatusTop, Width - 28f, 22f);

        var footer = UIFactory.CreateText("Footer",
            Root, "Title bars, borders, switched-on buttons and highlights are all shades of it. Saved as AccentColor / CustomAccentColor under [Appearance] in beldelix.DragUI.cfg.",
            11f, Theme.TextDim, TextAlignmentOptions.CaplineLeft);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14f, StatusTop + 26f, Width - 28f, 36f);
    }

    /// <summary>A small grey label above a group of controls.</summary>
    private void Heading(string text, float y)
    {
        var label = UIFactory.CreateText("Heading", Root, text, 11f, Theme.TextDim);
        label.characterSpacing = 4f;
        UIFactory.Place(label.rectTransform, 14f, y, Width - 28f, 20f);
    }

    /// <summary>Whether the saved custom value parses, in which case it wins over the chosen swatch.</summary>
    private static bool CustomActive => Settings.CustomAccentColor.Length > 0 && Theme.TryParseHex(Settings.CustomAccentColor, out _);

    /// <summary>Saves a swatch's name and clears any earlier refusal message.</summary>
    private void Pick(AccentColor color)
    {
        _error = null;
        Settings.SetAccentColor(color);
    }

    /// <summary>
    /// Saves a hex value, or says what is wrong with it.
    /// <para>
    /// Called both from the Use button and from typing Enter in the box. The box is deactivated and the selection cleared first, so a focused
    /// input field does not keep the mod's hotkeys blocked.
    /// </para>
    /// </summary>
    private void UseCustom(string text)
    {
        _custom.DeactivateInputField();
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }

        // A null text is treated as empty, and surrounding spaces are dropped so that " 3a7bd5 "
        // is accepted.
        text = (text ?? string.Empty).Trim();

        if (!Theme.TryParseHex(text, out _))
        {
            _error = $"'{text}' isn't a hex colour: use six digits like #3A7BD5.";
            return;
        }

        _error = null;
        // Stores the value as upper case with exactly one leading '#', so "3a7bd5" is saved as
        // "#3A7BD5".
        Settings.SetCustomAccentColor(text.StartsWith("#") ? text.ToUpperInvariant() : "#" + text.ToUpperInvariant());
    }

    public override void Refresh()
    {
        // A hidden panel skips the work; the next Refresh while it is visible brings it up to
        // date.
        if (!Visible)
        {
            return;
        }

        var custom = CustomActive;

        foreach (var (color, mark) in _selected)
        {
            // While a custom colour is in use no swatch is marked, even the saved one.
            var active = !custom && color == Settings.AccentColor;
            // SetActive is only called when the state actually changes.
            if (mark.gameObject.activeSelf != active)
            {
                mark.gameObject.SetActive(active);
            }
        }

        // A custom value takes precedence; the status line says which one is in use.
        _status.text = _error != null ? $"<color=#EBBA52>{_error}</color>" : custom ? $"Using your colour {Settings.CustomAccentColor}." : $"Using {Settings.AccentColor}.";
    }
}
