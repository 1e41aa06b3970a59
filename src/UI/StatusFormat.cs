using DragUI.Services;
using Unity.Mathematics;
using UnityEngine;

namespace DragUI.UI;

internal static class StatusFormat
{
    private const string LocationColor = "#A09A9A";
    private static readonly string[] _directions = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    /// <summary>
    /// Text and colour for a boss's state: alive, the time until it respawns, or how long a respawn is overdue,
    /// with its distance and direction when known.
    /// </summary>
    public static (string text, Color color) Describe(VBloodStatus status, bool compact)
    {
        var now = VBloodTracker.Now;
        var where = Where(status);

        switch (status.State)
        {
            case HuntState.Alive:
                if (where.Length == 0) return ("Alive", Theme.Alive);
                return (compact ? where : "Alive · " + where, Theme.Alive);
            case HuntState.Respawning:
                var left = (status.RespawnExact ? "" : "~") + Clock(status.RespawnAt - now);
                return (WithLocation(compact ? left : "Respawn " + left, where), Theme.Respawning);
            case HuntState.Due:
                var over = now - status.RespawnAt;
                // A respawn up to 15 s late, or one whose time is exact, still reads as "due now"
                // rather than as overdue.
                var text = status.RespawnExact || over < 15 ? compact ? "Due" : "Respawning now"
                    : compact ? "Due +" + Clock(over) : "Due, " + Clock(over) + " over";
                return (WithLocation(text, where), Theme.Due);
            case HuntState.NotDetected:
                return (WithLocation(compact ? "Not listed" : "Not listed (dead, or not trackable yet)", where), Theme.Unknown);
            default:
                return (VBloodTracker.HasPositionData ? "-" : "...", Theme.Unknown);
        }
    }

    private static string WithLocation(string text, string where)
        => where.Length == 0 ? text : $"{text} <color={LocationColor}>· {where}</color>";

    /// <summary>Distance and compass direction from your current world position to the boss's last known position.</summary>
    private static string Where(VBloodStatus status)
    {
        if (!status.HasPosition || !Core.TryGetLocalPosition(out var me)) return string.Empty;

        var delta = status.Position - me;
        var distance = math.length(delta);
        // Within 25 units no direction is given, since a bearing over so short a distance means
        // little.
        if (distance < 25f) return "here";

        // 8 directions: the angle from north, clockwise, so a boss due east reads "E", not "W".
        var bearing = ((math.degrees(math.atan2(delta.x, delta.y)) % 360f) + 360f) % 360f;
        // Each sector is 45 degrees centred on its direction; 350 degrees rounds to 8, and % 8
        // maps it back to "N".
        var side = _directions[(int)math.round(bearing / 45f) % 8];
        // From 1000 up the distance is shown in km with one decimal: 1530 reads "1.5km".
        return (distance >= 1000f ? $"{distance / 1000f:0.0}km" : $"{distance:0}m") + " " + side;
    }

    /// <summary>m:ss, or h:mm:ss if the wait is an hour or more.</summary>
    public static string Clock(double seconds)
    {
        if (!double.IsFinite(seconds)) return "?";
        if (seconds < 0) seconds = 0;
        // The cap keeps the text to at most two hour digits.
        if (seconds > 356400) seconds = 356400; // 99h

        // Rounding up means a wait of 0.2 s still shows "0:01", not "0:00".
        var time = System.TimeSpan.FromSeconds(System.Math.Ceiling(seconds));
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes}:{time.Seconds:00}";
    }
}
