using TMPro;
using UnityEngine;

namespace DragUI.UI;

/// <summary>
/// A draggable, closable card: theme border (no manual outline children), title bar,
/// close button. Starts hidden.
/// </summary>
internal abstract class Window
{
    protected const float Radius = 12f;
    protected const float Inset = 5f;      // title bar and close button inset inside the card
    protected const float TitleHeight = 36f;
    protected const float ContentTop = 51f;

    protected readonly float Width;
    protected readonly float Height;

    public RectTransform Root { get; }
    public RectTransform TitleBar { get; }
    public RectTransform CloseButton { get; }
    public bool Visible => Root.gameObject.activeSelf;

    /// <summary>The saved screen position, used to place the panel when it first appears.</summary>
    public abstract Vector2 SavedPosition { get; set; }

    protected Window(string name, Transform parent, string title, string hint, float width, float height)
    {
        Width = width;
        Height = height;

        Root = UIFactory.CreateCard(name, parent, Theme.PanelBg, Radius).Root;
        // The pivot must come before the position: anchoredPosition is read relative to it.
        Root.anchorMin = Root.anchorMax = new Vector2(0.5f, 0.5f);
        Root.pivot = new Vector2(0.5f, 0.5f);
        Root.sizeDelta = new Vector2(width, height);
        // This is a virtual call from the constructor, so an override must not depend on
        // derived-class fields.
        Root.anchoredPosition = SavedPosition;

        var titleBg = UIFactory.Rounded(UIFactory.CreatePanel("TitleBar", Root, Theme.TitleBg),
            Radius - 3f);
        TitleBar = UIFactory.Place(titleBg.rectTransform, Inset, Inset, width - Inset * 2f,
            TitleHeight);

        var titleText = UIFactory.CreateText("Title", TitleBar, title, 18, Theme.Text);
        titleText.fontStyle = FontStyles.Bold;
        titleText.characterSpacing = 2f;
        UIFactory.Place(titleText.rectTransform, Radius + 2f, 0f, width - 60f, TitleHeight);

        // The hint sits right after the title, dimmed and smaller, and never stretches wide
        // enough to slide underneath the close (X) button.
        if (!string.IsNullOrEmpty(hint))
        {
            // preferredWidth is valid only after the mesh is built, and the hint's x depends on
            // it.
            titleText.ForceMeshUpdate();
            var left = Radius + 2f + titleText.preferredWidth + 14f;
            var hintText = UIFactory.CreateText("Hint", TitleBar, hint, 13, Theme.TextDim);
            UIFactory.Place(hintText.rectTransform, left, 0f,
                Mathf.Max(0f, width - Inset * 2f - 46f - left), TitleHeight);
        }

        var close = UIFactory.CreateButton("Close", TitleBar, "X", 14, () => SetVisible(false), 7);
        UIFactory.Place(close.Rect, width - Inset * 2f - 34f, Inset, 28f, TitleHeight - Inset * 2f);
        close.SetColors(Theme.TitleBg, Theme.AccentHover);
        CloseButton = close.Rect;

        // Hiding happens last, so the layout above is built while the object is still active.
        Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// A header row of small uppercase, letter-spaced captions with a divider under it, then one
    /// line of empty cells per row of <paramref name="cells"/>: the first column left-aligned,
    /// the rest right-aligned.
    /// </summary>
    protected void CreateTable(string[] headers, float[] colX, float[] colW, float headerY, float rowsTop, float rowHeight, TextMeshProUGUI[][] cells)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            var h = UIFactory.CreateText(headers[i], Root, headers[i].ToUpperInvariant(), 10f, Theme.TextDim,
                i == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight);
            h.characterSpacing = 1.5f;
            UIFactory.Place(h.rectTransform, colX[i], headerY, colW[i], 20f);
        }
        UIFactory.CreateDivider(Root, 12f, headerY + 20f, Width - 24f);

        for (int r = 0; r < cells.Length; r++)
        {
            cells[r] = new TextMeshProUGUI[colX.Length];
            for (int c = 0; c < colX.Length; c++)
            {
                var cell = UIFactory.CreateText($"C{r}_{c}", Root, string.Empty, 12f, Theme.Text,
                    c == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight);
                UIFactory.Place(cell.rectTransform, colX[c], rowsTop + r * rowHeight, colW[c], rowHeight);
                cells[r][c] = cell;
            }
        }
    }

    public void SetVisible(bool visible)
    {
        // Showing a panel that is already visible does not bring it to the front and does not
        // refresh it.
        if (visible == Visible) return;
        Root.gameObject.SetActive(visible);
        if (visible)
        {
            // Moving to the last sibling draws the newly shown window above the other windows.
            Root.SetAsLastSibling();
            OnShown();
        }
    }

    public void Toggle() => SetVisible(!Visible);

    protected virtual void OnShown() => Refresh();

    public virtual void Refresh()
    {
    }
}
