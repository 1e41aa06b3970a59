using System.Linq;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Every place a hotkey can be bound, cross-checked so one feature can't be handed a
/// key another already uses: the V Blood list key, familiar hotkeys and teleport hotkeys.
/// </summary>
internal static class HotkeyOwners
{
    public enum Feature { Familiar, Teleport }

    /// <summary>What already uses the key, named for the message, or null if it's free.</summary>
    public static string UsedByOther(Hotkey hotkey, Feature self)
    {
        if (hotkey.IsNone) return null;

        // The whole point of binding to the full struct - V with Ctrl is not V alone.
        if (Settings.ToggleKey != KeyCode.None && hotkey == new Hotkey(Settings.ToggleKey))
            return "the V Blood list key";

        // Each feature skips its own list, because its store handles clashes within that feature
        // itself.
        if (self != Feature.Familiar && FamiliarStore.Entries.FirstOrDefault(e => e.Hotkey == hotkey) is { } familiar)
            return $"familiar {familiar.Name}'s hotkey";

        if (self != Feature.Teleport &&
            TeleportStore.Hotkeys.FirstOrDefault(t => t.Hotkey == hotkey).Name is { } teleport)
            return $"the {teleport} teleport's hotkey";

        return null;
    }
}
