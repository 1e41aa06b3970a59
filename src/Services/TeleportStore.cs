using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Mirror of the player's ScarletTeleports teleports (<c>.stp</c>).
///
/// <c>.stp ltp</c> prints the whole list into the chat, so <see cref="Refresh"/> sends
/// it silently, reads the lines the server sends back and swallows them. The list isn't
/// kept between worlds, only in memory - fetching it is one message whenever the
/// browser opens. Saved hotkeys and the server's cap persist per character, so hotkeys
/// work before the panel has ever been opened.
/// </summary>
internal static class TeleportStore
{
    /// <summary>ScarletTeleports' default cap on personal teleports.</summary>
    public const int DefaultMax = 3;

    /// <summary>
    /// Markup tags are stripped before any pattern runs, so the anchored patterns below match only
    /// the plain text the server sent.
    /// </summary>
    static readonly Regex _richText = new(@"<[^>]*>", RegexOptions.Compiled);
    static readonly Regex _set = new(@"^Teleport (?<name>.+) set at your position\.$", RegexOptions.Compiled);
    static readonly Regex _removed = new(@"^Teleport (?<name>.+) removed successfully\.$", RegexOptions.Compiled);
    /// <summary>
    /// Not anchored, so the cap is picked up wherever it appears inside a longer refusal line.
    /// </summary>
    static readonly Regex _max = new(@"maximum number of teleports \((?<max>\d+)\)", RegexOptions.Compiled);
    static readonly Regex _teleported = new(@"^Teleported to (?<name>.+) successfully\.$", RegexOptions.Compiled);

    static readonly List<string> _personal = new();
    static readonly List<string> _global = new();
    /// <summary>
    /// Lines are collected here rather than into the public lists, so an unfinished or unanswered
    /// listing never leaves a half-filled list behind.
    /// </summary>
    static readonly List<string> _readPersonal = new();
    static readonly List<string> _readGlobal = new();

    /// <summary>
    /// How long the list stayed quiet before it counts as complete - .stp writes it as
    /// a burst of messages. A timeout catches the command going unanswered, in case the
    /// server runs no ScarletTeleports or it goes quiet.
    /// </summary>
    const double QuietSeconds = 0.5;
    /// <summary>
    /// A listing ends on whichever happens first: 0.5s of quiet after any reply, or 4s with no
    /// reply at all.
    /// </summary>
    const double TimeoutSeconds = 4;

    /// <summary>How long after a set or remove is confirmed the list is read again.</summary>
    const double RefreshDelaySeconds = 0.6;
    /// <summary>
    /// .stp adds a teleport without replacing it, so setting one the server already has
    /// gets "You already have a teleport called ...". A reset removes the teleport first,
    /// waits out a second, then adds the teleport here.
    /// </summary>
    const double ResetDelaySeconds = 1;

    enum Section { None, Personal, Global }

    static Section _section;
    static double _listingSince;
    static double _lastReplyAt;
    static double _refreshAt;
    /// <summary>
    /// Zero means no reset is pending; otherwise it holds the time at which the re-add is sent.
    /// </summary>
    static double _setAt;
    static bool _gotReply;
    static string _setName;

    static SaveData _data;
    static string _path;

    public static IReadOnlyList<string> Personal => _personal;
    public static IReadOnlyList<string> Global => _global;

    /// <summary>Whether <c>.stp ltp</c> has been answered this session.</summary>
    public static bool Listed { get; private set; }
    /// <summary>
    /// Zero means idle; any positive start time means a listing is in flight, so the start time
    /// must never be zero.
    /// </summary>
    public static bool Listing => _listingSince > 0;

    public static string Status { get; private set; } = string.Empty;

    /// <summary>The most teleports the server allows a player, once the server has said so.</summary>
    public static int? KnownMax => EnsureLoaded() && _data.MaxTeleports > 0 ? _data.MaxTeleports : null;

    /// <summary>How many slots the panel needs to make room for - the server's cap when known, otherwise one more than the mirrored ones, at least three.</summary>
    public static int SlotCount => KnownMax ?? Math.Max(DefaultMax, _personal.Count + 1);

    /// <summary>The mirrored list, a hotkey or the cap changed.</summary>
    public static event Action Changed;

    /// <summary>
    /// Reads the player's teleports off the server - sends <c>.stp ltp</c> without making
    /// the chat show it. Nothing when already reading or not connected.
    /// </summary>
    public static void Refresh()
    {
        // A second send while one listing is in flight would restart collection and drop lines
        // already read.
        if (Listing || !Core.InGame) return;
        if (!ChatCommandSender.TrySend(".stp ltp")) return;

        // The in-flight state is only set after the send succeeds, so a failed send leaves nothing
        // waiting on a timeout.
        _listingSince = Time.realtimeSinceStartupAsDouble;
        _section = Section.None;
        _readPersonal.Clear();
        _readGlobal.Clear();
        _gotReply = false;
    }

    /// <summary>
    /// Teleports the player to one of their teleports and says so until the server answers.
    /// </summary>
    public static void Teleport(string name)
    {
        if (ChatCommandSender.TrySend($".stp tp {Quote(name)}")) Status = $"Teleporting to {name}...";
    }

    /// <summary>
    /// Saves a new personal teleport at the player's position. A name already in the
    /// mirrored list is refused before anything is sent.
    /// </summary>
    /// <remarks>Returns whether the command went out - the panel clears the draft only then.</remarks>
    public static bool Set(string name)
    {
        // Cleaning happens before the duplicate check, so "a  b" and "a b" are compared as the
        // same name, and the comparison ignores case.
        name = Clean(name);
        if (name.Length == 0)
        {
            Status = "Type a name for the teleport first.";
            return false;
        }
        if (_personal.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            Status = $"You already have a teleport called {name}.";
            return false;
        }
        if (!ChatCommandSender.TrySend($".stp stp {Quote(name)}")) return false;

        Core.Log.LogInfo($"Setting teleport '{name}'.");
        Status = $"Setting {name} here...";
        return true;
    }

    /// <summary>
    /// Moves an existing personal teleport onto the player's position. .stp has no command
    /// for this - <c>stp</c> adds without replacing and <c>rtp</c> only removes - so the
    /// teleport is removed and the same teleport set again a moment later
    /// (see <see cref="ResetDelaySeconds"/>).
    /// </summary>
    public static void ResetHere(string name)
    {
        if (!ChatCommandSender.TrySend($".stp rtp {Quote(name)}")) return;

        _setName = name;
        // The re-add waits one second, so the removal has time to land before the server sees the
        // same name again.
        _setAt = Time.realtimeSinceStartupAsDouble + ResetDelaySeconds;
        Status = $"Moving {name} here...";
    }

    /// <summary>Removes a personal teleport and forgets its hotkey.</summary>
    public static void Remove(string name)
    {
        if (!ChatCommandSender.TrySend($".stp rtp {Quote(name)}")) return;

        // The hotkey goes with its teleport without waiting for the removal to be confirmed.
        if (EnsureLoaded() && _data.Hotkeys.Remove(name)) Save();

        Status = $"Removing {name}...";
    }

    // -- hotkeys ---------------------------------------------------------------

    /// <summary>A teleport's hotkey, or <see cref="Hotkey.None"/>.</summary>
    public static Hotkey GetHotkey(string name) =>
        EnsureLoaded() && _data.Hotkeys.TryGetValue(name, out var text) && Hotkey.TryParse(text, out var hotkey) ? hotkey : Hotkey.None;

    /// <summary>
    /// Binds a hotkey to one of the player's own teleports, or clears it with
    /// <see cref="Hotkey.None"/>. Returns an error message, or null when it was saved.
    /// </summary>
    public static string SetHotkey(string name, Hotkey hotkey)
    {
        if (!EnsureLoaded()) return "Not in game.";

        if (!hotkey.IsNone)
        {
            var taken = HotkeyOwners.UsedByOther(hotkey, HotkeyOwners.Feature.Teleport);
            if (taken != null) return $"{hotkey} is already {taken}. Pick another key.";

            // One teleport per key - the old binding has to make way rather than live on silently.
            foreach (var other in _data.Hotkeys.Where(h => h.Value == hotkey.ToString()).Select(h => h.Key).ToList())
                _data.Hotkeys.Remove(other);

            _data.Hotkeys[name] = hotkey.ToString();
        }
        else _data.Hotkeys.Remove(name);

        Save();
        Changed?.Invoke();
        return null;
    }

    /// <summary>Every assignment, in no promised order.</summary>
    public static IEnumerable<(string Name, Hotkey Hotkey)> Hotkeys =>
        EnsureLoaded()
            ? _data.Hotkeys.Select(h => (h.Key, Hotkey.TryParse(h.Value, out var hotkey) ? hotkey : Hotkey.None))
            : System.Linq.Enumerable.Empty<(string, Hotkey)>();

    /// <summary>
    /// The teleport whose hotkey went down this frame - it's a press, so it fires once.
    /// </summary>
    public static bool TryGetPressed(out string name)
    {
        foreach (var (candidate, hotkey) in Hotkeys)
        {
            if (hotkey.IsDown())
            {
                name = candidate;
                return true;
            }
        }

        name = null;
        return false;
    }

    // -- ticking ---------------------------------------------------------------

    public static void Tick()
    {
        var now = Time.realtimeSinceStartupAsDouble;

        if (Listing)
        {
            // When no reply has come yet the quiet window is meaningless, so only the timeout
            // applies; once any reply arrives, only the quiet window applies.
            var finished = _gotReply
                ? now - _lastReplyAt >= QuietSeconds
                : now - _listingSince >= TimeoutSeconds;

            if (finished)
            {
                // This is cleared before the lists are swapped, so anything that reads Listing
                // from a Changed handler already sees the listing as done.
                _listingSince = 0;

                if (_gotReply)
                {
                    // Only raise Changed when the list actually changed.
                    var changed =
                        !Listed
                        || !_personal.SequenceEqual(_readPersonal)
                        || !_global.SequenceEqual(_readGlobal);

                    _personal.Clear(); _personal.AddRange(_readPersonal);
                    _global.Clear(); _global.AddRange(_readGlobal);
                    Listed = true;

                    if (changed) Changed?.Invoke();
                }
                else
                {
                    // On a timeout the old mirror is left as it was and Listed does not change.
                    Status = "ScarletTeleports didn't answer .stp ltp.";
                }
            }
        }

        // This runs before the refresh check, so a reset's re-add can go out on the same tick as
        // an earlier refresh.
        if (_setAt > 0 && now >= _setAt)
        {
            _setAt = 0;
            if (ChatCommandSender.TrySend($".stp stp {Quote(_setName)}")) Status = $"Setting {_setName} here...";
        }

        // A refresh that comes due mid-listing waits for a later tick; it is not dropped.
        if (_refreshAt > 0 && now >= _refreshAt && !Listing)
        {
            _refreshAt = 0;
            Refresh();
        }
    }

    /// <summary>
    /// Chat hook. Swallows the listing's lines only while a listing is being read;
    /// other replies just update the status. Returns whether the message was consumed.
    /// </summary>
    public static bool OnServerMessage(ServerChatMessageType type, string message)
    {
        if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message)) return false;

        var line = _richText.Replace(message, string.Empty).Trim();
        double now = Time.realtimeSinceStartupAsDouble;

        if (Listing)
        {
            var consumed = true;

            // Header lines reset the section, so bullets that come before "Personal" or "Global"
            // fall through as unconsumed.
            if (line == "Available Teleports:" || line == "No teleports available.")
                _section = Section.None;
            else if (line == "Personal")
                _section = Section.Personal;
            else if (line == "Global")
                _section = Section.Global;
            else if (line.StartsWith("•", StringComparison.Ordinal) && _section != Section.None)
                (_section == Section.Personal ? _readPersonal : _readGlobal)
                    .Add(line[1..].Trim());
            else
                consumed = false;

            // Unrecognised lines fall through to the status matching below and stay visible in
            // chat, even while a listing is running.
            if (consumed)
            {
                _gotReply = true;
                _lastReplyAt = now;
                return true;
            }
        }

        Match m;
        if ((m = _set.Match(line)).Success)
        {
            Status = $"{m.Groups["name"].Value} set here.";
            // After a set or remove, the list is read again a short while later so the mirror
            // catches up; a later confirmation pushes that read back.
            _refreshAt = now + RefreshDelaySeconds;
        }
        else if ((m = _removed.Match(line)).Success)
        {
            // While a reset is pending, its "Moving ..." status stays.
            if (_setAt == 0) Status = $"{m.Groups["name"].Value} removed.";
            _refreshAt = now + RefreshDelaySeconds;
        }
        else if ((m = _max.Match(line)).Success && int.TryParse(m.Groups["max"].Value, out var max))
        {
            Status = $"The server allows {max} personal teleports.";
            // Saving and Changed happen only when the cap actually differs, so repeated refusals
            // don't rewrite the file.
            if (EnsureLoaded() && _data.MaxTeleports != max)
            {
                _data.MaxTeleports = max;
                Save();
                Changed?.Invoke();
            }
        }
        else if ((m = _teleported.Match(line)).Success)
        {
            Status = $"Teleported to {m.Groups["name"].Value}.";
        }
        else if (line.StartsWith("You must wait", StringComparison.Ordinal)
                 || line.StartsWith("You cannot teleport", StringComparison.Ordinal)
                 || line.StartsWith("You do not have enough", StringComparison.Ordinal)
                 || line.StartsWith("You already have a teleport", StringComparison.Ordinal)
                 || line.StartsWith("You cannot set a teleport", StringComparison.Ordinal))
        {
            Status = line;
        }

        // Status replies are never swallowed; only listing lines are.
        return false;
    }

    // -- persistence -----------------------------------------------------------

    static string Quote(string name) => name.Contains(' ') ? $"\"{name}\"" : name;

    static string Clean(string name) =>
        Regex.Replace(Regex.Replace(name ?? string.Empty, "[\"<>~*]", string.Empty), @"\s+", " ").Trim();

    sealed class SaveData
    {
        public int MaxTeleports { get; set; }
        public Dictionary<string, string> Hotkeys { get; set; } = new();
    }

    static bool EnsureLoaded()
    {
        if (_data != null) return true;

        var userEntity = Core.LocalUser;
        if (userEntity == Entity.Null || !userEntity.Has<User>()) return false;

        var name = userEntity.Read<User>().CharacterName.Value;
        if (string.IsNullOrWhiteSpace(name)) return false;

        // Each character that is invalid in a file name becomes '_', so two names that differ only
        // in those characters share one file.
        var file = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (!ServerData.TryGetPath($"teleports-{file}.json", out _path)) return false;

        // A fresh object is set before the read, so a corrupt or unreadable file still yields
        // empty data and the store counts as loaded.
        _data = new SaveData();
        try
        {
            if (File.Exists(_path)) _data = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(_path)) ?? new SaveData();
        }
        catch (Exception ex)
        {
            Core.Log.LogWarning($"Couldn't read {_path}: {ex.Message}");
        }

        // JSON that holds an explicit null for Hotkeys would otherwise leave the dictionary null.
        _data.Hotkeys ??= new();
        return true;
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Core.Log.LogWarning($"Couldn't save {_path}: {ex.Message}");
        }
    }

    public static void OnWorldTeardown()
    {
        _personal.Clear();
        _global.Clear();
        // A pending reset or refresh is cancelled too, so nothing fires into the next world.
        _setAt = _refreshAt = _listingSince = 0;
        Listed = false;
        Status = string.Empty;

        // The name isn't known again until the local user's entity exists, which a fresh
        // world may or may not have by the next frame.
        _data = null;
        _path = null;
    }
}
