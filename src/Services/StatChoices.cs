/*
 * Tracks which stats the player has picked for the equipped weapon or blood type, with their
 * current values and caps, for two systems that share one class and differ only in command prefix,
 * type names, stat list and reply patterns. Refresh and Watch compare the equipped item or blood
 * hash and call Read, which sends `get` and, while any cap is unknown, `lst`. Server replies come
 * in through OnServerMessageAll and are classified by ReadReply, which updates the shared state as
 * it matches. Tick, driven by TickAll, closes a read once replies go quiet and times out a pick or
 * reset. Choose and Reset check Problem first and mark an action in flight until a matching reply
 * or a timeout, and OnWorldTeardown returns both instances to a stale, empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;

namespace DragUI.Services;

// Bloodcraft's stat choices: Weapon Expertise (.wep) and Blood Legacy (.bl) each let you pick stats for
// the equipped type, and a reset clears every pick for that type.
//
// This adds no chat command: it reads what you've equipped, asks for the picks with values and caps
// (`get`/`lst`), and sends the pick and reset the chat already has. Everything shown is recovered from
// the server's replies; before the first one lands the lists are blank.
internal sealed class StatChoices
{
    /// <summary>
    /// One selectable stat; the instances are mutable and rewritten in place by server replies, so
    /// a caller holding a Stat sees later changes.
    /// </summary>
    public sealed class Stat
    {
        public string Key;
        public string Label;
        public int Code;
        public string Cap; // any equipped type; the stat's cap is the same for all of them
        public string Now; // this type's current value, null while unknown
        public int Slot;   // 1-based pick order, 0 if not picked for this type
    }

    // the server's messages for one system; every group is matched by name
    private sealed record Replies(
        Regex Progress,           // level, prestige and percent for the equipped type
        Regex NoProgress,         // no progress yet for the equipped type
        string NoChoices,         // the leading phrase only
        Regex Chosen,             // "<stat> ... for <type>!"
        Regex Reset,              // "Your <things> stats have been reset for <type>!"
        string CantPay,           // the resource message when a reset can't be paid for
        string[] Unavailable,     // whole systems Bloodcraft has switched off; there's nothing to choose
        string NoLegacy);         // the reply when the equipped blood has no legacy, null where there's none

    /// <summary>
    /// How ReadReply classified a message: None means it isn't one of this system's replies, Read
    /// counts toward an open read, and Action ends a pending pick or reset.
    /// </summary>
    private enum Reply
    {
        None,
        Read,
        Action,
    }

    private const int DefaultLimit = 3; // shown until the server's limit is known
    /// <summary>
    /// Once a read has had at least one reply, it ends after this long with no further reply; for
    /// example, replies arriving 0.1s and 0.3s after sending close the read at 0.7s.
    /// </summary>
    private const double QuietSeconds = 0.4;
    /// <summary>
    /// A read that gets no reply at all is given up after this long.
    /// </summary>
    private const double ReadTimeoutSeconds = 4.0;
    private const double ActionTimeoutSeconds = 3.0;

    /// <summary>
    /// Tags are stripped before any pattern runs, so the reply patterns only ever see plain text.
    /// </summary>
    private static readonly Regex _richText = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex _statsLine = new(@"^(?<type>\w+) Stats: (?<list>.+)$", RegexOptions.Compiled);
    /// <summary>
    /// The lazy value stops at the first ", " or at the end, so "MaxHealth: 120, SpellPower: 5"
    /// yields two entries with values "120" and "5".
    /// </summary>
    private static readonly Regex _statValue = new(@"(?<stat>\w+): (?<value>\S+?)(?:, |$)", RegexOptions.Compiled);
    /// <summary>
    /// Cap lines carry a number and "| " before each stat, as in "1| MaxHealth: 250"; text without
    /// that shape matches nothing here.
    /// </summary>
    private static readonly Regex _capEntry = new(@"\d+\| (?<stat>\w+): (?<value>\S+?)(?:, |$)", RegexOptions.Compiled);
    /// <summary>
    /// A zero-width match between a lowercase and an uppercase letter; replacing it with a space
    /// turns "GreatSword" into "Great Sword".
    /// </summary>
    private static readonly Regex _words = new(@"(?<=[a-z])(?=[A-Z])", RegexOptions.Compiled);

    /// <summary>
    /// Weapon expertise; its equipped delegate yields 0 when there is no character or equipment,
    /// otherwise the weapon slot's item GUID, and a change in that value is what Watch reacts to.
    /// </summary>
    public static readonly StatChoices Weapon = new(
        prefix: ".wep", noun: "expertise",
        types: new[] { "Sword", "Axe", "Mace", "Spear", "Crossbow", "GreatSword", "Slashers", "Pistols",
            "Reaper", "Longbow", "Whip", "Unarmed", "FishingPole", "TwinBlades", "Daggers", "Claws" },
        noChoiceTypes: Array.Empty<string>(),
        stats:
        [
            ("MaxHealth", "Max Health"), ("MovementSpeed", "Movement Speed"), ("PrimaryAttackSpeed", "Primary Attack Speed"),
            ("PhysicalLifeLeech", "Physical Life Leech"), ("SpellLifeLeech", "Spell Life Leech"), ("PrimaryLifeLeech", "Primary Life Leech"),
            ("PhysicalPower", "Physical Power"), ("SpellPower", "Spell Power"),
            ("PhysicalCritChance", "Physical Crit Chance"), ("PhysicalCritDamage", "Physical Crit Damage"),
            ("SpellCritChance", "Spell Crit Chance"), ("SpellCritDamage", "Spell Crit Damage"),
        ],
        replies: new Replies(
            Progress: new(@"^Your weapon expertise is \[(?<level>\d+)\]\[(?<prestige>\d+)\] and you have \d+ expertise \((?<percent>\d+)%\) with (?<type>\w+)!$", RegexOptions.Compiled),
            NoProgress: new(@"^You haven't gained any expertise for (?<type>\w+) yet!$", RegexOptions.Compiled),
            NoChoices: "No bonuses from currently equipped weapon.",
            Chosen: new(@"^(?<stat>\w+) has been chosen for (?<type>\w+)!$", RegexOptions.Compiled),
            Reset: new(@"^Your weapon stats have been reset for (?<type>\w+)[.!]$", RegexOptions.Compiled),
            CantPay: "You don't have the required item to reset your weapon stats",
            Unavailable: ["Expertise is not enabled."],
            NoLegacy: null),
        equipped: () =>
        {
            var character = Core.LocalCharacter;
            if (!character.Exists() || !character.Has<Equipment>())
                return 0;
            return LoadoutService.ItemGuid(character.Read<Equipment>().WeaponSlot);
        });

    /// <summary>
    /// Blood legacy; the types in noChoiceTypes make SetEquipped set NoLegacy, so they never offer
    /// stats to choose.
    /// </summary>
    public static readonly StatChoices Blood = new(
        prefix: ".bl", noun: "legacy",
        types: new[] { "Worker", "Warrior", "Scholar", "Rogue", "Mutant", "VBlood", "None", "GateBoss",
            "Draculin", "Immortal", "Creature", "Brute", "Corruption" },
        noChoiceTypes: new[] { "VBlood", "None", "GateBoss" },
        stats:
        [
            ("HealingReceived", "Healing Received"), ("DamageReduction", "Damage Reduction"),
            ("PhysicalResistance", "Physical Resistance"), ("SpellResistance", "Spell Resistance"),
            ("ResourceYield", "Resource Yield"), ("ReducedBloodDrain", "Reduced Blood Drain"),
            ("SpellCooldownRecoveryRate", "Spell Cooldown"), ("WeaponCooldownRecoveryRate", "Weapon Cooldown"),
            ("UltimateCooldownRecoveryRate", "Ultimate Cooldown"), ("MinionDamage", "Minion Damage"),
            ("AbilityAttackSpeed", "Ability Attack Speed"), ("CorruptionDamageReduction", "Corruption Reduction"),
        ],
        replies: new Replies(
            Progress: new(@"^You're level \[(?<level>\d+)\]\[(?<prestige>\d+)\] with \d+ essence \((?<percent>\d+)%\) in (?<type>\w+)!$", RegexOptions.Compiled),
            NoProgress: new(@"^No progress in (?<type>\w+) yet\.$", RegexOptions.Compiled),
            NoChoices: "No stats selected for ",
            Chosen: new(@"^(?<stat>\w+) selected for (?<type>\w+)!$", RegexOptions.Compiled),
            Reset: new(@"^Your blood stats have been reset for (?<type>\w+)[.!]$", RegexOptions.Compiled),
            CantPay: "You do not have the required item to reset your blood stats",
            Unavailable: ["Blood Legacies are not enabled.", "Legacies are not enabled."],
            NoLegacy: "Invalid blood legacy."),
        equipped: () =>
        {
            var character = Core.LocalCharacter;
            if (!character.Exists() || !character.Has<Blood>())
                return 0;
            return character.Read<Blood>().BloodType.GuidHash;
        });

    public IReadOnlyList<Stat> Stats { get; }
    public string Status { get; set; } = string.Empty;

    private readonly string _prefix;
    private readonly string _noun;
    private readonly HashSet<string> _types;
    private readonly HashSet<string> _noChoiceTypes;
    private readonly Replies _replies;
    private readonly Func<int> _equipped;
    /// <summary>
    /// The equipped value at the last Refresh; null never equals an int, so clearing it forces the
    /// next Watch to refresh.
    /// </summary>
    private int? _watched;
    /// <summary>
    /// Read bookkeeping: a nonzero send time means a read is open, and zero means none is.
    /// </summary>
    private double _readSentAt;
    private double _readLastReplyAt;
    private double _actionSentAt;
    private bool _readGotReply;
    private bool _readAgain;
    /// <summary>
    /// With an action in flight, null means a reset was sent and a Stat means that stat was picked.
    /// </summary>
    private Stat _pendingStat;

    // all of these follow from the last reply read; Stale holds until one lands
    public bool Stale { get; private set; } = true;
    private bool _unavailable; // the system is switched off on the server
    public string Type { get; private set; }
    public bool HasProgress { get; private set; }
    public int Level { get; private set; }
    public int Prestige { get; private set; }
    public int Percent { get; private set; }
    public bool NoLegacy { get; private set; }
    /// <summary>
    /// Only learned from a timed-out pick; until then Choose lets the server decide whether another
    /// pick fits.
    /// </summary>
    public int? KnownLimit { get; private set; }
    public int Count => Stats.Count(s => s.Slot > 0);
    /// <summary>
    /// With no known limit the bar grows with the picks: one picked shows 3, four picked shows 4.
    /// </summary>
    public int Limit => KnownLimit ?? Math.Max(DefaultLimit, Count);
    public bool Busy => _actionSentAt > 0;
    public string TypeLabel => Type == null ? null : _words.Replace(Type, " ");
    /// <summary>
    /// Checked in order: a switched-off system, then no legacy, then an unread or stale type, then
    /// an action in flight; null means a pick may be sent.
    /// </summary>
    private string Problem()
    {
        if (_unavailable)
            return Status;
        if (NoLegacy)
            return $"This blood has no {_noun}, so it has no stats to choose.";
        if (Type == null || Stale)
            return "Still reading what you have equipped.";
        return Busy ? "Waiting for the server..." : null;
    }
    public string ResetProblem()
    {
        var problem = Problem();
        if (problem != null)
            return problem;
        // Nothing to reset is only claimed when progress was read, because without progress
        // earlier picks can't be read and Count stays 0 even if some exist.
        return HasProgress && Count == 0 ? "No stats are chosen, so there's nothing to reset." : null;
    }
    private StatChoices(string prefix, string noun, string[] types, string[] noChoiceTypes, (string, string)[] stats, Replies replies, Func<int> equipped)
    {
        _prefix = prefix;
        _noun = noun;
        _types = new HashSet<string>(types);
        _noChoiceTypes = new HashSet<string>(noChoiceTypes);
        // Code is the list position plus one, so the first stat sends 1 in `cst`.
        Stats = stats.Select((s, i) => new Stat { Key = s.Item1, Label = s.Item2, Code = i + 1 }).ToList();
        _replies = replies;
        _equipped = equipped;
    }

    /// <summary>
    /// Marks the state stale so Problem blocks actions until a reply for the new equipment sets it
    /// again.
    /// </summary>
    public void Refresh()
    {
        Stale = true;
        _watched = _equipped();
        Read();
    }

    /// <summary>
    /// Meant to be polled; it only sends commands when the equipped value differs from the one last
    /// refreshed.
    /// </summary>
    public void Watch()
    {
        if (_equipped() != _watched)
            Refresh();
    }

    // caps are only asked for while some are still unknown
    private void Read()
    {
        // A second read while one is open is folded into a single follow-up read, sent by Tick
        // once this one closes.
        if (_readSentAt > 0)
        {
            _readAgain = true; // read again once this read's replies are in
            return;
        }
        if (!ChatCommandSender.TrySend($"{_prefix} get"))
        {
            // Forgetting the watched item makes the next Watch refresh again.
            _watched = null;
            return;
        }
        // Caps are kept across refreshes and only dropped by Clear, so `lst` usually goes out once
        // per world.
        if (Stats.Any(s => s.Cap == null))
            ChatCommandSender.TrySend($"{_prefix} lst");
        _readSentAt = Time.realtimeSinceStartupAsDouble;
        _readGotReply = false;
    }

    public void Choose(Stat stat)
    {
        var problem = Problem();
        if (problem != null)
        {
            Status = problem;
            return;
        }
        if (stat.Slot > 0)
        {
            Status = $"{stat.Label} is already chosen. Bloodcraft can't remove one stat: Reset stats clears them all.";
            return;
        }
        // An unknown limit never blocks a pick; a refusal is instead inferred when Tick times the
        // pick out.
        if (KnownLimit.HasValue && Count >= KnownLimit.Value)
        {
            Status = $"The server allows {KnownLimit.Value} stats and they're all chosen. Reset stats clears them.";
            return;
        }
        // A failed send leaves no action marked and Status unchanged.
        if (!ChatCommandSender.TrySend($"{_prefix} cst {Type} {stat.Code}"))
            return;
        _pendingStat = stat;
        _actionSentAt = Time.realtimeSinceStartupAsDouble;
        Status = $"Choosing {stat.Label}...";
    }

    public void Reset()
    {
        var problem = ResetProblem();
        if (problem != null)
        {
            Status = problem;
            return;
        }
        if (!ChatCommandSender.TrySend($"{_prefix} rst"))
            return;
        _pendingStat = null;
        _actionSentAt = Time.realtimeSinceStartupAsDouble;
        Status = $"Resetting {TypeLabel} stats...";
    }

    public void Tick()
    {
        var now = Time.realtimeSinceStartupAsDouble;

        // A pick or reset that gets no recognised reply within three seconds is treated as
        // refused.
        if (_actionSentAt > 0 && now - _actionSentAt >= ActionTimeoutSeconds)
        {
            if (_pendingStat == null)
            {
                Status = $"Bloodcraft didn't answer {_prefix} rst.";
            }
            else
            {
                // a pick refused while others are chosen is taken as the limit being reached
                if (HasProgress && Count > 0)
                    KnownLimit = Count;
                Status = KnownLimit is int limit
                    ? $"Bloodcraft refused {_pendingStat.Label}: the server allows {limit} stats. Reset stats clears them."
                    : $"Bloodcraft refused {_pendingStat.Label}: it may already be chosen or the limit reached.";
            }
            FinishAction();
            // Re-reads so the shown picks match the server after an unanswered action.
            Read();
        }

        if (_readSentAt > 0)
        {
            // Quiet time counts from the last reply once one has arrived, otherwise the longer
            // timeout counts from the send.
            var done = _readGotReply ? now - _readLastReplyAt >= QuietSeconds : now - _readSentAt >= ReadTimeoutSeconds;
            if (done)
            {
                _readSentAt = 0;
                if (!_readGotReply)
                    Status = $"Bloodcraft didn't answer {_prefix} get.";
                if (_readAgain)
                {
                    _readAgain = false;
                    Read();
                }
            }
        }
    }

    private void FinishAction()
    {
        _actionSentAt = 0;
        _pendingStat = null;
    }

    /// <summary>
    /// Returns true only when the message belongs to this system's open read or action; ReadReply's
    /// state changes happen even when it returns false.
    /// </summary>
    public bool OnServerMessage(ServerChatMessageType type, string message)
    {
        if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message))
            return false;

        var now = Time.realtimeSinceStartupAsDouble;
        switch (ReadReply(_richText.Replace(message, string.Empty).Trim()))
        {
            case Reply.Read:
                if (_readSentAt > 0)
                {
                    _readGotReply = true;
                    _readLastReplyAt = now;
                    return true;
                }
                break;
            case Reply.Action:
                if (_actionSentAt > 0)
                {
                    FinishAction();
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>
    /// Patterns are tried in a fixed order and the first match wins; progress and stat lines come
    /// before picks and resets, and the generic "Invalid " check must stay last because it would
    /// swallow the more specific NoLegacy text.
    /// </summary>
    private Reply ReadReply(string text)
    {
        Match match;
        if ((match = _replies.Progress.Match(text)).Success)
        {
            SetEquipped(match.Groups["type"].Value);
            HasProgress = true;
            Level = int.Parse(match.Groups["level"].Value);
            Prestige = int.Parse(match.Groups["prestige"].Value);
            Percent = int.Parse(match.Groups["percent"].Value);
            return Reply.Read;
        }

        if ((match = _replies.NoProgress.Match(text)).Success)
        {
            // When the type hasn't changed, picks already parsed for it are kept rather than
            // cleared.
            SetEquipped(match.Groups["type"].Value, match.Groups["type"].Value == Type);
            if (!NoLegacy && Count == 0)
                Status = $"No {_noun} in {TypeLabel} yet, so stats chosen earlier can't be read.";
            return Reply.Read;
        }

        // Matched as a prefix because the blood reply continues with the type name.
        if (text.StartsWith(_replies.NoChoices, StringComparison.Ordinal))
            return Reply.Read;

        // Only lines naming one of this system's types are taken, so a weapon stats line never
        // fills blood picks; slots follow the order the server lists the stats in.
        if ((match = _statsLine.Match(text)).Success && _types.Contains(match.Groups["type"].Value))
        {
            foreach (Match entry in _statValue.Matches(match.Groups["list"].Value))
            {
                var stat = Find(entry.Groups["stat"].Value);
                if (stat != null)
                {
                    AddChosen(stat);
                    stat.Now = entry.Groups["value"].Value;
                }
            }
            return Reply.Read;
        }

        // One message may carry several caps; it counts as a read reply if any stat name in it is
        // known.
        var gotCap = false;
        foreach (Match entry in _capEntry.Matches(text))
        {
            var stat = Find(entry.Groups["stat"].Value);
            if (stat != null)
            {
                stat.Cap = entry.Groups["value"].Value;
                gotCap = true;
            }
        }
        if (gotCap)
            return Reply.Read;

        if ((match = _replies.Chosen.Match(text)).Success)
        {
            var stat = Find(match.Groups["stat"].Value);
            if (stat != null)
            {
                // A pick for another type updates Status but doesn't count toward this type's
                // picks.
                if (match.Groups["type"].Value == Type)
                    AddChosen(stat);
                // A comparison with a null KnownLimit is false, so only a known limit that a
                // successful pick has exceeded is dropped.
                if (KnownLimit < Count)
                    KnownLimit = null;
                Status = $"{stat.Label} chosen for {_words.Replace(match.Groups["type"].Value, " ")}.";
                // Re-reads so the newly picked stat's current value is filled in.
                Read();
                return Reply.Action;
            }
        }

        if ((match = _replies.Reset.Match(text)).Success)
        {
            ClearChosen();
            Status = $"{_words.Replace(match.Groups["type"].Value, " ")} stats reset.";
            Read();
            return Reply.Action;
        }

        if (text.StartsWith(_replies.CantPay, StringComparison.Ordinal))
        {
            Status = text;
            return Reply.Action;
        }

        // Whole-message match; it answers a read or an action depending on whether an action is in
        // flight.
        if (_replies.Unavailable.Contains(text))
        {
            _unavailable = true;
            Status = text;
            return _actionSentAt > 0 ? Reply.Action : Reply.Read;
        }

        // Only taken as a read reply while a read is open; SetEquipped(null) leaves Type null, so
        // Problem keeps reporting no legacy.
        if (text == _replies.NoLegacy && _readSentAt > 0)
        {
            SetEquipped(null);
            NoLegacy = true;
            return Reply.Read;
        }

        // A generic refusal is only claimed while an action is in flight, and it ends that action
        // immediately instead of waiting for the timeout.
        if (_actionSentAt > 0 && text.StartsWith("Invalid ", StringComparison.Ordinal))
        {
            Status = text;
            return Reply.Action;
        }

        return Reply.None;
    }

    /// <summary>
    /// Every read reply for a type resets progress fields here before the caller fills them, and
    /// the first reply after a stale period clears old status text.
    /// </summary>
    private void SetEquipped(string type, bool keepChosen = false)
    {
        if (Stale)
            Status = string.Empty;
        Type = type;
        Stale = false;
        HasProgress = false;
        Prestige = Percent = Level = 0;
        NoLegacy = type != null && _noChoiceTypes.Contains(type);
        _unavailable = false;
        if (!keepChosen)
            ClearChosen();
    }

    private Stat Find(string key) => Stats.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Idempotent: an already picked stat keeps its slot, and a new one takes the next slot, so
    /// three picks get 1, 2 and 3.
    /// </summary>
    private void AddChosen(Stat stat)
    {
        if (stat.Slot == 0)
            stat.Slot = Count + 1;
    }

    private void ClearChosen()
    {
        foreach (var stat in Stats)
        {
            stat.Slot = 0;
            stat.Now = null;
        }
    }

    public static void TickAll()
    {
        Weapon.Tick();
        Blood.Tick();
    }

    /// <summary>
    /// Weapon sees each message first, and when it claims one, Blood never sees it.
    /// </summary>
    public static bool OnServerMessageAll(ServerChatMessageType type, string message)
    {
        return Weapon.OnServerMessage(type, message) || Blood.OnServerMessage(type, message);
    }

    public static void OnWorldTeardown()
    {
        Weapon.Clear();
        Blood.Clear();
    }

    /// <summary>
    /// Unlike ClearChosen, this also forgets caps, limits and any open read or action, so the next
    /// Watch starts from scratch.
    /// </summary>
    private void Clear()
    {
        ClearChosen();
        foreach (var stat in Stats)
            stat.Cap = null;
        FinishAction();
        _readSentAt = 0;
        _readAgain = false;
        _watched = null;
        _unavailable = false;
        Type = null;
        Stale = true;
        HasProgress = false;
        Prestige = Percent = Level = 0;
        NoLegacy = false;
        KnownLimit = null;
        Status = string.Empty;
    }
}
