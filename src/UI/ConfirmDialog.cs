/*
 * Puts a confirmation card over a parent rect: a dark overlay filling the parent, and a centered
 * card with a title, a message, and OK and Cancel buttons. Show fills the texts, stores the
 * callback, moves the overlay above the parent's other children and turns it on. Cancel and Hide
 * clear the callback and turn the overlay off. OK copies the callback, hides the dialog, then runs
 * the callback, so a callback that calls Show again stays open.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

// A yes/no card laid over a panel, for actions that spend something or can't be undone
// (picking or changing a Bloodcraft class). Built in code like the rest of the menu.
internal sealed class ConfirmDialog
{
    private const float CardWidth = 340f;
    private const float CardHeight = 156f;
    private const float Pad = 16f;
    private const float ButtonWidth = 96f;
    private const float ButtonHeight = 28f;

    private readonly RectTransform _overlay;
    private readonly TextMeshProUGUI _title;
    private readonly TextMeshProUGUI _message;
    private readonly UIFactory.ButtonRef _confirm;
    private Action _onConfirm;

    /// <summary>
    /// Reads the overlay's own active flag, not its active state in the hierarchy, so it stays true
    /// while the parent panel is hidden.
    /// </summary>
    public bool Visible => _overlay.gameObject.activeSelf;

    public ConfirmDialog(RectTransform parent)
    {
        // Dims the panel content behind the card and swallows stray clicks.
        _overlay = UIFactory.CreatePanel("Confirm", parent, new Color(0f, 0f, 0f, 0.6f), true).rectTransform;
        UIFactory.Fill(_overlay, 0f, 0f, 0f, 0f);

        var card = UIFactory.CreateCard("Card", _overlay, Theme.PanelBg, 10f).Root;
        // Center pivot and anchors with zero position keep the card centered at any parent size.
        card.pivot = card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
        card.anchoredPosition = Vector2.zero;
        card.sizeDelta = new Vector2(CardWidth, CardHeight);

        _title = UIFactory.CreateText("Title", card, string.Empty, 15f, Theme.Text, TextAlignmentOptions.Left);
        _title.fontStyle = FontStyles.Bold;
        UIFactory.Place(_title.rectTransform, Pad, 12f, CardWidth - Pad * 2f, 22f);

        _message = UIFactory.CreateText("Message", card, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.TopLeft);
        _message.enableWordWrapping = true;
        UIFactory.Place(_message.rectTransform, Pad, 40f, CardWidth - Pad * 2f, 66f);

        // The button row starts 40 units above the card's bottom, at y=116, ending at 144.
        const float y = CardHeight - 40f;
        _confirm = UIFactory.CreateButton("Confirm", card, "OK", 13f, Confirm);
        UIFactory.Place(_confirm.Rect, CardWidth - ButtonWidth - Pad, y, ButtonWidth, ButtonHeight);
        _confirm.SetColors(Theme.Accent, Theme.AccentHover);
        _confirm.Label.fontStyle = FontStyles.Bold;
        var cancel = UIFactory.CreateButton("Cancel", card, "Cancel", 13f, Hide);
        // Cancel sits 8 units left of OK: x = 340 - 192 - 16 - 8 = 124, with OK at 228.
        UIFactory.Place(cancel.Rect, CardWidth - ButtonWidth * 2f - Pad - 8f, y, ButtonWidth, ButtonHeight);

        // Starts hidden until Show.
        _overlay.gameObject.SetActive(false);
    }

    public void Show(string title, string message, string confirmLabel, Action onConfirm)
    {
        _title.text = title;
        _message.text = message;
        _confirm.Label.text = confirmLabel;
        _onConfirm = onConfirm;
        // Moved last so it draws over, and takes clicks before, the parent's other children.
        _overlay.SetAsLastSibling();
        _overlay.gameObject.SetActive(true);
    }

    public void Hide()
    {
        _onConfirm = null;
        _overlay.gameObject.SetActive(false);
    }

    private void Confirm()
    {
        // Copied first because Hide clears the stored callback.
        var action = _onConfirm;
        Hide();
        action?.Invoke();
    }
}
