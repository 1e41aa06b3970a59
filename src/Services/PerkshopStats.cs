using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ProjectM;
using ProjectM.Network;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Reads what the server's perkshop grants and turns it into <see cref="Perk"/> entries.
///
/// This is optional. A server that doesn't run the perkshop mod never answers <c>.perk status</c>,
/// and this quietly reports nothing. When it is installed, this sends the command like any player
/// would and reads the reply like any player receives it.
///
/// The status is read page by page. Only the <c>Purchased Stats</c> and <c>Admin Flat Stats</c>
/// sections are counted, and only lines that name a real stat.
///
/// The replies to a request we just made are swallowed as they arrive. Anything else still prints
/// as normal chat.
/// </summary>
internal static class PerkshopStats
{
    /// <summary>The perkshop's own stat buff.</summary>
    public const int CarrierBuffGuid = -809648681;

    /// <summary>How long to wait for a page before concluding the server isn't running the mod.</summary>
    private const double ReplySeconds = 6.0;

    /// <summary>An emergency stop, so a server that never sends the closing page can't run this forever.</summary>
    private const int MaxPages = 6;

    /// <summary>Whether the server answered the last request.</summary>
    public static State Status { get; private set; } = State.Unknown;

    /// <summary>When it was last SUCCESSFULLY read, for the "how fresh" figure; never failure.</summary>
    public static double LastSyncAt { get; private set; } = double.NegativeInfinity;

    /// <summary>The perk-derived part of the boost, recomputed once per completed sync.</summary>
    public static IReadOnlyList<Perk> Perks => _perks;

    public enum State { Unknown, Checking, Present, Absent }

    /// <summary>Ask again now, starting from the first page. Costs one command either way.</summary>
    public static void Sync() => RequestPage(1);

    private static void RequestPage(int page)
    {
        // Only a fresh sync drops partial results; later pages keep adding to the same list.
        if (page == 1) { _collecting.Clear(); _section = null; }
        _sentAt = Time.realtimeSinceStartupAsDouble;
        // A server already known to have the mod stays Present while a resync is running, so a
        // refresh doesn't look like a lost connection.
        if (Status != State.Present) Status = State.Checking;
        ChatCommandSender.TrySend(page == 1 ? ".perk status" : $".perk status {page}");
    }

    public static void Tick()
    {
        // This only times out while Checking; a resync on a Present server that goes unanswered
        // leaves the old perks in place.
        if (Status == State.Checking && Time.realtimeSinceStartupAsDouble - _sentAt > ReplySeconds)
        {
            Status = State.Absent;
            Core.Log.LogInfo("PerkShop: no reply to '.perk status' - not on this server.");
        }
    }

    /// <returns><c>true</c> when the message WAS one of ours, so it must not be shown as chat.</returns>
    public static bool OnServerMessage(ServerChatMessageType type, string message)
    {
        // A command's reply arrives as a system message; every other channel is left alone.
        if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message)) return false;
        // Only replies that arrive within the reply window after our own request are taken; once a
        // sync completes, _sentAt is pushed to negative infinity, so later status pages print as
        // normal chat.
        if (Time.realtimeSinceStartupAsDouble - _sentAt > ReplySeconds) return false;

        // Colour and formatting tags are stripped first, so the header and stat lines can be
        // matched against plain text.
        string plain = _richText.Replace(message, string.Empty);
        Match header = _header.Match(plain);
        if (!header.Success) return false;

        // The header pattern only captures digits, so the parse can only fail on a number too
        // large for an int.
        int page = int.Parse(header.Groups["page"].Value);
        int pages = int.Parse(header.Groups["pages"].Value);

        foreach (string line in plain.Split('\n'))
        {
            string l = line.TrimEnd();
            // A line ending in a colon with no leading space starts a section, and the section
            // carries over into the next page, which is why it is only reset on page 1.
            if (l.EndsWith(':') && !l.StartsWith(' ')) { _section = l.TrimEnd(':'); continue; }
            if (_section == "Purchased Stats" && _purchased.Match(l) is { Success: true } p)
                Add(p.Groups["stat"].Value, p.Groups["v"].Value, $"PerkShop {p.Groups["key"].Value} x{p.Groups["n"].Value}");
            else if (_section == "Admin Flat Stats" && _adminFlat.Match(l) is { Success: true } a)
                Add(a.Groups["stat"].Value, a.Groups["v"].Value, "PerkShop admin grant");
        }

        // MaxPages caps the run: with a header claiming 1/50, page 6 is treated as the last one
        // and the sync completes with whatever has been collected.
        if (page < pages && page < MaxPages)
        {
            // Each page request resets the timeout, so the whole run is never limited to a single
            // six-second window.
            RequestPage(page + 1);
        }
        else
        {
            // The result is copied so that readers of Perks never see a list that is still being
            // filled.
            _perks = new(_collecting);
            Status = State.Present;
            LastSyncAt = Time.realtimeSinceStartupAsDouble;
            _sentAt = double.NegativeInfinity;
            Core.Log.LogInfo($"PerkShop: {_perks.Count} stat perk(s) read.");
        }
        return true;
    }

    private static void Add(string statName, string value, string source)
    {
        // The match ignores case, and lines naming anything that isn't a UnitStatType are dropped.
        if (!System.Enum.TryParse(statName, true, out UnitStatType stat)) return;            // not a real stat
        // A comma is treated as the decimal point, so "1,5" reads as 1.5; a value such as
        // "1.000,5" no longer parses and is skipped.
        if (!float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            return;
        _collecting.Add(new Perk(stat, v, source));
    }

    public static void OnWorldTeardown()
    {
        Status = State.Unknown;
        _perks = new();
        _collecting.Clear();
        _sentAt = double.NegativeInfinity;
        LastSyncAt = double.NegativeInfinity;
    }

    /// <summary>The section of the status page being read, such as <c>Purchased Stats</c> or <c>Admin Flat Stats</c>.</summary>
    private static string _section;

    private static readonly Regex _header = new(@"^=== PerkShop Status Page (?<page>\d+)/(?<pages>\d+) ===", RegexOptions.Compiled);
    /// <summary>
    /// The pattern reads lines like "  key x3 = +12.5 PhysicalPower"; the leading plus is optional
    /// and the value may be negative.
    /// </summary>
    private static readonly Regex _purchased = new(@"^\s*(?<key>\S+) x(?<n>\d+) = \+?(?<v>-?[\d.,]+) (?<stat>\w+)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// The pattern reads lines like "  PhysicalPower +12.5".
    /// </summary>
    private static readonly Regex _adminFlat = new(@"^\s*(?<stat>\w+) \+?(?<v>-?[\d.,]+)\s*$", RegexOptions.Compiled);
    private static readonly Regex _richText = new(@"<[^>]*>", RegexOptions.Compiled);

    private static readonly List<Perk> _collecting = new();
    private static List<Perk> _perks = new();
    private static double _sentAt = double.NegativeInfinity;

    /// <summary>One stat the perkshop grants, with the line that justified it.</summary>
    public sealed record Perk(UnitStatType Stat, float Value, string Source);
}
