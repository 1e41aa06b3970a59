using ProjectM.HUD;
using Unity.Entities;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Telegraphs the recurring boss spawns from a small schedule file (boss-schedule.txt in the data directory, read at
/// launch). Settings.AlarmLeadMinutes before a spawn the alarm sounds, and the teleport button, pointed at that boss, shows
/// for a while around the spawn and flashes near it. The tick is driven from the main ticker and only acts on SolroTix
/// with the alarm switched on.
/// </summary>
internal static class BossAlarm
{
    private const string NoticeSource = "BossAlarm";
    private const double CheckIntervalSeconds = 1;
    private const double TeleportCooldownSeconds = 2;

    private static readonly string _directory = Plugin.DataDirectory;
    private static readonly string _path = Path.Combine(_directory, "boss-schedule.txt");

    // "H:mm" and "HH:mm" are 24-hour with or without the leading zero; the rest are 12-hour with or
    // without zero padding and with or without minutes ("11:00 AM" or "11 am").
    private static readonly string[] _timeFormats =
    {
        "H:mm", "HH:mm", "h:mm tt", "h:mmtt", "h tt", "htt"
    };

    private static readonly List<ScheduledEvent> _schedule = new();
    /// <summary>The resolved zone and the setting it was resolved from.</summary>
    private static string? _timeZoneSource;
    private static TimeZoneInfo _timeZone = TimeZoneInfo.Local;
    private static DateTime _lastChecked;
    private static double _nextCheckAt;
    private static Occurrence? _noticeFor;

    /// <summary>The occurrence the button projects onto, or null when no alarm is due.</summary>
    public static Occurrence? Active { get; private set; }
    public static bool Flashing { get; private set; }
    /// <summary>The soonest upcoming spawn: settings shows "next X at HH:mm".</summary>
    public static Occurrence? Next { get; private set; }

    public static IReadOnlyList<ScheduledEvent> Schedule => _schedule;
    public static string SchedulePath => _path;
    /// <summary>The zone the schedule is read in: this PC's, or the configured override - shown in settings.</summary>
    public static string TimeZoneName { get { Now(); return _timeZone.StandardName; } }

    public static bool Enabled => Settings.AlarmEnabled;

    public static void SetEnabled(bool enabled)
    {
        Settings.AlarmEnabled = enabled;
        // Clearing the last check suppresses the edge test on the forced update below, so a window
        // already open is shown without ringing.
        _lastChecked = default;   // re-arm against every upcoming time, so a window already passed can't ring at once
        // Forced so the change takes effect now instead of at the next one-second check.
        Update(force: true);
        if (enabled) AlarmSound.Play();
        else AlarmSound.Stop();
    }

    /// <summary>The starter schedule, written when the file doesn't exist yet.</summary>
    private const string DefaultSchedule = """
        # Boss alarm schedule: one boss per line as  spawn time | button label | chat command  (# starts a comment).
        # The alarm sounds BossAlarm.LeadMinutes (default 2) before each spawn time.
        # Times are 24-hour or 12-hour ("23:00" or "11:00 PM") in your PC's time zone, unless
        # BossAlarm.TimeZone is set in the .cfg. Edit this file while the game is closed.
        23:00 | Apex Judgement    | .stp tp apex
        01:00 | Prime Colossus    | .stp tp prime
        03:00 | Apex Desecrator   | .stp tp apex
        05:00 | Prime Cataclysm   | .stp tp prime
        07:00 | Apex Nightwing    | .stp tp apex
        09:00 | Prime Harbinger   | .stp tp prime
        11:00 | Apex Deathrose    | .stp tp apex
        13:00 | Prime Juggernaut  | .stp tp prime
        15:00 | Apex Worldbreaker | .stp tp apex
        17:00 | Prime Punisher    | .stp tp prime
        19:00 | Apex Sentinel     | .stp tp apex
        21:00 | Prime Vanguard    | .stp tp prime
        """;

    /// <summary>Reads boss-schedule.txt, seeding an empty directory with a starter file on first launch.</summary>
    public static void Load()
    {
        // Cleared first, so a failed read leaves an empty schedule and the alarm idle.
        _schedule.Clear();
        try
        {
            if (!File.Exists(_path))
            {
                Directory.CreateDirectory(_directory);
                // The trailing newline ends the raw literal's last line.
                File.WriteAllText(_path, DefaultSchedule + Environment.NewLine);
            }

            var line = 0;
            foreach (var raw in File.ReadAllLines(_path))
            {
                line++;
                var text = raw.Trim();
                if (text.Length == 0 || text.StartsWith('#')) continue;
                var fields = text.Split('|', StringSplitOptions.TrimEntries);
                // A line is kept only with exactly three fields, a nonempty label, a command
                // starting with '.' and a time in one of the invariant-culture formats; only its
                // time of day is used.
                if (fields.Length != 3 || fields[1].Length == 0 || !fields[2].StartsWith('.') || !DateTime.TryParseExact(fields[0], _timeFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time))
                {
                    Core.Log.LogWarning($"{_path} line {line}: expected 'time | label | .command', skipped: {raw}");
                    continue;
                }
                _schedule.Add(new ScheduledEvent(time.TimeOfDay, fields[1], fields[2]));
            }
            Core.Log.LogInfo($"Boss alarm: {_schedule.Count} scheduled bosses loaded.");
        }
        catch (Exception ex)
        {
            Core.Log.LogWarning($"Couldn't read {_path}: {ex.Message}");
        }
    }

    public readonly record struct Occurrence(ScheduledEvent Event, DateTime At);

    /// <summary>One schedule line: the spawn's time of day on the schedule's clock, the button label and the chat command.</summary>
    public sealed record ScheduledEvent(TimeSpan TimeOfDay, string Label, string Command);

    private static double _lastTeleportAt = double.NegativeInfinity;

    // MARK: Teleport

    /// <summary>Runs the active boss's teleport chat command; fired off the boss's button.</summary>
    public static void TeleportToActive()
    {
        if (Active is not { } occurrence) return;
        var now = Time.realtimeSinceStartupAsDouble;
        // A send that fails leaves the cooldown unarmed, so the click can be retried at once.
        if (now - _lastTeleportAt < TeleportCooldownSeconds) return;
        if (ChatCommandSender.TrySend(occurrence.Event.Command)) _lastTeleportAt = now;
    }

    // MARK: Tick

    public static void Tick() => Update(false);

    private static void Update(bool force)
    {
        double now = Time.realtimeSinceStartupAsDouble;
        // Throttles the schedule scan to CheckIntervalSeconds of real time; force bypasses it.
        if (!force && now < _nextCheckAt) return;
        _nextCheckAt = now + CheckIntervalSeconds;

        // Any missing precondition clears the whole state, including the edge baseline, so
        // returning later never rings for windows opened meanwhile.
        if (!Enabled || _schedule.Count == 0 || !Core.InGame || !ServerData.IsSolrotix)
        {
            Active = null;
            Next = null;
            Flashing = false;
            _lastChecked = default;
            _noticeFor = null;
            Notifications.Clear(NoticeSource);
            return;
        }

        var local = Now();
        var lead = TimeSpan.FromMinutes(Settings.AlarmLeadMinutes);
        var horizon = local + lead;

        Occurrence? cycle = null;
        Occurrence? upcoming = null;
        foreach (var scheduled in _schedule)
        {
            // The same clock slot today and tomorrow; yesterday's as well, for a boss whose alarm window is still open.
            var today = local.Date + scheduled.TimeOfDay;
            // Take today's slot if its alarm window has opened (spawn at or before now + lead),
            // else yesterday's; e.g. at 23:59 with a 2-minute lead, a 00:00 spawn resolves to
            // tomorrow's 00:00 via the next line.
            var latest = today <= horizon ? today : today.AddDays(-1);
            // Promotes to the next day's slot when that one's window is already open too, so a
            // spawn just past midnight is flagged before the date rolls over.
            if (latest.AddDays(1) <= horizon) latest = latest.AddDays(1);
            // Strictly after now: a spawn at this very minute already counts as passed and the
            // next one is tomorrow's.
            var soonest = today > local ? today : today.AddDays(1);

            // Among all bosses, the occurrence whose window opened most recently wins; its age
            // decides whether the button is shown.
            if (cycle is null || latest > cycle.Value.At) cycle = new Occurrence(scheduled, latest);
            if (upcoming is null || soonest < upcoming.Value.At) upcoming = new Occurrence(scheduled, soonest);

            // The alarm sounds when the alert window opens, lead minutes before this boss's spawn.
            // Edges only: a refresh (enable, or a reschedule) must not replay every boss already being flagged.
            var warnAt = latest - lead;
            // Rings only on a window opening between the previous check and this one; with
            // _lastChecked unset (first tick, just enabled, or after teardown) nothing rings, so a
            // long pause between ticks cannot replay past alarms either.
            if (_lastChecked != default && warnAt > _lastChecked && warnAt <= local)
            {
                Core.Log.LogInfo($"Boss alarm: {scheduled.Label} spawns at {latest:HH:mm}.");
                AlarmSound.Play();
            }
        }
        _lastChecked = local;
        Next = upcoming;

        // Minutes since the window opened: with a 2-minute lead, a spawn at 23:00 and now 22:59,
        // this is 1; double.MaxValue when no boss resolved keeps Active null.
        double minutes = cycle is { } c ? (local - (c.At - lead)).TotalMinutes : double.MaxValue;
        // The button stays for the lead plus AlarmButtonMinutes after the window opens, so it
        // outlives the spawn by AlarmButtonMinutes.
        Active = minutes < lead.TotalMinutes + Settings.AlarmButtonMinutes ? cycle : null;
        // Flashing counts from the window opening, not from the spawn.
        Flashing = Active is not null && minutes < Settings.AlarmFlashMinutes;

        // Occurrence is a record struct, so Equals compares boss and time; one notice is posted
        // per occurrence, not per tick.
        if (Active is { } live && !live.Equals(_noticeFor)) PostNotice(live);
    }

    private static void PostNotice(Occurrence occurrence)
    {
        _noticeFor = occurrence;
        Notifications.Post(new Notifications.Notice
        {
            Source = NoticeSource,
            GetText = TeleportLabel,
            OnClick = TeleportToActive,
            IsFlashing = () => Flashing && Equals(Active, occurrence),
            IsOver = () => !Equals(Active, occurrence),
        });
    }

    /// <summary>"TP Apex Judgement 14:29" - the button names the destination and carries the countdown to the spawn.</summary>
    public static string TeleportLabel()
    {
        if (Active is not { } occurrence) return "Teleport";
        var wait = Until(occurrence);
        // Past the spawn, the countdown is dropped and only the destination shows.
        return wait > TimeSpan.Zero ? $"TP {occurrence.Event.Label} {(int)wait.TotalMinutes}:{wait.Seconds:00}" : $"TP {occurrence.Event.Label}";
    }

    /// <summary>One-line account for the settings page.</summary>
    public static string StatusText()
    {
        if (!Enabled) return "Alarm off.";
        if (_schedule.Count == 0) return "No bosses in " + Path.GetFileName(_path) + ".";
        if (Next is not { } next) return "Alarm on.";
        return $"Next: {next.Event.Label} at {next.At:HH:mm} (in {FormatWait(Until(next))})";
    }

    /// <summary>"&lt;1m", "8h35" or "41m".</summary>
    public static string FormatWait(TimeSpan wait)
    {
        if (wait.TotalMinutes < 1) return "<1m";
        // Truncates: 8.58 hours shows as "8h35", 41.9 minutes as "41m".
        return wait.TotalHours >= 1 ? $"{(int)wait.TotalHours}h{wait.Minutes:00}" : $"{(int)wait.TotalMinutes}m";
    }

    public static TimeSpan Until(Occurrence occurrence) => occurrence.At - Now();

    /// <summary>The schedule's clock: this PC's local time, or the configured zone when Settings.AlarmTimeZone names one.</summary>
    private static DateTime Now()
    {
        var name = Settings.AlarmTimeZone;
        // The zone is resolved again only when the setting string changes; an unknown or blank
        // name falls back to this PC's zone.
        if (name != _timeZoneSource)
        {
            _timeZoneSource = name;
            _timeZone = TimeZoneInfo.Local;
            if (!string.IsNullOrWhiteSpace(name))
                try { _timeZone = TimeZoneInfo.FindSystemTimeZoneById(name.Trim()); }
                catch (Exception ex) { Core.Log.LogWarning($"BossAlarm.TimeZone '{name}' not found ({ex.Message}); using this PC's time zone."); }
        }
        // From UTC so the configured zone applies regardless of the PC's own.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);
    }

    public static void OnWorldTeardown()
    {
        Active = null;
        Next = null;
        Flashing = false;
        _lastChecked = default;
        _noticeFor = null;
    }
}

/// <summary>
/// Names the cast behind a DPS number: the client writes an ability's group, cast time and cast-start timestamp onto the
/// character's AbilityBar_Shared when the cast begins, so each new (group, CastStartTime) is the start of a cast. Damage
/// is then mapped onto those casts by time.
/// </summary>
internal static class CastTracker
{
    /// <summary>How long after a cast began its effects are still attributed to it.</summary>
    private const double WindowSeconds = 2;
    /// <summary>Slack on the cast's end, bridging small timing differences.</summary>
    private const double SlackSeconds = 0.1;
    private const int MaxCasts = 24;

    /// <summary>One cast: when it began on this client's clock, the ability group, its display name, and how long the
    /// cast takes (0 = instant).</summary>
    public sealed record Cast(double At, int Group, string Name, float CastTime);

    private static readonly List<Cast> _casts = [];
    private static int _lastGroup;
    /// <summary>
    /// NaN never equals any start time, so the first damaging cast after launch or teardown is
    /// always recorded.
    /// </summary>
    private static double _lastStart = double.NaN;

    /// <summary>The recent casts, oldest first: the popup's log.</summary>
    public static IReadOnlyList<Cast> Casts => _casts;

    /// <summary>The local character's live cast, once per frame. Each new damaging cast is recorded with a Core.Diag line;
    /// group 0 (no cast) and non-damaging actions are skipped.</summary>
    public static void Tick(Entity character)
    {
        if (character == Entity.Null || !character.Has<ProjectM.AbilityBar_Shared>()) return;
        var bar = character.Read<ProjectM.AbilityBar_Shared>();
        var group = bar.CastGroupPrefabGuid.GuidHash;
        // A new cast is a new group or a new start time.
        double start = bar.CastStartTime;
        // The last group and start are updated even for skipped casts, so a non-damaging cast in
        // between makes a repeat of the previous damaging one count as new.
        if (group != 0 && (group != _lastGroup || start != _lastStart) && IsDamaging(group))
        {
            var cast = new Cast(Time.realtimeSinceStartupAsDouble, group, DragUI.Data.PrefabNames.Pretty(group), bar.CastTime);
            _casts.Add(cast);
            // Keeps only the newest MaxCasts casts; attribution looks back only WindowSeconds
            // anyway.
            if (_casts.Count > MaxCasts) _casts.RemoveAt(0);
            Core.Diag($"DPS cast: {cast.Name} ({(DragUI.Data.PrefabNames.TryGet(bar.CastAbilityPrefabGuid.GuidHash, out var ability) ? ability : "-")}, cast {cast.CastTime:0.##}s).");
        }
        _lastGroup = group;
        _lastStart = start;
    }

    /// <summary>The name of the most recent cast, newest first, that began within the window before this time and whose
    /// cast had finished by it (within the slack). Null when no cast fits.</summary>
    public static string? Attribute(double at)
    {
        for (var i = _casts.Count - 1; i >= 0; i--)
        {
            var cast = _casts[i];
            // Casts are in time order, so once one is older than the window all earlier ones are
            // too.
            if (at - cast.At > WindowSeconds) break;
            // A cast still in progress at this time is passed over in favour of an older finished
            // one.
            if (cast.At + cast.CastTime <= at + SlackSeconds) return cast.Name;
        }
        return null;
    }

    /// <summary>Moves, emotes and such deal no damage: a group whose name holds one of the non-damaging words is skipped,
    /// unnamed groups count as damaging. The answer is cached per group.</summary>
    private static bool IsDamaging(int group)
    {
        if (_damaging.TryGetValue(group, out var damaging)) return damaging;
        // A group without a name matches no token and counts as damaging.
        var name = DragUI.Data.PrefabNames.TryGet(group, out var pretty) ? pretty : string.Empty;
        damaging = !NonDamaging.Any((token) => name.Contains(token, StringComparison.OrdinalIgnoreCase));
        _damaging[group] = damaging;
        return damaging;
    }

    private static readonly string[] NonDamaging = ["Interact", "Consumable", "Emote", "Mount", "Horse", "Shapeshift", "Waypoint", "Travel"];
    /// <summary>
    /// Kept across teardown: the answer depends only on the group's name.
    /// </summary>
    private static readonly Dictionary<int, bool> _damaging = [];

    /// <summary>Forgets the casts of the world being left.</summary>
    public static void OnWorldTeardown()
    {
        _casts.Clear();
        _lastGroup = 0;
        _lastStart = double.NaN;
    }
}
