using System;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// One place between the things that run in the background and the player. It holds a single
/// notice in a static, and whoever draws it pulls from <see cref="Current"/>.
/// </summary>
internal static class Notifications
{
    /// <summary>
    /// Shown until somebody clears it, or until <see cref="ExpiresAt"/> if one is given.
    /// <see cref="GetText"/> is read every time it's shown, so the text can change.
    /// </summary>
    public sealed class Notice
    {
        /// <summary>Key for clearing - only the originator's notice goes, and its next post replaces it anyway.</summary>
        public string Source;
        /// <summary>
        /// Called on each read of Text, so it can report live progress.
        /// </summary>
        public Func<string> GetText;
        /// <summary>Runs on click; without it, a click dismisses the notice.</summary>
        public Action OnClick;
        /// <summary>
        /// Evaluated on each read of Flashing; null means not flashing.
        /// </summary>
        public Func<bool> IsFlashing;
        /// <summary>Ends the notice early once it returns true.</summary>
        public Func<bool> IsOver;
        public double ExpiresAt = double.PositiveInfinity;
    }

    private static Notice _current;

    /// <summary>
    /// Only one notice exists; posting replaces whatever was showing, whatever its source.
    /// </summary>
    public static void Post(Notice notice) => _current = notice;

    public static void Clear(string source)
    {
        // A different source's notice stays, so a clear can't remove a notice that replaced the
        // caller's.
        if (_current?.Source == source) { _current = null; }
    }

    /// <summary>What should be shown right now, or null. Expires lazily so nothing has to remember to clear it.</summary>
    public static Notice Current
    {
        get
        {
            if (_current == null) { return null; }
            bool over;
            // A callback that throws ends the notice rather than failing the caller every frame.
            try { over = Time.realtimeSinceStartupAsDouble >= _current.ExpiresAt || (_current.IsOver?.Invoke() ?? false); }
            catch { over = true; }
            if (over) { _current = null; }
            return _current;
        }
    }

    public static string Text => Current?.GetText?.Invoke() ?? string.Empty;
    public static bool Flashing => Current?.IsFlashing?.Invoke() ?? false;

    /// <summary>
    /// Runs the notice's own action, or dismisses it when it has none.
    /// </summary>
    public static void Click()
    {
        var notice = Current;
        if (notice == null) { return; }
        // With OnClick set the notice stays; that action must clear it itself if it should go.
        if (notice.OnClick != null) { notice.OnClick(); } else { _current = null; }
    }

    /// <summary>
    /// A new world has nothing to do with what was being waited on in the old one.
    /// </summary>
    public static void OnWorldTeardown() => _current = null;
}
