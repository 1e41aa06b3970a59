/*
 * A key-plus-modifiers binding that polls Unity's legacy Input each frame. TryCapture builds one
 * from the first bindable key pressed, together with the modifiers held at that moment. ToString
 * and TryParse convert it to and from text such as "Ctrl+Shift+Num5". TryParse accepts only keys
 * from the same bindable set, so text can name exactly the keys a capture can produce.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DragUI.Services;

/// <summary>A key plus modifier flags, polled straight from the Input system.</summary>
internal readonly record struct Hotkey(KeyCode Key, bool Ctrl = false, bool Alt = false, bool Shift = false)
{
    public static readonly Hotkey None = new(KeyCode.None);

    public bool IsNone => Key == KeyCode.None;

    /// <summary>
    /// Keeps keyboard codes below Mouse0, which drops mouse and joystick codes. It also drops the
    /// modifier block RightShift through AltGr and the listed editing keys. Distinct removes
    /// repeats that enum aliases sharing one value would add.
    /// </summary>
    private static readonly KeyCode[] _bindable = Enum.GetValues<KeyCode>()
        .Where(k => k > KeyCode.None && k < KeyCode.Mouse0)
        .Where(k => k < KeyCode.RightShift || k > KeyCode.AltGr)
        .Where(k => k is not (KeyCode.Backspace or KeyCode.Return or KeyCode.Escape or KeyCode.Delete or KeyCode.KeypadEnter))
        .Distinct()
        .ToArray();

    private static bool CtrlHeld => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    private static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    private static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>Down on this frame; modifiers must match the currently held state exactly, so a bare key doesn't fire while a modifier is held.</summary>
    public bool IsDown() => !IsNone && Input.GetKeyDown(Key) && Ctrl == CtrlHeld && Alt == AltHeld && Shift == ShiftHeld;

    /// <summary>Detects the next plain key press for a key-capture UI. False means nothing bindable was hit this frame.</summary>
    public static bool TryCapture(out Hotkey hotkey)
    {
        hotkey = None;
        // Skips scanning every key on frames with no press at all.
        if (!Input.anyKeyDown) return false;

        // The array is in ascending enum order, so when several bindable keys go down in one frame
        // the lowest KeyCode wins.
        foreach (KeyCode k in _bindable)
        {
            if (!Input.GetKeyDown(k)) continue;
            hotkey = new Hotkey(k, CtrlHeld, AltHeld, ShiftHeld);
            return true;
        }
        return false;
    }

    public override string ToString()
    {
        if (IsNone) return string.Empty;
        // For example, Alpha5 gives "5", Keypad5 gives "Num5" and KeypadPlus gives "NumPlus".
        string key = Key switch
        {
            >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)Key - (int)KeyCode.Alpha0).ToString(),
            >= KeyCode.Keypad0 and <= KeyCode.Keypad9 => "Num" + ((int)Key - (int)KeyCode.Keypad0),
            _ => Key.ToString().StartsWith("Keypad") ? "Num" + Key.ToString()["Keypad".Length..] : Key.ToString(),
        };
        return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + key;
    }

    public static bool TryParse(string? text, out Hotkey hotkey)
    {
        hotkey = None;
        if (string.IsNullOrWhiteSpace(text)) return false;
        bool ctrl = false, alt = false, shift = false;
        var parts = text.Split('+', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // Every part but the last must be a modifier word; any other word fails the parse. A
        // repeated modifier is accepted.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                default: return false;
            }
        }
        string keyText = parts.Length > 0 ? parts[^1] : string.Empty;
        KeyCode key;
        // Runs before Enum.TryParse, which would read "5" as the raw enum value 5 instead of the
        // top-row digit.
        if (keyText.Length == 1 && char.IsDigit(keyText[0])) key = KeyCode.Alpha0 + (keyText[0] - '0');
        else if (!Enum.TryParse(keyText, ignoreCase: true, out key))
        {
            // ToString() prints Keypad keys with a "Num" prefix; accept that form on the way in.
            if (keyText.StartsWith("Num", System.StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse("Keypad" + keyText[3..], ignoreCase: true, out key)) { }
            else return false;
        }

        // Rejects numeric or otherwise unbindable keys, for example "Escape" or "300".
        if (!_bindable.Contains(key)) return false;
        hotkey = new Hotkey(key, ctrl, alt, shift);
        return true;
    }
}
