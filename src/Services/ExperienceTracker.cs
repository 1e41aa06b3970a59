using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;

namespace DragUI.Services
{
    /// <summary>
    /// Tracks XP gains from server chat, grouped per prestige/exo cycle and
    /// saved per character.
    /// </summary>
    internal static class ExperienceTracker
    {
        /// <summary>
        /// How long a gain waits for corroborating signals before being
        /// recorded. Quest awards are matched at 1 s; VBlood deaths within
        /// VBloodWindowSeconds.
        /// </summary>
        private const double HoldSeconds = 3;

        /// <summary>
        /// How long a VBlood death event counts as "recent". A kill with no
        /// VBlood death within this window is classified as regular XP.
        /// </summary>
        private const double VBloodWindowSeconds = 6;

        /// <summary>How far back a quest award line looks for the gain it marks.</summary>
        private const double QuestWindowSeconds = 1;

        /// <summary>How long the `.lvl get` reply is still attributed to our sync.</summary>
        private const double SyncReplySeconds = 5;

        /// <summary>Below this, a rate is noise - show nothing.</summary>
        private const double MinRateSeconds = 60;

        /// <summary>Minimum gap between saves made from Tick; milestones and
        /// world exit save directly.</summary>
        private const double SaveIntervalSeconds = 30;

        /// <summary>Strips rich-text tags from chat lines.</summary>
        private static readonly Regex _richText = new("<[^>]*>", RegexOptions.Compiled);

        private static readonly Regex _gain = new(
            @"^\+\s*(?<xp>[\d,]+)\s+(?:rested\s+|bonus\s+)*experience\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _questAward = new(
            @"^You've been awarded [\d.,]+% of your total experience", RegexOptions.Compiled);

        private static readonly Regex _prestiged = new(
            @"(?:^You have|has) prestiged in Experience\[(?<n>\d+)\]!",
            RegexOptions.Compiled);

        private static readonly Regex _exoDone = new(
            @"^Exo\[(?<n>\d+)\] prestige complete!", RegexOptions.Compiled);

        /// <summary>Replies to our own `.lvl get` / `.prestige get exo` syncs -
        /// the only way to learn the pre-install Exo and prestige of a character.</summary>
        private static readonly Regex _levelReply = new(
            @"^You're level \[\d+\]\[(?<p>\d+)\] with ", RegexOptions.Compiled);

        private static readonly Regex _exoReply = new(
            @"^Current Exo Prestige Level: (?<n>\d+)/", RegexOptions.Compiled);

        // --- state -----------------------------------------------------------

        private static SaveData _data;
        private static string _character;
        private static string _path;
        private static bool _dirty;
        private static double _nextSaveAt;

        private static readonly List<Gain> _pending = [];
        private static readonly List<(double At, bool Attributed)> _vbloodDeaths = [];
        private static double _lastGainAt = double.NegativeInfinity;
        private static double _lastTickAt;
        private static double _syncSentAt = double.NegativeInfinity;
        private static bool _syncedThisSession;
        private static bool _loggedFirstGain;
        private static int _unmatchedLogged;

        // --- surface for ExperienceBar ------------------------------------------

        /// <summary>Whether Bloodcraft's level logging is on in chat; null until a toggle is seen.</summary>
        public static bool? LogEnabled { get; private set; }

        public static bool Ready => _data != null;
        public static Group Current => _data is { Groups.Count: > 0 } data ? data.Groups[^1] : null;
        public static IEnumerable<Group> Groups => _data != null ? _data.Groups.AsEnumerable().Reverse() : [];

        public static double CurrentRate
        {
            get { var group = Current; return group == null ? 0 : group.PerHour(group.Total); }
        }

        // -------------------------------------------------------------------------

        /// <summary>
        /// Called for every server chat line. Classifies and records XP gains,
        /// detects milestones and log toggles, handles our own command replies.
        /// Returns true when the message should be hidden (the
        /// Settings.HideXpMessages gain lines and the command spam we generated).
        /// </summary>
        public static bool OnServerMessage(ServerChatMessageType type, string message)
        {
            if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message)) return false;
            if (!EnsureLoaded()) return false;

            var text = _richText.Replace(message, string.Empty).Trim();
            var now = Time.realtimeSinceStartupAsDouble;
            // True for SyncReplySeconds after Sync sends its commands; before any sync _syncSentAt
            // is negative infinity, so this is false.
            var ourSync = now - _syncSentAt < SyncReplySeconds;

            Match match;

            // XP gain lines; logout summaries are skipped.
            if ((match = _gain.Match(text)).Success && !text.Contains("logged out", StringComparison.OrdinalIgnoreCase))
            {
                // Thousands separators are stripped before parsing: "+1,250 experience" gives
                // 1250. Zero or unparsable amounts are ignored but the line is still hidden by the
                // setting.
                if (double.TryParse(match.Groups["xp"].Value.Replace(",", ""), out var amount) && amount > 0)
                {
                    _pending.Add(new Gain { Amount = amount, At = now });

                    // A gain proves level logging is on: log the first one,
                    // and sync once per session.
                    LogEnabled = true;
                    if (!_loggedFirstGain)
                    {
                        Core.Log.LogInfo($"XP tracking: first gain this session (\"{text}\").");
                        _loggedFirstGain = true;
                    }
                    // The first gain triggers the one sync per session; later gains don't resend
                    // the commands.
                    if (!_syncedThisSession) Sync();
                }
                return Settings.HideXpMessages;
            }

            // A quest award marks the newest unmarked gain from the last second.
            if (_questAward.IsMatch(text))
            {
                // Walks newest to oldest and stops at the first gain older than
                // QuestWindowSeconds, so at most one gain is marked per award line.
                for (var i = _pending.Count - 1; i >= 0; i--)
                {
                    if (now - _pending[i].At > QuestWindowSeconds) break;
                    if (!_pending[i].Quest) { _pending[i].Quest = true; break; }
                }
                return false; // quest award lines are never suppressed
            }

            if ((match = _prestiged.Match(text)).Success)
            {
                // Prestiging keeps the current exo and takes the new prestige number; the exo
                // milestone below does the reverse.
                StartGroup(Current?.Exo, int.Parse(match.Groups["n"].Value));
                return false;
            }

            if ((match = _exoDone.Match(text)).Success)
            {
                StartGroup(int.Parse(match.Groups["n"].Value), Current?.Prestige);
                return false;
            }

            if ((match = _levelReply.Match(text)).Success)
            {
                // The level reply carries only the prestige, so the known exo is carried over
                // unchanged.
                Learn(Current?.Exo, int.Parse(match.Groups["p"].Value));
                // Replies are hidden only within SyncReplySeconds of our own sync, so a player's
                // own `.lvl get` still shows.
                return ourSync;
            }

            if ((match = _exoReply.Match(text)).Success)
            {
                Learn(int.Parse(match.Groups["n"].Value), Current?.Prestige);
                return ourSync;
            }

            if (text.StartsWith("You have not prestiged in Exo yet", StringComparison.Ordinal)
                || text.StartsWith("Exo prestiging is not enabled", StringComparison.Ordinal))
            {
                Learn(0, Current?.Prestige);
                return ourSync;
            }

            // Spam from our own commands; only suppressed while a sync is pending,
            // so a player's own charge messages still show.
            if (ourSync)
            {
                if (text.StartsWith("Enough charge to maintain form", StringComparison.Ordinal)
                    || text.StartsWith("Not enough charge", StringComparison.Ordinal))
                    return true;
            }

            if (text.StartsWith("Level logging enabled", StringComparison.OrdinalIgnoreCase))
            {
                LogEnabled = true;
                return false;
            }
            if (text.StartsWith("Level logging disabled", StringComparison.OrdinalIgnoreCase))
            {
                LogEnabled = false;
                return false;
            }

            // Log a few unrecognised experience lines for diagnostics.
            if (_unmatchedLogged < 5 && text.Contains("experience", StringComparison.OrdinalIgnoreCase))
            {
                _unmatchedLogged++;
                Core.Log.LogInfo($"XP tracking: unrecognised message mentioning experience: \"{text}\"");
            }
            return false;
        }

        /// <summary>Called when a V Blood dies nearby.</summary>
        public static void OnVBloodKilledNearby()
        {
            if (_data == null) return;
            _vbloodDeaths.Add((Time.realtimeSinceStartupAsDouble, false));
        }

        public static void ToggleBloodcraftLog()
        {
            // Toggles Bloodcraft's level logging.
            ChatCommandSender.TrySend(".lvl log");
        }

        /// <summary>
        /// Asks Bloodcraft for the character's real Exo and prestige; the replies
        /// are hidden and learned.
        /// </summary>
        public static void Sync()
        {
            _syncedThisSession = true;
            _syncSentAt = Time.realtimeSinceStartupAsDouble;
            ChatCommandSender.TrySend(".lvl get");
            // Exo is only asked for while the current group doesn't know it; the level reply only
            // gives prestige.
            if (Current is not { Exo: not null })
                ChatCommandSender.TrySend(".prestige get exo");
        }

        /// <summary>
        /// Called from the update loop: charges active play time, classifies
        /// matured gains, writes the save.
        /// </summary>
        public static void Tick()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Each tick charges at most one second of play time, so a stall or a paused frame (say
            // 40 s between ticks) adds only 1 s to ActiveSeconds. The first tick after load or
            // teardown charges nothing because _lastTickAt is 0.
            var delta = _lastTickAt > 0 ? Math.Min(now - _lastTickAt, 1) : 0;
            _lastTickAt = now;

            if (!EnsureLoaded()) return;

            // Play time counts only while the last recorded gain is within XpIdleMinutes; idle
            // stretches don't dilute the hourly rate.
            if (now - _lastGainAt < Settings.XpIdleMinutes * 60f && Current is { } current)
            {
                current.ActiveSeconds += delta;
                _dirty = true;
            }

            // Gains are held HoldSeconds before classifying so a quest award line or a VBlood
            // death arriving just after the gain can still mark it. _pending stays in arrival
            // order, so the oldest is always at index 0.
            while (_pending.Count > 0 && now - _pending[0].At >= HoldSeconds)
            {
                var gain = _pending[0];
                _pending.RemoveAt(0);
                Record(gain, Classify(gain));
            }
            // Deaths are kept for 14 s, longer than HoldSeconds plus VBloodWindowSeconds, so a
            // death still matches a gain held the full 3 s and then looked up 6 s either side.
            _vbloodDeaths.RemoveAll(d => now - d.At > 14);

            if (_dirty && now >= _nextSaveAt) Save();
        }

        /// <summary>
        /// Quest-marked gains are quest XP. Otherwise the first unattributed
        /// VBlood death within the window is attributed to this gain, as long
        /// as no other unmarked pending gain near that death is bigger.
        /// </summary>
        private static Source Classify(Gain gain)
        {
            if (gain.Quest) return Source.Quest;

            for (var i = 0; i < _vbloodDeaths.Count; i++)
            {
                var death = _vbloodDeaths[i];
                // Deaths already matched to a gain are skipped, so one VBlood death classifies at
                // most one gain.
                if (death.Attributed || Math.Abs(gain.At - death.At) > VBloodWindowSeconds) continue;
                // A death goes to this gain only if no other unmarked pending gain within the
                // window of that death is larger, so of a 500 and a 9000 gain near one boss, the
                // 9000 takes it and the 500 stays Mobs.
                if (!_pending.All(p => p.Quest || Math.Abs(p.At - death.At) > VBloodWindowSeconds || p.Amount <= gain.Amount)) continue;
                _vbloodDeaths[i] = (death.At, true);
                return Source.VBlood;
            }
            return Source.Mobs;
        }

        private static void Record(Gain gain, Source source)
        {
            // A gain with no group yet opens one with the last known exo and prestige, which may
            // both be null.
            var group = Current ?? StartGroup(_data.Exo, _data.Prestige);
            switch (source)
            {
                case Source.Quest: group.Quest += gain.Amount; break;
                case Source.VBlood: group.VBlood += gain.Amount; break;
                default: group.Mobs += gain.Amount; break;
            }
            // Max keeps the idle clock from moving backwards when an older gain is recorded after
            // a newer one.
            _lastGainAt = Math.Max(_lastGainAt, gain.At);
            _dirty = true;
            Core.Diag($"XP +{gain.Amount} ({source}) -> {group.Label}");
        }

        private static Group StartGroup(int? exo, int? prestige)
        {
            // Flushing before Add means the held gains land in the outgoing group, since Current
            // switches to the new one once it is appended.
            FlushPending(); // held gains belong to the group we are leaving
            var group = new Group { Exo = exo, Prestige = prestige, Started = DateTime.Now };
            _data.Groups.Add(group);
            _data.Exo = exo;
            _data.Prestige = prestige;
            _dirty = true;
            // Saved at once instead of waiting for the Tick interval.
            Save(); // keep the new group boundary across a crash
            Core.Log.LogInfo($"XP tracking: new group {group.Label}."); // one line per milestone
            return group;
        }

        private static void Learn(int? exo, int? prestige)
        {
            // Nothing to learn when the values match and a group exists; without a group one is
            // still created below.
            if (exo == _data.Exo && prestige == _data.Prestige && Current != null) return;

            var current = Current;
            if (current == null)
            {
                StartGroup(exo, prestige);
                return;
            }

            // A group that doesn't know its exo or prestige yet takes the learned
            // values; an earlier group with those values absorbs it instead.
            var isConfirmation = current.Exo == null || current.Prestige == null;
            // The last earlier group with the same exo and prestige is the one that absorbs this
            // group when it is only a confirmation.
            var duplicate = _data.Groups.LastOrDefault(g => !ReferenceEquals(g, current)
                && g.Exo == exo && g.Prestige == prestige);

            if (isConfirmation && duplicate != null)
            {
                duplicate.ActiveSeconds += current.ActiveSeconds;
                duplicate.Quest += current.Quest;
                duplicate.Mobs += current.Mobs;
                duplicate.VBlood += current.VBlood;
                // The merged group is moved to the end so it becomes Current again and later gains
                // land in it.
                _data.Groups.Remove(current);
                _data.Groups.Remove(duplicate);
                _data.Groups.Add(duplicate);
            }
            else if (isConfirmation || current.Total == 0)
            {
                current.Exo = exo;
                current.Prestige = prestige;
            }
            else
            {
                // A labelled group that already holds XP is kept as is, and the learned values
                // start a new group.
                StartGroup(exo, prestige);
                return;
            }

            _data.Exo = exo;
            _data.Prestige = prestige;
            _dirty = true;
            Save();
        }

        /// <summary>Settings' reset button: clears the totals, keeps the character.</summary>
        public static void ResetCurrent()
        {
            if (Current is not { } current) return;
            // Held gains are dropped so they don't land in the freshly reset totals.
            _pending.Clear();
            current.Mobs = current.VBlood = current.Quest = current.ActiveSeconds = 0;
            current.Started = DateTime.Now;
            _dirty = true;
            Save();
        }

        private static void FlushPending()
        {
            // With no loaded data or no group to leave, held gains stay held and are recorded
            // into the group that opens.
            if (_data == null || Current == null)
            {
                return;
            }
            while (_pending.Count > 0)
            {
                var gain = _pending[0];
                _pending.RemoveAt(0);
                Record(gain, Classify(gain));
            }
        }

        private static bool EnsureLoaded()
        {
            if (_data != null) return true;

            var entity = Core.LocalUser;
            // Not loaded until the local user entity and its character name exist, so early chat
            // lines and ticks are ignored and loading is retried later.
            if (entity == Entity.Null || !entity.Has<User>()) return false;
            var name = entity.Read<User>().CharacterName.Value;
            if (string.IsNullOrWhiteSpace(name)) return false;

            // Characters invalid in file names become '_', so names differing only in those
            // characters share one save file.
            var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            if (!ServerData.TryGetPath($"xp-{safe}.json", out var path)) return false;

            _character = name;
            _path = path;
            _data = new SaveData();
            try
            {
                if (File.Exists(path))
                    _data = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path)) ?? new SaveData();
            }
            catch (Exception ex)
            {
                Core.Log.LogWarning($"Couldn't read {path}: {ex.Message}");
                // The unreadable file is left as it is: this session's XP isn't saved over it.
                _path = null;
            }
            Core.Diag($"XP tracking loaded for {_character}: {_data.Groups.Count} groups.");
            return true;
        }

        private static void Save()
        {
            // The next interval is pushed back even when nothing is written, so Tick won't retry
            // sooner than SaveIntervalSeconds.
            _nextSaveAt = Time.realtimeSinceStartupAsDouble + SaveIntervalSeconds;
            if (_data == null || _path == null) return;
            _dirty = false;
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

        /// <summary>Called by ExperienceBar when the player's world tears down (left, quit).</summary>
        public static void OnWorldTeardown()
        {
            if (_dirty) Save();
            _data = null;
            _path = null;
            _character = null;
            _pending.Clear();
            _vbloodDeaths.Clear();
            _lastGainAt = double.NegativeInfinity;
            // Zero makes the next Tick charge no time rather than the gap spent outside the world.
            _lastTickAt = 0;
            _syncSentAt = double.NegativeInfinity;
            _syncedThisSession = false;
            _loggedFirstGain = false;
            _unmatchedLogged = 0;
            LogEnabled = null;
        }

        public enum Source
        {
            Quest,
            Mobs,
            VBlood,
        }

        /// <summary>One prestige/exo cycle's XP, split by where it came from.</summary>
        public sealed class Group
        {
            public int? Exo { get; set; }
            public int? Prestige { get; set; }
            public double ActiveSeconds { get; set; }
            public double Quest { get; set; }
            public double Mobs { get; set; }
            public double VBlood { get; set; }
            public DateTime Started { get; set; }

            [JsonIgnore]
            public double Total => Quest + Mobs + VBlood;

            /// <summary>
            /// Under MinRateSeconds of active play the rate is 0: 5000 XP over 1800 s gives
            /// 10000/h, but over 30 s nothing.
            /// </summary>
            public double PerHour(double xp) =>
                ActiveSeconds < MinRateSeconds ? 0 : xp * 3600 / ActiveSeconds;

            [JsonIgnore]
            public string Label => Exo > 0 ? $"Exo {Exo}" : $"Prestige {Prestige?.ToString() ?? "?"}" + (Exo == null ? " (exo ?)" : "");
        }

        private sealed class SaveData
        {
            public int? Exo { get; set; }
            public int? Prestige { get; set; }
            public List<Group> Groups { get; set; } = [];
        }

        private sealed class Gain
        {
            public double Amount;
            public double At;
            public bool Quest;
        }

        /// <summary>1234567 -> "1.23M", 12345 -> "12k" for the bar text.</summary>
        public static string Format(double xp) => xp switch
        {
            >= 1_000_000 => $"{xp / 1_000_000:0.##}M",
            >= 10_000 => $"{xp / 1_000:0}k",
            >= 1_000 => $"{xp / 1_000:0.#}k",
            _ => $"{xp:0}",
        };
    }
}
