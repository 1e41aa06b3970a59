using DragUI.Data;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

// The look of a hunted V Blood's track button: its label says whether it's tracked, pending,
// or not, and a tracked one takes the accent colour.
internal static class TrackButtonStyle
{
    public static void Apply(UIFactory.ButtonRef button, VBloodInfo info)
    {
        var style = VBloodTracker.IsTracked(info) ? "Tracked" : VBloodTracker.IsPendingTrack(info) ? "..." : "Track";

        // Nothing to do while the state hasn't changed.
        if (button.Style == style) return;

        button.Style = style;
        button.Label.text = style;

        if (style == "Tracked")
            button.SetColors(Theme.Accent, Theme.AccentHover);
        else
            button.SetColors(Theme.Button, Theme.ButtonHover);
    }
}
