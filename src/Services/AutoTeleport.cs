using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ProjectM.Network;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Answers incoming /tp requests automatically, and turns the system message the
/// server sends -- "X has requested to teleport to you" -- into a clickable notice
/// in the DragUI notification panel.
///
/// The answer itself is the server command .stp tpa <name>, sent through ChatCommandSender.
/// </summary>
internal static class AutoTeleport
{
    /// <summary>Server message -> who asked.</summary>
    private static readonly Regex _request =
        new(@"^(?<name>[^\s.""]\S*) has requested to teleport to you(?:, you have (?<secs>\d+) seconds)?",
            RegexOptions.Compiled);

    /// <summary>Accepting while the requester is in combat fails; the request stays live.</summary>
    private static readonly Regex _requesterInCombat = new(
        @"^Player (?<name>\S+) is currently in combat and cannot teleport",
        RegexOptions.Compiled);

    /// <summary>The accept went through; the request is over.</summary>
    private static readonly Regex _teleported =
        new(@"^Player (?<name>\S+) has teleported to you", RegexOptions.Compiled);

    /// <summary>"You do not have a pending request from X." -- X timed out or withdrew it.</summary>
    private static readonly Regex _noPending =
        new(@"^You do not have a pending request from (?<name>\S+?)\.?$", RegexOptions.Compiled);

    /// <summary>
    /// The server announces a denial with this message, and it ends the entry.
    /// </summary>
    private static readonly Regex _denied =
        new(@"^Player (?<name>\S+) has been denied your teleport request", RegexOptions.Compiled);

    /// <summary>
    /// Rich-text tags are stripped first, so the patterns match the plain message.
    /// </summary>
    private static readonly Regex _richText = new("<[^>]*>", RegexOptions.Compiled);

    /// <summary>Live requests, keyed by requester name.</summary>
    private static readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);

    private const double RetrySeconds = 3.0;
    private const double DefaultExpirySeconds = 30.0;

    /// <summary>
    /// How long after a manual accept/deny before another is allowed. Long enough that a held key
    /// or a stray double-fire sends one command instead of a burst; short enough that an
    /// intentional choice never feels sticky.
    /// </summary>
    private const double AnswerCooldownSeconds = 1.0;
    /// <summary>
    /// Starts at negative infinity so the first manual answer is never blocked by the cooldown.
    /// </summary>
    private static double _lastAnswerAt = double.NegativeInfinity;
    /// <summary>
    /// Remembers the most recent accepted name, because the "you are in" failure message does not
    /// name the requester.
    /// </summary>
    private static string _lastAccepted;

    /// <summary>Plain-data view of the live requests, for the menu and the HUD window.</summary>
    public readonly record struct Request(string Name, double SecondsLeft);

    public static bool Enabled => Settings.AutoTeleportEnabled;

    public static IReadOnlyList<Request> Requests
    {
        get
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Remaining time is floored at 0, and the soonest-expiring requests are listed first.
            return _pending.Select(p => new Request(p.Key, Math.Max(0, p.Value.ExpiresAt - now)))
                .OrderBy(r => r.SecondsLeft).ToList();
        }
    }

    public static int PendingCount => _pending.Count;

    /// <summary>Driven by the menu toggle. Turning auto off deliberately does not reject what's pending.</summary>
    public static void SetEnabled(bool enabled)
    {
        Settings.AutoTeleportEnabled = enabled;
        // The loop iterates over a copy because Accept can run during it.
        foreach (var (name, req) in _pending.ToList())
        {
            req.Auto = enabled && Allowed(name);
            // Any pending retry is cleared; requests that are still auto get a fresh accept
            // straight away.
            req.RetryAt = double.PositiveInfinity;
            if (req.Auto) Accept(name);
        }

        Core.Log.LogInfo($"Auto-accept teleport requests {(enabled ? "on" : "off")}.");
    }

    /// <summary>The notification's click handler.</summary>
    public static void AcceptManually(string name)
    {
        var now = Time.realtimeSinceStartupAsDouble;
        if (now - _lastAnswerAt < AnswerCooldownSeconds) return;
        _lastAnswerAt = now;
        Accept(name);
    }

    public static void Deny(string name)
    {
        var now = Time.realtimeSinceStartupAsDouble;
        if (now - _lastAnswerAt < AnswerCooldownSeconds) return;
        _lastAnswerAt = now;
        // Denying rejects the request from that player with .stp tpd; the server then announces
        // the denial, which clears the entry.
        if (_pending.TryGetValue(name, out var req)) req.RetryAt = double.PositiveInfinity;
        // The command is sent even when no entry is tracked for that name.
        ChatCommandSender.TrySend(".stp tpd " + name);
    }

    /// <summary>
    /// Runs for every server chat message; only system messages are considered.
    /// </summary>
    public static void OnServerMessage(ServerChatMessageType type, string message)
    {
        if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message)) return;
        var text = _richText.Replace(message, string.Empty).Trim();
        var now = Time.realtimeSinceStartupAsDouble;

        Match m;
        if ((m = _request.Match(text)).Success)
        {
            var name = m.Groups["name"].Value;
            // Without a seconds clause the request is assumed to last 30s.
            var secs = int.TryParse(m.Groups["secs"].Value, out var s) ? s : DefaultExpirySeconds;
            var auto = Enabled && Allowed(name);
            // A repeated request from the same name replaces the earlier entry and resets its
            // expiry.
            _pending[name] = new Pending { ExpiresAt = now + secs, Auto = auto };
            if (auto) Accept(name);
            else
            {
                if (Enabled) Core.Log.LogInfo($"Teleport request from {name} not auto-accepted (not in AutoTeleport.OnlyFrom).");
                // Requests that are not auto-accepted become a notice, and that notice ends when
                // the entry is removed.
                PostNotice(name);
            }
        }
        else if ((m = _requesterInCombat.Match(text)).Success)
            ScheduleRetry(m.Groups["name"].Value, now);
        else if (
            text.StartsWith("Teleport failed: you are in", StringComparison.Ordinal) &&
            _lastAccepted != null)
            ScheduleRetry(_lastAccepted, now);
        else if ((m = _teleported.Match(text)).Success)
        {
            _pending.Remove(m.Groups["name"].Value);
            Core.Log.LogInfo($"Teleport accepted: {m.Groups["name"].Value} teleported to you.");
        }
        else if ((m = _noPending.Match(text)).Success || (m = _denied.Match(text)).Success)
            _pending.Remove(m.Groups["name"].Value);
    }

    /// <summary>Called periodically. Handles expiry and the retries that combat forces.</summary>
    public static void Tick()
    {
        if (_pending.Count == 0) return;
        var now = Time.realtimeSinceStartupAsDouble;
        foreach (var (name, req) in _pending.ToList())
        {
            // Expiry is checked before retry, so a request past its deadline is never accepted
            // again.
            if (now >= req.ExpiresAt) _pending.Remove(name);
            else if (now >= req.RetryAt) Accept(name);
        }
    }

    private static void PostNotice(string name)
    {
        Notifications.Post(new Notifications.Notice
        {
            Source = "Teleport",
            // The countdown is re-read each time the text is asked for, not fixed at post time.
            GetText = () =>
                _pending.TryGetValue(name, out var req)
                    ? $"Accept TP: {name} {Math.Max(0, (int)(req.ExpiresAt - Time.realtimeSinceStartupAsDouble))}s"
                    : "Accept TP: " + name,
            OnClick = () => AcceptManually(name),
            IsFlashing = () => true,
            IsOver = () => !_pending.ContainsKey(name),
        });
    }

    /// <summary>
    /// Re-tries an auto-accept. The server keeps the request live, so a combat rejection is
    /// just a delayed accept. Only ever armed for our own auto-managed requests.
    /// </summary>
    private static void ScheduleRetry(string name, double now)
    {
        if (!_pending.TryGetValue(name, out var req) || !req.Auto) return;
        // A retry is armed only if it would land before expiry; otherwise the request simply
        // lapses.
        if (now + RetrySeconds < req.ExpiresAt) req.RetryAt = now + RetrySeconds;
    }

    private static void Accept(string name)
    {
        // Accepting disarms any pending retry; a later combat rejection re-arms it.
        if (_pending.TryGetValue(name, out var req)) req.RetryAt = double.PositiveInfinity;
        _lastAccepted = name;
        if (ChatCommandSender.TrySend(".stp tpa " + name)) Core.Diag($"Accepting teleport request from {name}.");
    }

    /// <summary>Empty/unset allows everyone; otherwise a case-insensitive name list.</summary>
    private static bool Allowed(string name)
    {
        var raw = Settings.AutoTeleportOnlyFrom;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        // Entries are trimmed and empty ones dropped, so "a, ,b" allows a and b.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
    }

    public static void OnWorldTeardown()
    {
        // Requests do not carry over to another world.
        _pending.Clear();
        _lastAccepted = null;
    }

    private sealed class Pending
    {
        public double ExpiresAt;
        public bool Auto;
        public double RetryAt = double.PositiveInfinity;
    }
}
