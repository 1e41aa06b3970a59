using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DragUI.Data;
using ProjectM.Network;

namespace DragUI.Services;

/// <summary>
/// Reads kill announcements out of server chat messages.
///
/// A message counts as a kill when it names exactly one known V Blood, contains
/// a kill word (built-in or from the settings) and arrives on one of the
/// configured announce channels.
/// </summary>
internal static class ChatKillFeed
{
    private sealed record Alias(
        VBloodInfo Info,
        string Text, bool IsFullName, Regex Pattern, Regex PrimalPattern);

    private const string BuiltInKillWords =
        "killed,kills,slain,slew,slays,defeated,defeats,vanquished,felled,fallen,destroyed,conquered,died,downed,took down,taken down,beat,beats,beaten,beating";

    /// <summary>
    /// Titles stripped from the start of a name, so announcements that drop
    /// the title still match.
    /// </summary>
    private static readonly string[] _titles = ["General ", "Sir ", "Lord "];

    /// <summary>
    /// Extra names some kill announcements use, keyed by prefab.
    /// </summary>
    private static readonly Dictionary<string, string[]> _extraAliases = new()
    {
        ["CHAR_Forest_Wolf_VBlood"] = ["Alpha Wolf", "White Wolf"],
        ["CHAR_Vermin_DireRat_VBlood"] = ["Putrid Rat"],
        ["CHAR_Bandit_Tourok_VBlood"] = ["Quincy"],
        ["CHAR_WerewolfChieftain_Human"] = ["Wilfred"],
        ["CHAR_Spider_Queen_VBlood"] = ["Spider Queen"],
        ["CHAR_BatVampire_VBlood"] = ["Styx"],
        ["CHAR_Cursed_ToadKing_VBlood"] = ["Duke of Balaton"],
        ["CHAR_Vampire_Dracula_VBlood"] = ["Dracula"],
        ["CHAR_VHunter_CastleMan"] = ["Simon Belmont"],
        ["CHAR_Manticore_VBlood"] = ["Winged Horror"],
        ["CHAR_Gloomrot_Monster_VBlood"] = ["Adam"],
    };

    private static readonly List<Alias> _aliases = BuildAliases();

    private static List<Alias> BuildAliases()
    {
        var list = new List<Alias>();
        foreach (var info in VBloodCatalog.All)
        {
            // Full catalogue name, the part before " the ", then each of those
            // with a leading title stripped, plus any extra names.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { info.Name };
            var theIndex = info.Name.IndexOf(" the ", StringComparison.OrdinalIgnoreCase);
            if (theIndex > 0) names.Add(info.Name.Substring(0, theIndex));
            // Iterates over a copy because titles are added to the same set while looping; a
            // stripped name is not stripped again.
            foreach (var name in names.ToList())
                foreach (var title in _titles)
                    if (name.StartsWith(title, StringComparison.OrdinalIgnoreCase))
                        names.Add(name.Substring(title.Length));
            if (_extraAliases.TryGetValue(info.PrefabName, out var extras))
                names.UnionWith(extras);
            // Names shorter than three characters are dropped so they cannot whole-word match
            // common short words.
            foreach (var name in names.Where(n => n.Length >= 3))
            {
                var pattern = Regex.Escape(name.ToLowerInvariant());
                // Whole-word matching; a "primal" prefix is matched separately.
                list.Add(new Alias(
                    info, name,
                    string.Equals(name, info.Name, StringComparison.OrdinalIgnoreCase),
                    new Regex(@"\b" + pattern + @"\b", RegexOptions.Compiled),
                    new Regex(@"\bprimal\s+" + pattern + @"\b", RegexOptions.Compiled)));
            }
        }
        // Longest names first.
        return [.. list.OrderByDescending(a => a.Text.Length)];
    }

    private static readonly Regex _richText =
        new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex _whitespace =
        new(@"\s+", RegexOptions.Compiled);

    /// <summary>Identical announcements within 30 seconds are ignored.</summary>
    private static readonly Dictionary<string, double> _recentMessages = [];

    /// <summary>Channels a kill announcement was ignored on, logged once each
    /// so the log says which channel to add to ChatKillChannels.</summary>
    private static readonly HashSet<ServerChatMessageType> _loggedChannels = [];

    /// <summary>
    /// Kill words: the built-in list plus the configured ones, rebuilt when
    /// the setting changes.
    /// </summary>
    private static string _killWordsSource;
    private static Regex _killWords;

    private static Regex KillWords()
    {
        var source = Settings.ChatKillWords;
        // The regex is rebuilt only when the setting text changes; an unchanged setting reuses the
        // compiled pattern.
        if (_killWords is not null && source == _killWordsSource) return _killWords;
        var words = $"{BuiltInKillWords},{source}"
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(w => Regex.Escape(w.ToLowerInvariant())).Distinct();
        _killWords = new(@"\b(" + string.Join('|', words) + @")\b", RegexOptions.Compiled);
        _killWordsSource = source;
        return _killWords;
    }

    private static string _channelsSource;
    private static HashSet<ServerChatMessageType> _channels;

    private static HashSet<ServerChatMessageType> Channels()
    {
        var source = Settings.ChatKillChannels;
        // An empty or all-unknown channel list gives an empty set, so every kill announcement is
        // then ignored.
        if (_channels is not null && source == _channelsSource) return _channels;
        _channels = [];
        foreach (var name in source.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<ServerChatMessageType>(name, true, out var type))
                _channels.Add(type);
            else
                Core.Log.LogWarning($"ChatKillChannels: unknown channel '{name}'"
                    + " (use System, Global, Region, Team, Local, Lore).");
        }
        _channelsSource = source;
        return _channels;
    }

    /// <summary>
    /// Checks a server chat message for a V Blood kill announcement and passes
    /// a recognised kill on to the tracker.
    /// </summary>
    public static void OnServerMessage(ServerChatMessageType type, string message, long timeUtc)
    {
        if (!Settings.ReadChatKills || string.IsNullOrWhiteSpace(message)) return;

        var clean = _whitespace.Replace(_richText.Replace(message, " "), " ").Trim();
        var haystack = clean.ToLowerInvariant();

        var now = VBloodTracker.Now;
        // The key is the cleaned lower-case text, so announcements that differ only in markup,
        // spacing or case count as the same.
        if (_recentMessages.TryGetValue(haystack, out var last) && now - last < 30)
            return;
        _recentMessages[haystack] = now;
        // Pruning runs only past 200 entries and drops those older than 30 seconds; within that
        // window the dictionary can grow past 200.
        if (_recentMessages.Count > 200) PruneRecent(now);

        // Pass one looks the full V Blood names up, pass two the short names.
        // Matched names are removed from the text; a message that names more
        // than one V Blood is dropped.
        VBloodInfo found = null;
        var remaining = haystack;
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var alias in _aliases)
            {
                // Pass zero takes only full names and pass one only short names, so a full name
                // always wins over a shorter alias of another V Blood.
                if (alias.IsFullName != (pass == 0)) continue;
                if (!alias.Pattern.IsMatch(remaining)) continue;

                // A "primal" mention is removed and does not count.
                if (alias.PrimalPattern.IsMatch(remaining))
                {
                    // The primal form is cut out of the text so its bare name cannot match again
                    // for a later alias of the same boss.
                    remaining = alias.PrimalPattern.Replace(remaining, " ");
                    continue;
                }

                // A second alias of the same V Blood is allowed; only a different V Blood drops
                // the message.
                if (found is not null && found != alias.Info)
                {
                    Core.Diag($"Chat names more than one V Blood, ignored: \"{clean}\"");
                    return;
                }
                found = alias.Info;
                // Removing the matched name keeps shorter aliases inside it from matching again,
                // for example a title-stripped short name inside the full name.
                remaining = alias.Pattern.Replace(remaining, " ");
            }
            // Short names are only tried when no full name matched, so a full match never collides
            // with a short alias of another boss.
            if (found is not null) break;
        }
        if (found is null) return;

        // Kill words are checked against the text with names removed, so a kill word inside a boss
        // name does not count.
        if (!KillWords().IsMatch(remaining))
        {
            Core.Diag($"Chat mentions {found.Name} but no kill word, ignored: \"{clean}\"");
            return;
        }
        if (!Channels().Contains(type))
        {
            // HashSet.Add returns false for a channel already logged, so each ignored channel is
            // reported once per session.
            if (_loggedChannels.Add(type))
                Core.Log.LogInfo($"Kill announcement on the {type} channel ignored (not in "
                    + $"ChatKillChannels): \"{clean}\". Add {type} to ChatKillChannels if this"
                    + " is how your server announces kills.");
            return;
        }

        VBloodTracker.OnChatKill(found, MessageAgeSeconds(timeUtc), clean);
    }

    /// <summary>
    /// How long ago this announcement was posted, from the chat timestamp the
    /// server sent with it. Seconds, milliseconds since the Unix epoch and ticks
    /// are accepted; anything outside (0, 1h) of age is treated as just arrived.
    /// </summary>
    private static double MessageAgeSeconds(long timeUtc)
    {
        if (timeUtc <= 0) return 0;
        DateTimeOffset time;
        try
        {
            // Below ten billion is read as Unix seconds, below ten trillion as Unix milliseconds,
            // otherwise as .NET ticks. For example 1700000000 is seconds and 1700000000000 is
            // milliseconds.
            if (timeUtc < 10_000_000_000L)
                time = DateTimeOffset.FromUnixTimeSeconds(timeUtc);
            else if (timeUtc < 10_000_000_000_000L)
                time = DateTimeOffset.FromUnixTimeMilliseconds(timeUtc);
            else
                time = new DateTimeOffset(timeUtc, TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A timestamp past DateTimeOffset's range counts as just arrived.
            return 0;
        }
        var age = (DateTimeOffset.UtcNow - time).TotalSeconds;
        // Future timestamps and ages of an hour or more count as zero, so clock skew or stale
        // values do not shift the reported time.
        return age is > 0 and < 3600 ? age : 0;
    }

    private static void PruneRecent(double now)
    {
        foreach (var key in _recentMessages
            .Where(kv => now - kv.Value > 30).Select(kv => kv.Key).ToList())
            _recentMessages.Remove(key);
    }

    /// <summary>The recent-message memory is per world connection: a rejoin
    /// starts again from scratch.</summary>
    public static void OnWorldTeardown() => _recentMessages.Clear();
}
