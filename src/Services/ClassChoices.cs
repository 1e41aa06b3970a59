/*
 * Sends Bloodcraft class chat commands one at a time and reads the system chat replies to learn
 * the current class, each class's weapon and blood stat synergies, the synergy multiplier and the
 * class change cost. Request, RequestAll and Change add asks to _queue, and Pump sends the head
 * and makes it _inFlight. OnServerMessage strips rich text and lets Claim parse the reply
 * according to the in-flight kind. Tick closes the ask after a quiet spell or a timeout and pumps
 * the next, so Tick must run regularly for queued asks to go out. Chat results are weighed against
 * the cached BloodcraftStats values wherever both exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using ProjectM.HUD;
using ProjectM.Network;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Bloodcraft reports classes, synergies and costs through chat, so DragUI asks through the same
/// chat commands and reads the answers, one question at a time.
/// </summary>
internal static class ClassChoices
{
    // A question is only closed once nothing has arrived for this long.
    private const double QuietSeconds = 0.4;
    /// <summary>
    /// An ask that has claimed no reply at all is dropped after this many seconds.
    /// </summary>
    private const double TimeoutSeconds = 4.0;
    /// <summary>
    /// Enqueue refuses a command sent within this window, even if the send failed; Reload clears
    /// the record so it can ask again at once.
    /// </summary>
    private const double RetrySeconds = 60.0;

    private const string EmptyItem = "LocalizationKey.Empty";
    /// <summary>
    /// These are matched against the reply after rich text is removed and it is trimmed: Disabled
    /// must be the whole line, the other three only its start.
    /// </summary>
    private const string InvalidClass = "Invalid class, use";
    private const string Disabled = "Classes are not enabled.";
    private const string ClassBuffsOn = "You have class buffs enabled";
    private const string NoClassYet = "You haven't selected a class yet";

    /// <summary>
    /// Removes any angle-bracket tag, so "&lt;color=red&gt;Weapon&lt;/color&gt;" becomes "Weapon"
    /// before any pattern is tried.
    /// </summary>
    private static readonly Regex _richText = new("<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// A block header such as "Foo stat synergies [x1.5]:" gives class "Foo" and multiplier "1.5";
    /// the space before the bracket is optional.
    /// </summary>
    private static readonly Regex _header = new(
        @"^(?<class>.+?) stat synergies ?\[x(?<mult>[^\]]+)\]:$", RegexOptions.Compiled);

    /// <summary>
    /// Matches one "Stat (Weapon)" or "Stat (Blood)" piece; a line is split on ", " and every piece
    /// must match, and \w+ allows no spaces in stat names.
    /// </summary>
    private static readonly Regex _entry = new(
        @"^(?<stat>\w+) \((?<kind>Weapon|Blood)\)$", RegexOptions.Compiled);

    /// <summary>
    /// Trailing dots are optional, so "No stat synergies found for Foo." and the same line without
    /// the dot both give "Foo".
    /// </summary>
    private static readonly Regex _noSynergies = new(
        @"^(?:Couldn't find stat synergies for|No stat synergies found for) (?<class>.+?)\.*$", RegexOptions.Compiled);

    private static readonly Regex _selected = new(
        @"^You've selected (?<class>.+)!$", RegexOptions.Compiled);
    private static readonly Regex _changed = new(
        @"^Class changed to (?<class>.+)!$", RegexOptions.Compiled);
    /// <summary>
    /// The item group is greedy up to the last "x" before the digits, so "(Gem x10)" gives item
    /// "Gem " and quantity "10"; SetCost trims the item.
    /// </summary>
    private static readonly Regex _already = new(
        @"^You've already selected (?<class>.+?), use '\.class c \[Class\]' to change\. \((?<item>.*)x(?<qty>\d+)\)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Carries the same item and qty groups as _already, so SetCost reads all three the same way.
    /// </summary>
    private static readonly Regex _notEnough = new(
        @"^You do not have enough of the required item to change classes \((?<item>.*)x(?<qty>\d+)\)$",
        RegexOptions.Compiled);
    private static readonly Regex _failedRemove = new(
        @"^Failed to remove enough of the item required \((?<item>.*)x(?<qty>\d+)\)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Keyed by 1-based class id; an empty Synergy records that the class was answered with no
    /// synergies, which keeps SynergiesKnown true.
    /// </summary>
    private static readonly Dictionary<int, Synergy> _chatSynergies = new();
    private static string _chatMultiplier = string.Empty;
    /// <summary>
    /// -1 means not yet known from chat, 0 means no class, otherwise a 1-based class id; the time
    /// starts at negative infinity so cached progress wins until chat reports something.
    /// </summary>
    private static int _chatCurrent = -1;
    private static double _chatCurrentAt = double.NegativeInfinity;

    /// <summary>
    /// Set by the "Classes are not enabled." reply; Request and RequestAll then send nothing until
    /// Reload or OnWorldTeardown clears it.
    /// </summary>
    private static bool _disabled;
    /// <summary>
    /// These three are written only by SetCost.
    /// </summary>
    private static bool _costKnown;
    private static string _costItem = string.Empty;
    private static int _costQuantity;

    /// <summary>
    /// Current and Synergies replies are parsed the same way; Change is the default branch in
    /// Claim.
    /// </summary>
    private enum Kind { Current, Synergies, Cost, Change }

    /// <summary>
    /// Command is also the key for duplicate checks in Enqueue and for the retry times in _askedAt.
    /// </summary>
    private sealed class Ask
    {
        public Kind Kind;
        public int ClassId;
        public string Command = string.Empty;
    }

    private sealed class Synergy
    {
        public readonly HashSet<string> Weapon = new(StringComparer.Ordinal);
        public readonly HashSet<string> Blood = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The head is sent next; Change inserts at index 0 so a class change goes ahead of waiting
    /// questions.
    /// </summary>
    private static readonly List<Ask> _queue = new();
    private static readonly Dictionary<string, double> _askedAt = new(StringComparer.Ordinal);

    /// <summary>
    /// The single ask awaiting replies; while it is set, Pump sends nothing more.
    /// </summary>
    private static Ask? _inFlight;
    /// <summary>
    /// Becomes true with the first claimed message; it gates entry lines in ClaimSynergies and
    /// picks the quiet test over the timeout test in Tick.
    /// </summary>
    private static bool _gotReply;
    private static double _sentAt;
    private static double _lastReplyAt;
    /// <summary>
    /// The Synergy that entry lines are added to; a header replaces it, and Pump and Tick clear it.
    /// </summary>
    private static Synergy? _reading;

    /// <summary>
    /// Ids run from 1 to the number of class names, and each id indexes ClassNames at id - 1.
    /// </summary>
    public static IEnumerable<int> ClassIds => Enumerable.Range(1, BloodcraftStats.ClassNames.Length);
    public static string Label(int classId) => BloodcraftStats.ClassLabel(classId);

    public static bool ClassesDisabled => _disabled;

    // The cached Bloodcraft values and the chat answer are compared by age: the newer one wins.
    public static bool CurrentKnown => BloodcraftStats.ProgressKnown || _chatCurrent >= 0;

    /// <summary>
    /// When cached progress is unknown this returns _chatCurrent, which is -1 if chat has said
    /// nothing; on equal timestamps the cached class wins.
    /// </summary>
    public static int CurrentId =>
        BloodcraftStats.ProgressKnown && BloodcraftStats.ProgressAt >= _chatCurrentAt
            ? BloodcraftStats.ClassId : _chatCurrent;

    /// <summary>
    /// Empty both for no class (0) and for unknown (-1).
    /// </summary>
    public static string ClassName => CurrentId > 0 ? Label(CurrentId) : string.Empty;

    // The multiplier read from chat is kept as Bloodcraft wrote it.
    public static string Multiplier => BloodcraftStats.ConfigKnown
        ? BloodcraftStats.SynergyMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
        : _chatMultiplier;

    // Nothing is drawn about the class until its synergies are known too, so the window never
    // shows the assumption only to correct it a second later.
    public static bool Known => CurrentKnown && (CurrentId == 0 || SynergiesKnown(CurrentId));

    /// <summary>
    /// False whenever there is no class or the class is not known.
    /// </summary>
    public static bool Has(bool weapon, StatChoices.Stat stat) =>
        CurrentId > 0 && HasSynergy(CurrentId, weapon, stat);

    // Chat answers hold stat names, the cached config holds stat codes.
    public static bool SynergiesKnown(int classId) =>
        BloodcraftStats.ConfigKnown || _chatSynergies.ContainsKey(classId);

    /// <summary>
    /// Once the config is known the chat sets are ignored, even if they hold data.
    /// </summary>
    private static bool HasSynergy(int classId, bool weapon, StatChoices.Stat stat)
    {
        if (BloodcraftStats.ConfigKnown)
        {
            return BloodcraftStats.TryGetSynergies(classId, out IReadOnlyCollection<int> w, out IReadOnlyCollection<int> b)
                   && (weapon ? w : b).Contains(stat.Code);
        }
        return _chatSynergies.TryGetValue(classId, out Synergy? synergy)
               && (weapon ? synergy!.Weapon : synergy!.Blood).Contains(stat.Key);
    }

    /// <summary>
    /// Labels come out in the order of the StatChoices list, filtered to the class's synergies.
    /// </summary>
    public static IEnumerable<string> SynergyLabels(int classId, bool weapon) =>
        (weapon ? StatChoices.Weapon : StatChoices.Blood).Stats.Where(s => HasSynergy(classId, weapon, s)).Select(s => s.Label);

    public static bool CostKnown => _costKnown;

    // A cost with no quantity, no item or the empty localisation key means the change is free.
    public static bool CostFree => _costQuantity <= 0 || _costItem.Length == 0 || _costItem == EmptyItem;
    /// <summary>
    /// For example "Gem x10"; meaningful only when CostKnown.
    /// </summary>
    public static string CostText => $"{_costItem} x{_costQuantity}";

    /// <summary>
    /// Text for the player, set by Change, by replies to a Change ask, by send failures and by
    /// timeouts; Reload and OnWorldTeardown reset it to null.
    /// </summary>
    public static string? Status { get; private set; }
    /// <summary>
    /// True while a change is sent or waiting; Change refuses a second one during that time.
    /// </summary>
    public static bool ChangePending => _inFlight?.Kind == Kind.Change || _queue.Any(a => a.Kind == Kind.Change);

    // ------------------------------------------------------------------ asking

    public static void Request()
    {
        if (_disabled) return;

        // The bare ".class lst" answers with the player's own class header, which sets the current
        // class; synergies are asked for on a later call once the class is known.
        if (!CurrentKnown) { Enqueue(Kind.Current, 0, ".class lst"); return; }
        if (CurrentId > 0 && !SynergiesKnown(CurrentId))
            Enqueue(Kind.Synergies, CurrentId, ".class lst " + BloodcraftStats.ClassNames[CurrentId - 1]);
    }

    // The class window asks about the synergies of every class and the cost of the current one.
    public static void RequestAll()
    {
        // Called first so the current-class question is queued ahead of the per-class ones.
        Request();
        if (_disabled) return;

        foreach (int id in ClassIds)
            if (!SynergiesKnown(id))
                Enqueue(Kind.Synergies, id, ".class lst " + BloodcraftStats.ClassNames[id - 1]);

        // Needs a chosen class; for a player who has one, ".class s" answers with the
        // already-selected line carrying the cost.
        if (!_costKnown && CurrentKnown && CurrentId > 0)
            Enqueue(Kind.Cost, CurrentId, ".class s " + BloodcraftStats.ClassNames[CurrentId - 1]);
    }

    // Forgets what chat said and asks again; a change that is waiting stays queued.
    public static void Reload()
    {
        // The cost item and quantity stay, only _costKnown is cleared, and the in-flight ask keeps
        // running to completion.
        _chatSynergies.Clear();
        _chatMultiplier = string.Empty;
        _chatCurrent = -1;
        _chatCurrentAt = double.NegativeInfinity;
        _disabled = false;
        _costKnown = false;

        _askedAt.Clear();
        _queue.RemoveAll(a => a.Kind != Kind.Change);
        Status = null;

        RequestAll();
    }

    public static void Change(int classId)
    {
        // Accepts only 1-based ids within ClassNames.
        if (classId < 1 || classId > BloodcraftStats.ClassNames.Length) return;
        if (ChangePending || !CurrentKnown) return;

        string name = BloodcraftStats.ClassNames[classId - 1];
        // With no class the pick uses ".class s" and is free; otherwise ".class c" is sent. The
        // ask skips Enqueue, so the retry window does not apply to it.
        bool first = CurrentId == 0;
        _queue.Insert(0, new Ask
        {
            Kind = Kind.Change,
            ClassId = classId,
            Command = first ? ".class s " + name : ".class c " + name,
        });
        Status = (first ? "Picking" : "Changing to") + " " + Label(classId) + "...";
        Pump();
    }

    private static void Enqueue(Kind kind, int classId, string command)
    {
        // The same command already in flight or queued is not added twice.
        if (_inFlight?.Command == command || _queue.Any(a => a.Command == command)) return;

        // A question already asked is not repeated until RetrySeconds have passed.
        if (_askedAt.TryGetValue(command, out double asked)
            && Time.realtimeSinceStartupAsDouble - asked < RetrySeconds) return;

        _queue.Add(new Ask { Kind = kind, ClassId = classId, Command = command });
        Pump();
    }

    /// <summary>
    /// Sends asks until one goes out; a failed send is dropped and the loop tries the next, so a
    /// failing sender can empty the queue.
    /// </summary>
    private static void Pump()
    {
        while (_inFlight == null && _queue.Count > 0)
        {
            Ask ask = _queue[0];
            _queue.RemoveAt(0);

            double now = Time.realtimeSinceStartupAsDouble;
            // Recorded before the send, so a failed attempt also starts the RetrySeconds window.
            _askedAt[ask.Command] = now;

            if (!ChatCommandSender.TrySend(ask.Command))
            {
                if (ask.Kind == Kind.Change) Status = "Couldn't send the command (not in game?).";
                continue;
            }

            _inFlight = ask;
            _gotReply = false;
            _sentAt = now;
            _reading = null;
            Core.Diag($"Classes: sent {ask.Command}.");
        }
    }

    /// <summary>
    /// Example: sent at 10.0 with replies at 10.3 and 10.5, the ask closes at the first Tick at or
    /// after 10.9; with no reply it closes at or after 14.0.
    /// </summary>
    public static void Tick()
    {
        if (_inFlight == null) return;

        double now = Time.realtimeSinceStartupAsDouble;
        if (!(_gotReply ? now - _lastReplyAt >= QuietSeconds : now - _sentAt >= TimeoutSeconds)) return;

        if (!_gotReply)
        {
            Core.Diag($"Classes: no answer to {_inFlight.Command}.");
            if (_inFlight.Kind == Kind.Change)
                Status = "No answer from the server: is Bloodcraft running with classes on?";
        }
        else
        {
            Core.Diag($"Classes: {_inFlight.Command} answered; class {(CurrentKnown ? CurrentId.ToString() : "?")}, "
                + $"synergies for {string.Join(", ", ClassIds.Where(SynergiesKnown))}, "
                + $"cost {(_costKnown ? (CostFree ? "free" : CostText) : "?")}.");
        }

        // Clearing the in-flight ask lets Pump send the next queued one.
        _inFlight = null;
        _reading = null;
        Pump();
    }

    // True when the message was one of the class answers, so it can be left out of the chat window.
    public static bool OnServerMessage(ServerChatMessageType type, string message)
    {
        // Only system messages can be class answers; any other type is left for the chat window.
        if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message)) return false;
        string text = _richText.Replace(message, string.Empty).Trim();

        // A message claimed by the in-flight ask both extends the quiet window and is hidden from
        // chat.
        if (_inFlight != null && Claim(_inFlight, text))
        {
            _gotReply = true;
            _lastReplyAt = Time.realtimeSinceStartupAsDouble;
            return true;
        }

        // A class picked or changed outside the window is still noted.
        var said = _selected.Match(text);
        if (!said.Success) said = _changed.Match(text);
        if (said.Success)
        {
            // ParseClass returns 0 for unknown names, so only recognised classes are recorded;
            // these messages are still shown in chat.
            int id = ParseClass(said.Groups["class"].Value);
            if (id > 0) SetCurrent(id);
        }
        return false;
    }

    private static bool Claim(Ask ask, string text)
    {
        switch (ask.Kind)
        {
            case Kind.Current:
            case Kind.Synergies:
                return ClaimSynergies(ask, text);
            case Kind.Cost:
                return ClaimCost(text);
            default:
                return ClaimChange(ask, text);
        }
    }

    /// <summary>
    /// Claims headers, entry lines, "no synergies" lines, invalid-class and disabled replies;
    /// anything else returns false and reaches chat.
    /// </summary>
    private static bool ClaimSynergies(Ask ask, string text)
    {
        var header = _header.Match(text);
        if (header.Success)
        {
            int id = ParseClass(header.Groups["class"].Value);
            // An unrecognised header name falls back to the asked class; for a Current ask that id
            // is 0, so nothing is stored and _reading stays null.
            if (id == 0) id = ask.ClassId;

            _chatMultiplier = header.Groups["mult"].Value.Trim();
            // Each header starts a fresh Synergy, replacing any earlier one for that class.
            _reading = id <= 0 ? null : _chatSynergies[id] = new Synergy();
            if (ask.Kind == Kind.Current && id > 0) SetCurrent(id);
            return true;
        }

        // Entry lines only count once an answer to this question has begun.
        string[] parts = text.Split(", ");
        // With _reading null the lines are still claimed so they stay out of chat, but their stats
        // are discarded.
        if (_gotReply && parts.All(p => _entry.IsMatch(p)))
        {
            if (_reading != null)
                foreach (string part in parts)
                {
                    var entry = _entry.Match(part);
                    (entry.Groups["kind"].Value == "Weapon" ? _reading.Weapon : _reading.Blood)
                        .Add(entry.Groups["stat"].Value);
                }
            return true;
        }

        var none = _noSynergies.Match(text);
        if (none.Success)
        {
            int id = ParseClass(none.Groups["class"].Value);
            if (id == 0) id = ask.ClassId;

            // No synergies is an answer too, and it stops the window asking.
            if (id > 0) _chatSynergies[id] = new Synergy();
            if (ask.Kind == Kind.Current && id > 0) SetCurrent(id);
            return true;
        }

        // For the plain question "Invalid class" means the player has none.
        if (text.StartsWith(InvalidClass, StringComparison.Ordinal))
        {
            // A Synergies ask records an empty set here, so the invalid class is not asked about
            // again.
            if (ask.Kind == Kind.Current) SetCurrent(0);
            else if (ask.ClassId > 0) _chatSynergies[ask.ClassId] = new Synergy();
            return true;
        }

        // Marks classes off for the session and, for a Current ask, treats the player as having no
        // class.
        if (text == Disabled) { _disabled = true; if (ask.Kind == Kind.Current) SetCurrent(0); return true; }
        return false;
    }

    /// <summary>
    /// Only the already-selected line carries a cost; other claimed lines just count as a reply.
    /// </summary>
    private static bool ClaimCost(string text)
    {
        var already = _already.Match(text);
        if (already.Success)
        {
            int id = ParseClass(already.Groups["class"].Value);
            if (id > 0) SetCurrent(id);
            SetCost(already);
            return true;
        }

        // With no class chosen yet, the cost check picks the class itself.
        var selected = _selected.Match(text);
        if (selected.Success)
        {
            int id = ParseClass(selected.Groups["class"].Value);
            if (id > 0) SetCurrent(id);
            Core.Log.LogInfo($"Classes: the cost check picked {selected.Groups["class"].Value}, as no class was chosen yet.");
            return true;
        }

        // Claimed with no state change, so they close the ask and stay out of chat.
        return text.StartsWith(InvalidClass, StringComparison.Ordinal) || text == Disabled;
    }

    /// <summary>
    /// ".class c" answers with the changed line and ".class s" with the selected line, so both are
    /// tried.
    /// </summary>
    private static bool ClaimChange(Ask ask, string text)
    {
        var changed = _changed.Match(text);
        if (!changed.Success) changed = _selected.Match(text);
        if (changed.Success)
        {
            int id = ParseClass(changed.Groups["class"].Value);
            // An unrecognised name falls back to the requested class.
            if (id == 0) id = ask.ClassId;
            SetCurrent(id);
            Status = "You're now " + Label(id) + ".";
            return true;
        }

        var notEnough = _notEnough.Match(text);
        if (notEnough.Success) { SetCost(notEnough); Status = "Not enough items: changing class costs " + CostText + ". Nothing changed."; return true; }

        var failedRemove = _failedRemove.Match(text);
        if (failedRemove.Success) { SetCost(failedRemove); Status = "The server couldn't take the items, so nothing changed."; return true; }

        var already = _already.Match(text);
        if (already.Success)
        {
            int id = ParseClass(already.Groups["class"].Value);
            if (id > 0) SetCurrent(id);
            SetCost(already);
            Status = "You already have a class (" + already.Groups["class"].Value + "). Click again to change it.";
            return true;
        }

        if (text.StartsWith(ClassBuffsOn, StringComparison.Ordinal))
        {
            Status = "Your class passives are on: turn them off with .class passives, then try again.";
            return true;
        }
        if (text.StartsWith(NoClassYet, StringComparison.Ordinal))
        {
            // Resetting to 0 makes the next Change send ".class s".
            SetCurrent(0);
            Status = "You have no class yet. Click it again to pick it (free).";
            return true;
        }
        if (text.StartsWith(InvalidClass, StringComparison.Ordinal))
        {
            Status = "The server didn't recognise that class.";
            return true;
        }
        if (text == Disabled) { _disabled = true; Status = "Classes are turned off on this server."; return true; }
        return false;
    }

    /// <summary>
    /// The timestamp lets CurrentId prefer this over older cached progress.
    /// </summary>
    private static void SetCurrent(int id)
    {
        _chatCurrent = id;
        _chatCurrentAt = Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>
    /// A quantity that fails to parse, such as one too large for an int, becomes 0, which CostFree
    /// treats as a free change.
    /// </summary>
    private static void SetCost(Match match)
    {
        _costItem = match.Groups["item"].Value.Trim();
        _costQuantity = int.TryParse(match.Groups["qty"].Value,
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int qty) ? qty : 0;
        _costKnown = true;
    }

    // Class names are matched without spaces and regardless of case.
    private static int ParseClass(string name)
    {
        // For example "Foo Bar" becomes "FooBar" and is compared to ClassNames ignoring case;
        // FindIndex gives -1 when none matches, so the result is 0.
        string compact = name.Replace(" ", string.Empty).Trim();
        return Array.FindIndex(BloodcraftStats.ClassNames,
            c => string.Equals(c, compact, StringComparison.OrdinalIgnoreCase)) + 1;
    }

    /// <summary>
    /// Unlike Reload this also drops the in-flight ask, any pending change and the cost item, and
    /// asks nothing new.
    /// </summary>
    public static void OnWorldTeardown()
    {
        _chatSynergies.Clear();
        _chatMultiplier = string.Empty;
        _chatCurrent = -1;
        _chatCurrentAt = double.NegativeInfinity;
        _disabled = false;
        _costKnown = false;
        _costItem = string.Empty;
        _costQuantity = 0;
        _queue.Clear();
        _askedAt.Clear();
        _inFlight = null;
        _reading = null;
        _gotReply = false;
        Status = null;
    }
}
