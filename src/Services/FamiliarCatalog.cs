using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DragUI.Data;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using UnityEngine;

namespace DragUI.Services;

// Bloodcraft's familiar boxes, asked for and read over chat: ChatCommandSender sends
// the command, OnServerMessage reads the reply. `.fam l` answers one box at a time, so
// "List All" changes the active box and walks them all, then puts it back where it was.
//
// The server's own confirmations (unlocks, shiny unlocks, moves, removals and boxes
// added, renamed or deleted) keep the list up to date between walks.
//
// What the server last said is saved per server. A fresh world wipes it in
// OnWorldTeardown.
internal static class FamiliarCatalog
{
    // A listing is a short burst of messages back to back; after a gap this long
    // nothing more is coming, and the next command goes out.
    private const double QuietSeconds = 0.4;
    private const double TimeoutSeconds = 4;
    private const int BoxSize = 10;
    private const string FileName = "familiar-list.txt";

    private static readonly System.Text.RegularExpressions.Regex _richText = new(@"<[^>]*>", RegexOptions.Compiled);

    public sealed class Familiar
    {
        public string Name;
        public string Box;
        public int Number;
        public int Level;
        public int Prestige;
        public bool Shiny;
        public bool VBlood;
    }

    // ---- what the server last said ------------------------------------------

    /// <summary>In box order, each box in the order it was listed.</summary>
    private static readonly List<Familiar> _all = new();

    /// <summary>Box names in the order the server lists them.</summary>
    private static readonly List<string> _boxOrder = new();

    private static string _path;

    public static IReadOnlyList<Familiar> All => _all;
    public static int BoxCount => _boxOrder.Count;

    /// <summary>False until Bloodcraft has listed its boxes at least once: the UI asks for that then.</summary>
    public static bool HasList { get; private set; }

    public static DateTime ReadAt { get; private set; }

    // ---- asking --------------------------------------------------------------

    private sealed class Step
    {
        public string Command;
        public Action Done;
    }

    private static readonly List<Familiar> _scan = new();
    private static readonly Queue<Step> _steps = new();

    private static Step _current;
    private static double _sentAt;
    private static double _lastReplyAt;
    private static bool _gotReply;

    /// <summary>Fired on the game's main thread when the server said something new; the UI refreshes on it.</summary>
    public static event Action Changed;

    /// <summary>What the last action said, for the sidebar.</summary>
    public static string Status { get; private set; } = string.Empty;

    public static bool Busy => _current != null || _steps.Count > 0;

    // Bloodcraft lists one box per command, so reading every box is one `.fam cb <box>`
    // + `.fam l` per box, back to back. The box the player had selected is found from
    // the first listing and selected again afterwards.
    public static bool Scan()
    {
        if (Busy || !Core.InGame) return false;

        _scan.Clear();
        _activeBox = null;
        Status = "Listing boxes...";
        Changed?.Invoke();

        // The first listing's header names the box the player has selected. That name is kept so
        // RestoreActiveBox can switch back to it afterwards.
        Enqueue(".fam l", () => _activeBox = _listedBox);
        Enqueue(".fam boxes", () =>
        {
            var boxes = _boxes.ToList();
            if (boxes.Count == 0)
            {
                Finish("No familiar boxes found.");
                return;
            }

            var missed = 0;
            for (var b = 0; b < boxes.Count; b++)
            {
                var box = boxes[b];
                var index = b + 1;
                Enqueue($".fam cb \"{box}\"", () => Status = $"Reading box {index} of {boxes.Count}: {box}...");
                Enqueue(".fam l", () =>
                {
                    // The header must name the box just selected. Otherwise the switch failed or
                    // the reply was missed, and that listing is counted as missed rather than
                    // filed under the wrong box.
                    if (_listedBox != box) { missed++; return; }
                    _scan.AddRange(_listed);
                });
            }

            // The new list replaces the old one only after the selected box has been restored. If
            // the walk is abandoned partway, the previous list stays intact.
            RestoreActiveBox(() =>
            {
                _all.Clear();
                _all.AddRange(_scan);
                _scan.Clear();
                _boxOrder.Clear();
                _boxOrder.AddRange(boxes);

                HasList = true;
                ReadAt = DateTime.UtcNow;
                Save();
                Finish(missed > 0 ? $"Couldn't read {missed} of {boxes.Count} boxes. Refresh to try again." : string.Empty);
            });
        });

        return true;
    }

    // The familiar's number in the box is its identity for `.fam r <number>`, and a
    // move rewrites it, which is why this re-lists the box before removing.
    public static bool Delete(Familiar familiar)
    {
        if (Busy || !Core.InGame) return false;

        Status = $"Deleting {familiar.Name}...";
        _activeBox = null;

        Enqueue(".fam l", () => _activeBox = _listedBox);
        Enqueue($".fam cb \"{familiar.Box}\"", null);
        // The box is re-listed just before removing, because numbers may have shifted since the
        // stored list was read.
        Enqueue(".fam l", () =>
        {
            // Number plus name is tried first. Name plus level is the fallback for when a move has
            // renumbered the box.
            var match = _listedBox == familiar.Box
                ? _listed.FirstOrDefault(f => f.Number == familiar.Number && f.Name == familiar.Name)
                  ?? _listed.FirstOrDefault(f => f.Name == familiar.Name && f.Level == familiar.Level)
                : null;

            if (match == null)
            {
                RestoreActiveBox(() => Finish($"Didn't delete {familiar.Name}: it's not in {familiar.Box} any more. List All again."));
                return;
            }

            // This is cleared so that only a confirmation arriving during the `.fam r` step counts
            // as success.
            _removedName = null;
            Enqueue($".fam r {match.Number}", () =>
            {
                if (_removedName == familiar.Name)
                {
                    // The number just removed replaces the stored one, so that Take renumbers the
                    // remaining familiars from the right position.
                    familiar.Number = match.Number;
                    Take(familiar);
                    Save();
                }

                RestoreActiveBox(() => Finish(
                    _removedName == familiar.Name
                        ? $"Deleted {familiar.Name} from {familiar.Box}."
                        : $"Bloodcraft didn't confirm deleting {familiar.Name}."));
            });
        });

        return true;
    }

    // Restore the box the player had selected; only a known one is named.
    private static void RestoreActiveBox(Action then)
    {
        if (!string.IsNullOrEmpty(_activeBox))
            Enqueue($".fam cb \"{_activeBox}\"", then);
        else
            then();
    }

    private static void Finish(string status)
    {
        Status = status;
        Changed?.Invoke();
    }

    private static void Enqueue(string command, Action done)
        => _steps.Enqueue(new Step { Command = command, Done = done });

    // ---- main-thread heartbeat (from Core.Update) ----------------------------

    public static void Tick()
    {
        var now = Time.realtimeSinceStartupAsDouble;

        if (_current != null)
        {
            // A step ends 0.4 s after its last matching reply, or 4 s after sending if nothing
            // matched, so a silent or unknown reply still lets the queue move on.
            var quiet = _gotReply ? now - _lastReplyAt >= QuietSeconds : now - _sentAt >= TimeoutSeconds;
            if (!quiet) return;

            // _current is cleared before Done runs, because Done may enqueue further steps and
            // Busy must not see a finished step as still running.
            var step = _current;
            _current = null;
            try { step.Done?.Invoke(); }
            catch (Exception e) { Core.Log.LogWarning($"Familiar list step failed: {e.Message}"); }
        }

        // Only one command is in flight at a time. The next one is dequeued on the same tick the
        // previous step finished, so a walk keeps moving without losing a frame.
        if (_current != null || _steps.Count == 0) return;

        _current = _steps.Dequeue();
        // Per-reply buffers are reset just before sending, so each Done callback sees only what
        // answered its own command.
        _boxes.Clear();
        _boxesHeaderSeen = false;
        _listedBox = null;
        _listed.Clear();
        _gotReply = false;
        _sentAt = now;

        if (!ChatCommandSender.TrySend(_current.Command))
        {
            // A failed send drops the whole remaining plan. Later steps depend on earlier box
            // switches, so running them alone would read or change the wrong box.
            _steps.Clear();
            _current = null;
            Finish("Couldn't send the command (not in game?).");
        }
    }

    // ---- reading the listings ------------------------------------------------

    private static readonly System.Text.RegularExpressions.Regex _listHeader =
        new(@"^<color=white>(?<box>[^<]*)</color>:$", RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _listEntry = new(
        @"^<color=yellow>(?<n>\d+)</color>\| <color=green>(?<name>.*?)</color>(?<shiny><color=[^>]*>\*</color>)? \[<color=white>(?<level>\d+)</color>\](?:\[<color=#90EE90>(?<prestige>\d+)</color>\])?$",
        RegexOptions.Compiled);

    // ".fam boxes" lists every box, in box order: "Familiar Boxes:" then the box names,
    // one batch per line.
    private static readonly System.Text.RegularExpressions.Regex _boxBatch =
        new(@"^<color=white>[^<]*</color>(?:, <color=white>[^<]*</color>)*$", RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _boxSelected =
        new(@"^Box Selected - <color=white>(?<box>[^<]*)</color>$", RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _removed = new(
        @"^<color=green>(?<name>.*?)</color> removed from <color=white>(?<box>[^<]*)</color>\.$",
        RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _unlocked = new(
        @"^New (?<shiny><color=#00FFFF>shiny</color> )?unit unlocked: <color=green>(?<name>.*?)</color>$",
        RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _shinyUnlocked =
        new(@"^<color=#00FFFF>Shiny</color> unlocked: <color=green>(?<name>.*?)</color>$", RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _moved =
        new(@"^<color=green>(?<name>.*?)</color> moved - <color=white>(?<box>[^<]*)</color>$", RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _boxRenamed = new(
        @"^Box <color=white>(?<old>[^<]*)</color> renamed - <color=yellow>(?<new>[^<]*)</color>$",
        RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _boxAdded = new(
        @"^Added box - <color=white>(?<box>[^<]*)</color>$",
        RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex _boxDeleted = new(
        @"^Deleted box - <color=white>(?<box>[^<]*)</color>$",
        RegexOptions.Compiled);

    private static readonly string[] _otherReplies =
    {
        "Couldn't find active box!", "Couldn't find box!", "You don't have any unlocks yet!",
        "Familiars are not enabled.", "Couldn't find active familiar box to remove from...", "Invalid choice, please use",
    };

    public static bool OnServerMessage(ServerChatMessageType type, string message)
    {
        if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message)) return false;

        var raw = message.Trim();

        // Replies are matched to the running command first. A consumed reply only extends the
        // quiet window, and it is never applied as a live change as well.
        if (_current != null && Read(raw))
        {
            _gotReply = true;
            _lastReplyAt = Time.realtimeSinceStartupAsDouble;
            return true;
        }

        // Live notices only edit an existing list. Before the first full listing there is nothing
        // to patch, so they are ignored.
        if (HasList) Watch(raw);
        return false;
    }

    /// <summary>
    /// Bloodcraft's own words do its bookkeeping between "List All"s: an unlock, a move,
    /// a delete and a box rename each answer with a sentence this uses to keep the list
    /// true without another full walk. The next full walk still re-reads everything.
    /// </summary>
    private static void Watch(string raw)
    {
        try
        {
            Match match;
            if (raw.StartsWith("New ", StringComparison.Ordinal))
            {
                if ((match = _unlocked.Match(raw)).Success) Unlocked(CleanName(match), match.Groups["shiny"].Success);
            }
            else if (raw.StartsWith("<color=#00FFFF>Shiny", StringComparison.Ordinal))
            {
                if ((match = _shinyUnlocked.Match(raw)).Success) ShinyUnlocked(CleanName(match));
            }
            else if (raw.StartsWith("<color=green>", StringComparison.Ordinal))
            {
                if ((match = _moved.Match(raw)).Success) Moved(CleanName(match), match.Groups["box"].Value);
                else if ((match = _removed.Match(raw)).Success) Removed(CleanName(match), match.Groups["box"].Value);
            }
            else if (raw.StartsWith("Box ", StringComparison.Ordinal))
            {
                if ((match = _boxRenamed.Match(raw)).Success) BoxRenamed(match.Groups["old"].Value, match.Groups["new"].Value);
            }
            else if (raw.StartsWith("Added box", StringComparison.Ordinal))
            {
                if ((match = _boxAdded.Match(raw)).Success && !_boxOrder.Contains(match.Groups["box"].Value))
                    Updated(() => _boxOrder.Add(match.Groups["box"].Value), null);
            }
            else if (raw.StartsWith("Deleted box", StringComparison.Ordinal))
            {
                if ((match = _boxDeleted.Match(raw)).Success)
                    Updated(() => _boxOrder.Remove(match.Groups["box"].Value), null);
            }
        }
        catch (Exception e) { Core.Log.LogWarning($"Familiar list update failed: {e.Message}"); }
    }

    private static string CleanName(Match match) => _richText.Replace(match.Groups["name"].Value, string.Empty).Trim();

    // A fresh unlock lands at the end of the last box (or in a new box when that one
    // is full), so the list stays in box order without a server round trip.
    private static void Unlocked(string name, bool shiny)
    {
        // Unlocks always go to the last box, or to a new box when that one holds 10. For example,
        // with box1 holding 10 and no other boxes, the unlock becomes box2 #1.
        var box = _boxOrder.LastOrDefault();
        if (box == null || CountIn(box) >= BoxSize)
        {
            // The new box name assumes the server's default naming pattern; the next full walk
            // replaces it with whatever name the server really uses.
            box = $"box{_boxOrder.Count + 1}";
            _boxOrder.Add(box);
        }

        var unlocked = new Familiar
        {
            Name = name,
            Box = box,
            Number = CountIn(box) + 1,
            Level = 1,
            Shiny = shiny,
            VBlood = VBloodCatalog.IsVBloodName(name),
        };
        void Change() => Place(unlocked);
        Updated(Change, $"New: {name}{(shiny ? " (shiny)" : string.Empty)} in {box}.");
    }

    private static void ShinyUnlocked(string name)
    {
        var familiar = _all.FirstOrDefault(f => f.Name == name && !f.Shiny);
        if (familiar != null) Updated(() => familiar.Shiny = true, $"{name} is shiny now.");
    }

    // Copies can share a name: prefer a bound copy, then the first.
    private static void Moved(string name, string box)
    {
        // Copies already in the target box are excluded, so a copy that has already moved is never
        // picked again.
        var copies = _all.Where(f => f.Name == name && f.Box != box).ToList();
        if (copies.Count == 0) return;

        var familiar = copies.FirstOrDefault(f => FamiliarService.IsBound(f.Name)) ?? copies[0];
        void Change()
        {
            Take(familiar);
            if (!_boxOrder.Contains(box)) _boxOrder.Add(box);
            familiar.Box = box;
            // A moved familiar is appended. For example, in a box that already holds 3, it becomes
            // #4.
            familiar.Number = CountIn(box) + 1;
            Place(familiar);
        }
        Updated(Change, $"Moved {name} to {box}.");
    }

    private static void Removed(string name, string box)
    {
        var familiar = _all.FirstOrDefault(f => f.Box == box && f.Name == name);
        if (familiar != null) Updated(() => Take(familiar), $"{name} was removed from {box}.");
    }

    private static void BoxRenamed(string old, string name)
    {
        // An unknown old name is ignored; the rename is picked up on the next full walk.
        var index = _boxOrder.IndexOf(old);
        if (index < 0) return;
        Updated(() =>
        {
            _boxOrder[index] = name;
            foreach (var familiar in _all)
                if (familiar.Box == old) familiar.Box = name;
        }, null);
    }

    private static void Updated(Action change, string status)
    {
        change();
        Save();
        // A background notice doesn't overwrite the status of a running walk or delete.
        if (status != null && !Busy) Status = status;
        Changed?.Invoke();
    }

    private static int CountIn(string box) => _all.Count(f => f.Box == box);

    private static void Take(Familiar familiar)
    {
        // Removing a familiar shifts the numbers after it down by one, just as the server's
        // renumbering does. For example, taking #2 turns #3 into #2.
        if (!_all.Remove(familiar)) return;
        foreach (var other in _all)
            if (other.Box == familiar.Box && other.Number > familiar.Number) other.Number--;
    }

    private static void Place(Familiar familiar)
    {
        var order = _boxOrder.IndexOf(familiar.Box);
        // The new entry goes after the last familiar whose box is at or before its own in box
        // order. This keeps _all grouped by box, with new entries at the end of their box.
        var index = _all.FindLastIndex(f => _boxOrder.IndexOf(f.Box) <= order) + 1;
        _all.Insert(index, familiar);
    }

    public static void Load()
    {
        _all.Clear();
        _boxOrder.Clear();
        HasList = false;
        ReadAt = default;
        Status = string.Empty;

        // With no per-server path, nothing is loaded, and Save stays off because _path is null.
        if (!ServerData.TryGetPath(FileName, out _path)) return;

        try
        {
            if (!File.Exists(_path)) return;

            foreach (var line in File.ReadAllLines(_path))
            {
                var fields = line.Split('\t');
                switch (fields[0])
                {
                    case "read":
                        // Only a "read" line with a timestamp marks the list as once complete.
                        // Without it, HasList stays false and the UI asks for a new walk.
                        if (fields.Length <= 1) break;
                        if (DateTime.TryParse(fields[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var read))
                            ReadAt = read;
                        HasList = true;
                        break;

                    case "box":
                        if (fields.Length > 1 && !_boxOrder.Contains(fields[1])) _boxOrder.Add(fields[1]);
                        break;

                    // "fam\t" + box + "\t" + number + "\t" + level + "\t" + prestige + "\t" + shiny + "\t" + name
                    case "fam" when fields.Length > 6:
                        var name = fields[6].Trim();
                        if (name.Length == 0) break;
                        _all.Add(new Familiar
                        {
                            Box = fields[1],
                            Number = int.TryParse(fields[2], out var n) ? n : 0,
                            Level = int.TryParse(fields[3], out var lvl) ? lvl : 0,
                            Prestige = int.TryParse(fields[4], out var pr) ? pr : 0,
                            Shiny = fields[5] == "1",
                            Name = name,
                            VBlood = VBloodCatalog.IsVBloodName(name),
                        });
                        // Box names are also taken from familiar lines, so a file without "box"
                        // lines still yields a box order.
                        if (!_boxOrder.Contains(fields[1])) _boxOrder.Add(fields[1]);
                        break;
                }
            }
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't read {_path}: {e.Message}"); }

        Changed?.Invoke();
    }

    private static void Save()
    {
        // Nothing is written before the first full listing, so a partial list is never stored as
        // if complete.
        if (_path == null || !HasList) return;

        try
        {
            var lines = new List<string>
            {
                "# DragUI: your Bloodcraft familiars on this server (Familiars -> List All). Refresh there reads every box again.",
                "read\t" + ReadAt.ToString("o", CultureInfo.InvariantCulture),
            };
            lines.AddRange(_boxOrder.Select(box => "box\t" + box));
            lines.AddRange(_all.Select(f => $"fam\t{f.Box}\t{f.Number}\t{f.Level}\t{f.Prestige}\t{(f.Shiny ? 1 : 0)}\t{f.Name}"));

            // The folder for this server may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't save {_path}: {e.Message}"); }
    }

    private static string _listedBox;
    private static readonly List<Familiar> _listed = new();

    private static string _activeBox;
    private static readonly List<string> _boxes = new();
    private static bool _boxesHeaderSeen;

    private static string _removedName;

    private static bool Read(string raw)
    {
        Match match;
        if ((match = _listEntry.Match(raw)).Success)
        {
            var bareName = _richText.Replace(match.Groups["name"].Value, string.Empty).Trim();
            _listed.Add(new Familiar
            {
                Name = bareName,
                VBlood = VBloodCatalog.IsVBloodName(bareName),
                Box = _listedBox,
                Number = int.Parse(match.Groups["n"].Value),
                Level = int.Parse(match.Groups["level"].Value),
                Prestige = match.Groups["prestige"].Success ? int.Parse(match.Groups["prestige"].Value) : 0,
                Shiny = match.Groups["shiny"].Success,
            });
            return true;
        }

        if ((match = _listHeader.Match(raw)).Success)
        {
            _listedBox = match.Groups["box"].Value;
            return true;
        }

        if (raw == "Familiar Boxes:")
        {
            _boxesHeaderSeen = true;
            return true;
        }

        // Box name lines only count after the "Familiar Boxes:" header, because a single
        // white-coloured name would otherwise match like a list header.
        if (_boxesHeaderSeen && _boxBatch.IsMatch(raw))
        {
            // For example, a line listing box1 and box2 becomes those two names once the colour
            // tags are stripped and it is split on ", ".
            foreach (var box in _richText.Replace(raw, string.Empty).Split(", "))
                if (box.Length > 0) _boxes.Add(box);
            return true;
        }

        if (_boxSelected.IsMatch(raw)) return true;

        if ((match = _removed.Match(raw)).Success)
        {
            _removedName = _richText.Replace(match.Groups["name"].Value, string.Empty).Trim();
            return true;
        }

        // Known error replies count as answers, so the step ends on the short quiet gap instead of
        // the timeout.
        return _otherReplies.Any(r => raw.StartsWith(r, StringComparison.Ordinal));
    }

    /// <summary>Back to the title screen: a fresh world is a fresh list.</summary>
    public static void OnWorldTeardown()
    {
        _steps.Clear();
        // The running step is dropped without calling its callback, so nothing from the old world
        // is saved or restored.
        _current = null;
        _all.Clear();
        _scan.Clear();
        _boxOrder.Clear();
        // Without a path, Save does nothing until Load finds the next server's file.
        _path = null;

        HasList = false;
        Status = string.Empty;
    }
}
