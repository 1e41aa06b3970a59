/*
 * Holds the plugin's user options and saved window layout as BepInEx config entries, bound once in
 * Initialize and read through static properties. Feature switches and tuning values have no
 * setters here, and most numeric ones are clamped on each read rather than when stored, so an
 * out-of-range file value stays in the file but never reaches callers. Window positions, a few
 * visibility flags and the two accent entries have setters that write straight to their entries,
 * with coordinates rounded. Changes to either accent entry are forwarded through
 * AppearanceChanged. Initialize must run before any property is read, because every backing field
 * starts out null.
 */
using System;
using BepInEx.Configuration;
using DragUI.UI;
using UnityEngine;

namespace DragUI;

/// <summary>
/// Plugin settings. Values live in a BepInEx config file once generated; window positions
/// are written back there whenever you drag a window.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Each entry is assigned only in Initialize; the null! initialisers only silence nullability
    /// warnings, so reading any property before Initialize throws NullReferenceException.
    /// </summary>
    private static ConfigEntry<KeyCode> _toggleKey = null!;
    private static ConfigEntry<float> _uiScale = null!;
    private static ConfigEntry<AccentColor> _accentColor = null!;
    private static ConfigEntry<string> _customAccentColor = null!;
    private static ConfigEntry<float> _pollSeconds = null!;
    private static ConfigEntry<int> _fallbackRespawnSeconds = null!;
    private static ConfigEntry<bool> _learnRespawnTimes = null!;
    private static ConfigEntry<bool> _autoTrackNext = null!;
    private static ConfigEntry<bool> _readChatKills = null!;
    private static ConfigEntry<string> _chatKillChannels = null!;
    private static ConfigEntry<string> _chatKillWords = null!;
    private static ConfigEntry<bool> _blockClicksOverUI = null!;
    private static ConfigEntry<bool> _diagnostics = null!;
    /// <summary>
    /// Layout entries come in X/Y pairs, one pair per window, which the Vector2 accessors below
    /// combine and split.
    /// </summary>
    private static ConfigEntry<float> _hudX = null!;
    private static ConfigEntry<float> _hudY = null!;
    private static ConfigEntry<float> _panelX = null!;
    private static ConfigEntry<float> _panelY = null!;
    private static ConfigEntry<float> _barX = null!;
    private static ConfigEntry<float> _barY = null!;
    private static ConfigEntry<float> _famPanelX = null!;
    private static ConfigEntry<float> _famPanelY = null!;
    /// <summary>
    /// Plain bool layout flags, written back unchanged by their setters (no rounding applies).
    /// </summary>
    private static ConfigEntry<bool> _hudCollapsed = null!;
    private static ConfigEntry<bool> _hudVisible = null!;
    private static ConfigEntry<float> _barWidth = null!;
    private static ConfigEntry<bool> _familiarsEnabled = null!;
    private static ConfigEntry<bool> _lockKeysWhileTyping = null!;
    private static ConfigEntry<bool> _alarmEnabled = null!;
    private static ConfigEntry<bool> _autoTeleport = null!;
    private static ConfigEntry<string> _autoTeleportOnlyFrom = null!;
    private static ConfigEntry<bool> _xpEnabled = null!;
    private static ConfigEntry<bool> _dpsEnabled = null!;
    private static ConfigEntry<bool> _sheetEnabled = null!;
    private static ConfigEntry<bool> _cooldownTesterEnabled = null!;
    private static ConfigEntry<bool> _loadoutsEnabled = null!;
    private static ConfigEntry<float> _loadoutPanelX = null!;
    private static ConfigEntry<float> _loadoutPanelY = null!;
    private static ConfigEntry<bool> _statChoicesEnabled = null!;
    private static ConfigEntry<bool> _classesEnabled = null!;
    private static ConfigEntry<float> _classPanelX = null!;
    private static ConfigEntry<float> _classPanelY = null!;
    private static ConfigEntry<float> _weaponStatsPanelX = null!;
    private static ConfigEntry<float> _weaponStatsPanelY = null!;
    private static ConfigEntry<float> _bloodStatsPanelX = null!;
    private static ConfigEntry<float> _bloodStatsPanelY = null!;
    private static ConfigEntry<float> _solrotixPanelX = null!;
    private static ConfigEntry<float> _solrotixPanelY = null!;
    private static ConfigEntry<float> _themePanelX = null!;
    private static ConfigEntry<float> _themePanelY = null!;
    private static ConfigEntry<float> _teleportPanelX = null!;
    private static ConfigEntry<float> _teleportPanelY = null!;
    private static ConfigEntry<float> _teleportPopoutX = null!;
    private static ConfigEntry<float> _teleportPopoutY = null!;
    /// <summary>
    /// The only per-window visibility flag apart from the hunt tracker's.
    /// </summary>
    private static ConfigEntry<bool> _teleportPopoutVisible = null!;
    private static ConfigEntry<float> _cdPanelX = null!;
    private static ConfigEntry<float> _cdPanelY = null!;
    private static ConfigEntry<float> _sheetPanelX = null!;
    private static ConfigEntry<float> _sheetPanelY = null!;
    private static ConfigEntry<float> _dpsFightTimeout = null!;
    private static ConfigEntry<float> _dpsPanelX = null!;
    private static ConfigEntry<float> _dpsPanelY = null!;
    private static ConfigEntry<bool> _hideXpMessages = null!;
    private static ConfigEntry<float> _xpIdleMinutes = null!;
    private static ConfigEntry<float> _xpPanelX = null!;
    private static ConfigEntry<float> _xpPanelY = null!;
    private static ConfigEntry<float> _alarmVolume = null!;
    private static ConfigEntry<float> _alarmLeadMinutes = null!;
    private static ConfigEntry<float> _alarmButtonMinutes = null!;
    private static ConfigEntry<float> _alarmFlashMinutes = null!;
    /// <summary>
    /// Kept as raw text; the accessor only turns null into an empty string.
    /// </summary>
    private static ConfigEntry<string> _alarmTimeZone = null!;

    /// <summary>Hotkey that toggles the V Blood list (optional - None disables keyboard toggling).</summary>
    public static KeyCode ToggleKey => _toggleKey.Value;

    /// <summary>
    /// Clamped on read only: a file value of 3 yields 2.5 and 0.2 yields 0.5, while the file keeps
    /// the typed number.
    /// </summary>
    public static float UIScale => Mathf.Clamp(_uiScale.Value, 0.5f, 2.5f);

    /// <summary>The mod's main colour (Theme window / Appearance config section).</summary>
    public static AccentColor AccentColor => _accentColor.Value;

    /// <summary>Custom main colour as typed (hex code like #3A7BD5), or empty to use <see cref="AccentColor"/>.</summary>
    public static string CustomAccentColor => _customAccentColor.Value?.Trim() ?? string.Empty;

    /// <summary>Appearance changed (main colour / custom main colour) - panels retint themselves.</summary>
    public static event Action? AppearanceChanged;

    /// <summary>Used by the Theme window's colour buttons - clears any custom colour.</summary>
    public static void SetAccentColor(AccentColor color)
    {
        // Cleared first because a non-empty custom colour takes precedence over the preset, so by
        // the time the preset's change fires AppearanceChanged, listeners already see the new
        // preset in effect.
        _customAccentColor.Value = string.Empty;
        // Each of these two assignments can raise its entry's SettingChanged, so AppearanceChanged
        // may fire once per entry that actually changes.
        _accentColor.Value = color;
    }

    /// <summary>Used by the Theme window's hex field - stores the trimmed text.</summary>
    public static void SetCustomAccentColor(string hex) => _customAccentColor.Value = hex.Trim();

    /// <summary>
    /// Lower bound only: 1 becomes 2, while 30 is returned unchanged since there is no upper limit.
    /// </summary>
    public static float PollSeconds => Mathf.Max(2f, _pollSeconds.Value);

    /// <summary>
    /// Integer floor of 30 seconds: a file value of 0 or a negative number yields 30; 900 passes
    /// through.
    /// </summary>
    public static int FallbackRespawnSeconds => Math.Max(30, _fallbackRespawnSeconds.Value);

    /// <summary>
    /// Boolean switches are returned exactly as stored, with no defaults applied beyond those given
    /// to Bind.
    /// </summary>
    public static bool LearnRespawnTimes => _learnRespawnTimes.Value;

    public static bool AutoTrackNext => _autoTrackNext.Value;

    public static bool ReadChatKills => _readChatKills.Value;

    /// <summary>
    /// Null becomes an empty string so callers can split the list without a null check; no
    /// splitting or trimming happens here.
    /// </summary>
    public static string ChatKillChannels => _chatKillChannels.Value ?? string.Empty;

    /// <summary>
    /// Same null-to-empty guard as ChatKillChannels; the words are not validated here.
    /// </summary>
    public static string ChatKillWords => _chatKillWords.Value ?? string.Empty;

    public static bool BlockClicksOverUI => _blockClicksOverUI.Value;

    /// <summary>
    /// Read on every access, so a change to the entry takes effect without restarting.
    /// </summary>
    public static bool Diagnostics => _diagnostics.Value;

    public static bool FamiliarsEnabled => _familiarsEnabled.Value;

    public static bool LockKeysWhileTyping => _lockKeysWhileTyping.Value;

    public static bool XpEnabled => _xpEnabled.Value;

    public static bool DpsEnabled => _dpsEnabled.Value;

    public static bool SheetEnabled => _sheetEnabled.Value;

    public static bool CooldownTesterEnabled => _cooldownTesterEnabled.Value;

    public static bool LoadoutsEnabled => _loadoutsEnabled.Value;

    public static bool StatChoicesEnabled => _statChoicesEnabled.Value;

    public static bool ClassesEnabled => _classesEnabled.Value;

    /// <summary>
    /// Clamped to 2 - 60 seconds on read, matching the range in the entry's description: 0.5 yields
    /// 2, 100 yields 60.
    /// </summary>
    public static float DpsFightTimeoutSeconds => Mathf.Clamp(_dpsFightTimeout.Value, 2f, 60f);

    public static bool HideXpMessages => _hideXpMessages.Value;

    /// <summary>
    /// Floor of one minute: 0 or a negative value yields 1, keeping the idle gap positive.
    /// </summary>
    public static float XpIdleMinutes => Mathf.Max(1f, _xpIdleMinutes.Value);

    /// <summary>Auto-accept ScarletTeleports teleport requests. Changed from the Teleport window or your config file.</summary>
    public static bool AutoTeleportEnabled
    {
        // Read directly with no clamping.
        get => _autoTeleport.Value;
        // Writes the entry, which raises its SettingChanged for any handler registered on it.
        set => _autoTeleport.Value = value;
    }

    /// <summary>Only auto-accept teleport requests from these names (comma-separated character names). Empty = anyone.</summary>
    public static string AutoTeleportOnlyFrom => _autoTeleportOnlyFrom.Value ?? string.Empty;

    /// <summary>Boss alarm (Solrotix): toggled from the Solrotix window, which only exists on a Solrotix server.</summary>
    public static bool AlarmEnabled
    {
        // Same pass-through pattern as AutoTeleportEnabled; nothing here checks which server is
        // connected.
        get => _alarmEnabled.Value;
        // Setting it from the window updates the entry exactly as an edit of the config file
        // would.
        set => _alarmEnabled.Value = value;
    }

    /// <summary>Alarm chime volume, 0 - 1 (0 = silent).</summary>
    public static float AlarmVolume => Mathf.Clamp01(_alarmVolume.Value);

    /// <summary>How many minutes before a boss spawns the alarm sounds and its teleport button appears.</summary>
    public static float AlarmLeadMinutes => Mathf.Clamp(_alarmLeadMinutes.Value, 0f, 60f);

    /// <summary>How long the boss teleport button stays up once the boss has spawned.</summary>
    public static float AlarmButtonMinutes => Mathf.Max(0.5f, _alarmButtonMinutes.Value);

    /// <summary>
    /// Floor of 0 and no upper limit, so the flash time can exceed AlarmLeadMinutes: with lead 2
    /// and flash 5 the flashing outlasts the spawn by three minutes.
    /// </summary>
    public static float AlarmFlashMinutes => Mathf.Max(0f, _alarmFlashMinutes.Value);

    /// <summary>
    /// Empty when unset or null; no time zone lookup happens here.
    /// </summary>
    public static string AlarmTimeZone => _alarmTimeZone.Value ?? string.Empty;

    // Window positions / state are dragged, not configured: accessors are
    // plain config entry wrappers. Rounded on write so saved values don't drift.
    public static Vector2 HudPosition
    {
        // Returned as stored, unrounded, so a hand-edited 10.3 reads back as 10.3 until the next
        // drag writes it.
        get => new(_hudX.Value, _hudY.Value);
        // Rounded with Mathf.Round, so 120.6 is stored as 121 and -219.4 as -219; x and y are two
        // separate assignments, so each raises its own change event.
        set { _hudX.Value = Mathf.Round(value.x); _hudY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// The V Blood list window is measured from the screen centre, default (0, 0), unlike the hunt
    /// tracker's top-left anchoring.
    /// </summary>
    public static Vector2 PanelPosition
    {
        get => new(_panelX.Value, _panelY.Value);
        set { _panelX.Value = Mathf.Round(value.x); _panelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Control bar uses the top-left convention like the hunt tracker, default (16, -176), just
    /// above the tracker's default y of -220.
    /// </summary>
    public static Vector2 BarPosition
    {
        get => new(_barX.Value, _barY.Value);
        set { _barX.Value = Mathf.Round(value.x); _barY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (380, 0).
    /// </summary>
    public static Vector2 FamiliarPanelPosition
    {
        get => new(_famPanelX.Value, _famPanelY.Value);
        set { _famPanelX.Value = Mathf.Round(value.x); _famPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (0, -60).
    /// </summary>
    public static Vector2 CooldownPanelPosition
    {
        get => new(_cdPanelX.Value, _cdPanelY.Value);
        set { _cdPanelX.Value = Mathf.Round(value.x); _cdPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Backed by the _sheetPanel entries, saved under CharacterPanelX/Y; default centre offset
    /// (300, 0).
    /// </summary>
    public static Vector2 CharacterPanelPosition
    {
        get => new(_sheetPanelX.Value, _sheetPanelY.Value);
        set { _sheetPanelX.Value = Mathf.Round(value.x); _sheetPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (-300, 60).
    /// </summary>
    public static Vector2 LoadoutPanelPosition
    {
        get => new(_loadoutPanelX.Value, _loadoutPanelY.Value);
        set { _loadoutPanelX.Value = Mathf.Round(value.x); _loadoutPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Default (-280, 0), mirroring BloodStatsPanelPosition at (280, 0) so the two windows open
    /// side by side.
    /// </summary>
    public static Vector2 WeaponStatsPanelPosition
    {
        get => new(_weaponStatsPanelX.Value, _weaponStatsPanelY.Value);
        set { _weaponStatsPanelX.Value = Mathf.Round(value.x); _weaponStatsPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Default (280, 0), the mirror of the Weapon Stats window.
    /// </summary>
    public static Vector2 BloodStatsPanelPosition
    {
        get => new(_bloodStatsPanelX.Value, _bloodStatsPanelY.Value);
        set { _bloodStatsPanelX.Value = Mathf.Round(value.x); _bloodStatsPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (-340, 0).
    /// </summary>
    public static Vector2 TeleportPanelPosition
    {
        get => new(_teleportPanelX.Value, _teleportPanelY.Value);
        set { _teleportPanelX.Value = Mathf.Round(value.x); _teleportPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Top-left convention like the hunt tracker, default (16, -420), below both the bar and the
    /// tracker.
    /// </summary>
    public static Vector2 TeleportPopoutPosition
    {
        get => new(_teleportPopoutX.Value, _teleportPopoutY.Value);
        set { _teleportPopoutX.Value = Mathf.Round(value.x); _teleportPopoutY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Bool flag with no rounding, stored exactly as set.
    /// </summary>
    public static bool TeleportPopoutVisible
    {
        get => _teleportPopoutVisible.Value;
        set => _teleportPopoutVisible.Value = value;
    }

    /// <summary>
    /// Centre offset, default (320, 40).
    /// </summary>
    public static Vector2 SolrotixPanelPosition
    {
        get => new(_solrotixPanelX.Value, _solrotixPanelY.Value);
        set { _solrotixPanelX.Value = Mathf.Round(value.x); _solrotixPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Default (0, 0), the same as PanelPosition, so both windows open on the same spot until one
    /// is dragged.
    /// </summary>
    public static Vector2 ClassPanelPosition
    {
        get => new(_classPanelX.Value, _classPanelY.Value);
        set { _classPanelX.Value = Mathf.Round(value.x); _classPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (0, 80).
    /// </summary>
    public static Vector2 ThemePanelPosition
    {
        get => new(_themePanelX.Value, _themePanelY.Value);
        set { _themePanelX.Value = Mathf.Round(value.x); _themePanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (-320, 0).
    /// </summary>
    public static Vector2 DpsPanelPosition
    {
        get => new(_dpsPanelX.Value, _dpsPanelY.Value);
        set { _dpsPanelX.Value = Mathf.Round(value.x); _dpsPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Centre offset, default (0, 120).
    /// </summary>
    public static Vector2 XpPanelPosition
    {
        get => new(_xpPanelX.Value, _xpPanelY.Value);
        set { _xpPanelX.Value = Mathf.Round(value.x); _xpPanelY.Value = Mathf.Round(value.y); }
    }

    /// <summary>
    /// Stored as set; it does not change HudVisible.
    /// </summary>
    public static bool HudCollapsed
    {
        get => _hudCollapsed.Value;
        set => _hudCollapsed.Value = value;
    }

    /// <summary>
    /// Independent of HudCollapsed: a hidden tracker keeps its collapsed state for when it is shown
    /// again.
    /// </summary>
    public static bool HudVisible
    {
        get => _hudVisible.Value;
        set => _hudVisible.Value = value;
    }

    /// <summary>
    /// Zero is a valid value meaning one row (see the BarWidth entry description), so the floor is
    /// 0 rather than a minimum button width.
    /// </summary>
    public static float BarWidth
    {
        // Clamped on read too, so a hand-edited negative width behaves as 0.
        get => Mathf.Max(0f, _barWidth.Value);
        // Clamped before rounding: -5 is stored as 0 and 240.4 as 240.
        set => _barWidth.Value = Mathf.Round(Mathf.Max(0f, value));
    }

    /// <summary>
    /// Each Bind returns an entry holding the value already in the file, or the given default when
    /// the key is absent; the section and key strings are what identify a setting in the file.
    /// </summary>
    public static void Initialize(ConfigFile config)
    {
        // Default KeyCode.None, which the ToggleKey summary treats as no hotkey.
        _toggleKey = config.Bind("General", "ToggleListKey", KeyCode.None,
            "Optional hotkey that opens/closes the V Blood list (e.g. F8). None = use the on-screen button only. Avoid keys you type in chat.");
        // The 0.5 - 2.5 range in the description is enforced by the UIScale clamp, not by Bind.
        _uiScale = config.Bind("General", "UIScale", 1f, "Scale of the hunt tracker and V Blood list (0.5 - 2.5).");
        // Default preset Crimson; the Theme window writes this through SetAccentColor.
        _accentColor = config.Bind("Appearance", "AccentColor", AccentColor.Crimson,
            "The mod's main colour: buttons that are switched on, title bars, window borders and highlights are all shades of it. Pick it in game under Settings -> Theme on the control bar.");
        // Default empty, so the preset applies until a hex code is stored.
        _customAccentColor = config.Bind("Appearance", "CustomAccentColor", string.Empty,
            "Use your own main colour instead of one from AccentColor, as a hex code like #3A7BD5. Empty = use AccentColor. Mid-dark colours work best: the button text is light.");
        // Handlers are attached right after both accent entries are bound, so any later change to
        // either one, from code or the file, reaches AppearanceChanged.
        _accentColor.SettingChanged += (_, _) => AppearanceChanged?.Invoke();
        // UIScale and the other entries raise no AppearanceChanged; only these two accent entries
        // are wired.
        _customAccentColor.SettingChanged += (_, _) => AppearanceChanged?.Invoke();
        // Default 5 seconds; the 2 second minimum lives in PollSeconds.
        _pollSeconds = config.Bind("Tracking", "PollSeconds", 5f,
            "How often (seconds, min 2) to ask the server which V Bloods are alive. This is the same request the game's V Blood menu makes.");
        // Default 600 seconds; FallbackRespawnSeconds enforces the 30 second floor.
        _fallbackRespawnSeconds = config.Bind("Tracking", "FallbackRespawnSeconds", 600,
            "Respawn estimate (seconds) for a V Blood with no known default and no observed respawn yet.");
        _learnRespawnTimes = config.Bind("Tracking", "LearnRespawnTimes", true,
            "Remember respawn durations measured in-game (from V Blood ghosts and observed respawns) and use them for future estimates.");
        _autoTrackNext = config.Bind("Tracking", "AutoTrackNext", false,
            "When nothing is tracked (e.g. your tracked V Blood just died), automatically track the nearest alive V Blood on your hunt list.");
        // Description strings built with + are concatenated at compile time and stored as one line
        // of text.
        _readChatKills = config.Bind("Chat", "ReadChatKills", true,
            "Start a respawn countdown when a server chat message announces a V Blood kill (from kill-feed/announcement mods). " +
            "A message counts when it names exactly one V Blood and contains a kill word.");
        // Default channel list is just System; the names are stored as plain text.
        _chatKillChannels = config.Bind("Chat", "ChatKillChannels", "System",
            "Chat channels to read kill announcements from, comma-separated: System, Global, Region, Team, Local, Lore. " +
            "Announcement mods use System; adding Global lets player chat like 'killed alpha' start timers too.");
        // Default empty, meaning no extra words.
        _chatKillWords = config.Bind("Chat", "ExtraChatKillWords", string.Empty,
            "Extra words that mark a chat message as a kill announcement, on top of the built-in ones (killed, slain, defeated, beating, ...). Comma-separated, whole words, case-insensitive.");
        _blockClicksOverUI = config.Bind("General", "BlockClicksOverUI", true,
            "Stop clicks on this mod's buttons from also firing your primary attack / casts in the world.");
        _lockKeysWhileTyping = config.Bind("General", "LockKeysWhileTyping", true,
            "While you type in one of this mod's text boxes, stop the keys from also moving your character or firing abilities " +
            "(uses the same input lock as the game's chat box). Turn off only if typing in the mod causes problems.");
        // Same key name Enabled appears in several sections; entries are told apart by section, so
        // Familiars/Enabled and Dps/Enabled are separate settings.
        _familiarsEnabled = config.Bind("Familiars", "Enabled", true,
            "Show the Familiars window (quick summon for Bloodcraft familiars). It sends Bloodcraft's chat commands (.fam sb, .fam t) " +
            "for you, so it only works on servers running Bloodcraft with familiars enabled. On other servers the commands would show up as local chat, so turn this off there.");
        // Uses key CooldownTester in the Character section, distinct from the Character/Enabled
        // key used for the character sheet.
        _cooldownTesterEnabled = config.Bind("Character", "CooldownTester", true,
            "Show a CD Test button on the control bar: a window that times your skills' real cooldowns against their base, to see how cooldown stats really work.");
        _loadoutsEnabled = config.Bind("Character", "Loadouts", true,
            "Show Loadouts in the control bar's Character menu: save your build (equipped gear, spell passives, Bloodcraft class and shift spell) and put a saved one back on with one click. Bloodcraft parts need a Bloodcraft server.");
        _statChoicesEnabled = config.Bind("Character", "StatChoices", true,
            "Show Weapon Stats and Blood Stats in the control bar's Character menu: pick and reset your Bloodcraft expertise and legacy stats. " +
            "They send Bloodcraft's chat commands (.wep, .bl) for you, so they only work on servers running Bloodcraft.");
        _classesEnabled = config.Bind("Character", "Classes", true,
            "Show Class in the control bar's Character menu: every Bloodcraft class with its weapon and blood stat synergies, and one click to pick or change class " +
            "(.class s / .class c, with the cost shown first). Only works on servers running Bloodcraft.");
        // This is Character/Enabled, backing SheetEnabled, not a switch for the whole Character
        // menu.
        _sheetEnabled = config.Bind("Character", "Enabled", true,
            "Show a Stats button on the control bar that opens a full character sheet: every stat and its sources (gear, buffs, Bloodcraft bonuses).");
        _dpsEnabled = config.Bind("Dps", "Enabled", true,
            "Show a DPS meter on the control bar: damage you (and your minions/familiar) deal per fight, per ability, " +
            "from the damage numbers the server sends.");
        // Default 6 seconds, inside the 2 - 60 clamp applied by DpsFightTimeoutSeconds.
        _dpsFightTimeout = config.Bind("Dps", "FightTimeoutSeconds", 6f,
            "A fight ends this many seconds (2 - 60) after your last hit; the next hit starts a new one.");
        _xpEnabled = config.Bind("Experience", "Enabled", true,
            "Show experience per hour on the control bar, with a breakdown (quests / mobs / V Bloods) per prestige. " +
            "Reads Bloodcraft's leveling log, so it needs a Bloodcraft server and the log on ('.lvl log', or the button in the XP window).");
        _hideXpMessages = config.Bind("Experience", "HideXpMessages", true,
            "Hide Bloodcraft's '+123 experience (45%)' chat lines (the XP window counts them instead of them filling chat).");
        // Default 5 minutes; XpIdleMinutes raises anything below 1.
        _xpIdleMinutes = config.Bind("Experience", "IdleMinutes", 5f,
            "A gap longer than this (minutes) without any experience isn't counted as play time, so being AFK doesn't lower XP/hour.");
        // Default off, so auto-accepting needs an explicit opt-in.
        _autoTeleport = config.Bind("AutoTeleport", "Enabled", false,
            "Automatically accept ScarletTeleports teleport requests (sends '.stp tpa <name>' when someone requests to teleport to you). " +
            "Toggle it in the Teleport window (Teleport on the control bar); with it off, requests wait there and in the notification slot.");
        _autoTeleportOnlyFrom = config.Bind("AutoTeleport", "OnlyFrom", string.Empty,
            "Only auto-accept requests from these players (comma-separated character names). Empty = anyone who requests.");
        // Off by default; AlarmEnabled's setter also writes this entry.
        _alarmEnabled = config.Bind("BossAlarm", "Enabled", false,
            "Sound an alarm and show a teleport button at each time in BepInEx/config/DragUI/boss-schedule.txt. Only runs on a server with Solrotix in its name: the default schedule is its Apex/Prime bosses. Toggle it in Settings -> Solrotix on the control bar.");
        // Default 0.35; AlarmVolume clamps the read value to 0 - 1.
        _alarmVolume = config.Bind("BossAlarm", "Volume", 0.35f,
            "Alarm chime volume, 0 - 1 (0 = silent). Played through Windows, so the game's volume sliders don't affect it.");
        // Default 2 minutes, within AlarmLeadMinutes' 0 - 60 clamp.
        _alarmLeadMinutes = config.Bind("BossAlarm", "LeadMinutes", 2f,
            "How many minutes before each boss spawns the alarm sounds and its teleport button appears (time to get out of combat).");
        // Default 15 minutes; AlarmButtonMinutes enforces a 0.5 minute floor.
        _alarmButtonMinutes = config.Bind("BossAlarm", "ButtonMinutes", 15f,
            "How long (minutes) the teleport button stays on the control bar after the boss spawns.");
        // Default 2, equal to the default lead time.
        _alarmFlashMinutes = config.Bind("BossAlarm", "FlashMinutes", 2f,
            "How long (minutes) the teleport button flashes after the alarm sounds. With LeadMinutes 2 it flashes until the boss spawns.");
        // Default empty, so AlarmTimeZone returns an empty string until set.
        _alarmTimeZone = config.Bind("BossAlarm", "TimeZone", string.Empty,
            "Time zone the schedule's times are in, as a Windows time zone id (e.g. 'Eastern Standard Time', 'Central Standard Time'). Empty = this PC's time zone.");
        // Off by default.
        _diagnostics = config.Bind("Debug", "Diagnostics", false,
            "Log what the mod sees (position responses, ghosts, tracking buffs). Turn on when reporting a problem.");

        // Layout entries follow two conventions: the hunt tracker, control bar and teleport
        // pop-out are measured from the top-left with negative y going down, while every other
        // window is an offset from the screen centre.
        _hudX = config.Bind("Layout", "HudX", 16f,
            "Hunt tracker left edge, in reference pixels from the left of the screen. Drag the tracker header to change.");
        // Negative because the reference y axis points up from the top edge: -220 places the
        // tracker 220 reference pixels down.
        _hudY = config.Bind("Layout", "HudY", -220f,
            "Hunt tracker top edge, in reference pixels from the top of the screen (negative = down).");
        // Centre-offset convention, so (0, 0) opens the list in the middle of the screen.
        _panelX = config.Bind("Layout", "PanelX", 0f,
            "V Blood list window offset from the screen centre (x). Drag its title bar to change.");
        _panelY = config.Bind("Layout", "PanelY", 0f,
            "V Blood list window offset from the screen centre (y).");
        // Starts expanded.
        _hudCollapsed = config.Bind("Layout", "HudCollapsed", false,
            "Whether the hunt tracker rows are collapsed (only the header button shows).");
        // Starts visible.
        _hudVisible = config.Bind("Layout", "HudVisible", true,
            "Whether the hunt tracker is shown. Toggle it with the Tracker button on the control bar.");
        _barX = config.Bind("Layout", "BarX", 16f,
            "Control bar left edge, in reference pixels from the left of the screen. Drag its grip to change.");
        // -176 is above the tracker's default -220, so the bar sits over the tracker on first run.
        _barY = config.Bind("Layout", "BarY", -176f,
            "Control bar top edge, in reference pixels from the top of the screen (negative = down).");
        // 0 is the default and means one row; BarWidth never returns less than 0.
        _barWidth = config.Bind("Layout", "BarWidth", 0f,
            "Width of the control bar's button area, in reference pixels: the buttons wrap into as many rows as they need. " +
            "0 = one row; anything narrower than the widest button = one column. Drag the strip on the bar's right edge to change, " +
            "or click its grip to switch between one row and one column.");
        _cdPanelX = config.Bind("Layout", "CooldownPanelX", 0f,
            "Cooldown tester window offset from the screen centre (x). Drag its title bar to change.");
        // Negative y here moves the window below the centre.
        _cdPanelY = config.Bind("Layout", "CooldownPanelY", -60f,
            "Cooldown tester window offset from the screen centre (y).");
        // Saved as CharacterPanelX/Y even though the field is named for the sheet.
        _sheetPanelX = config.Bind("Layout", "CharacterPanelX", 300f,
            "Character sheet window offset from the screen centre (x). Drag its title bar to change.");
        _sheetPanelY = config.Bind("Layout", "CharacterPanelY", 0f,
            "Character sheet window offset from the screen centre (y).");
        // Left of centre by 300, opposite the character sheet's +300.
        _loadoutPanelX = config.Bind("Layout", "LoadoutPanelX", -300f,
            "Loadouts window offset from the screen centre (x). Drag its title bar to change.");
        _loadoutPanelY = config.Bind("Layout", "LoadoutPanelY", 60f,
            "Loadouts window offset from the screen centre (y).");
        // Weapon and Blood Stats start at -280 and +280, symmetric about the centre.
        _weaponStatsPanelX = config.Bind("Layout", "WeaponStatsPanelX", -280f,
            "Weapon Stats window offset from the screen centre (x). Drag its title bar to change.");
        _weaponStatsPanelY = config.Bind("Layout", "WeaponStatsPanelY", 0f,
            "Weapon Stats window offset from the screen centre (y).");
        _bloodStatsPanelX = config.Bind("Layout", "BloodStatsPanelX", 280f,
            "Blood Stats window offset from the screen centre (x). Drag its title bar to change.");
        _bloodStatsPanelY = config.Bind("Layout", "BloodStatsPanelY", 0f,
            "Blood Stats window offset from the screen centre (y).");
        // Default 340 left of centre.
        _teleportPanelX = config.Bind("Layout", "TeleportPanelX", -340f,
            "Teleport window offset from the screen centre (x). Drag its title bar to change.");
        _teleportPanelY = config.Bind("Layout", "TeleportPanelY", 0f,
            "Teleport window offset from the screen centre (y).");
        // Top-left convention like the tracker, not a centre offset.
        _teleportPopoutX = config.Bind("Layout", "TeleportPopoutX", 16f,
            "Teleport pop-out left edge, in reference pixels from the left of the screen. Drag its header to change.");
        // -420 places it below both the control bar and the tracker defaults.
        _teleportPopoutY = config.Bind("Layout", "TeleportPopoutY", -420f,
            "Teleport pop-out top edge, in reference pixels from the top of the screen (negative = down).");
        // Starts closed; TeleportPopoutVisible writes this entry.
        _teleportPopoutVisible = config.Bind("Layout", "TeleportPopoutVisible", false,
            "Whether the teleport pop-out (quick teleport buttons) is open. Open it with Pop out in the Teleport window.");
        // Centre offset (320, 40).
        _solrotixPanelX = config.Bind("Layout", "SolrotixPanelX", 320f,
            "Solrotix server settings window offset from the screen centre (x). Drag its title bar to change.");
        _solrotixPanelY = config.Bind("Layout", "SolrotixPanelY", 40f,
            "Solrotix server settings window offset from the screen centre (y).");
        // Same default as the V Blood list, (0, 0).
        _classPanelX = config.Bind("Layout", "ClassPanelX", 0f,
            "Class window offset from the screen centre (x). Drag its title bar to change.");
        _classPanelY = config.Bind("Layout", "ClassPanelY", 0f,
            "Class window offset from the screen centre (y).");
        // Default (0, 80).
        _themePanelX = config.Bind("Layout", "ThemePanelX", 0f,
            "Theme window offset from the screen centre (x). Drag its title bar to change.");
        _themePanelY = config.Bind("Layout", "ThemePanelY", 80f,
            "Theme window offset from the screen centre (y).");
        // Default (-320, 0).
        _dpsPanelX = config.Bind("Layout", "DpsPanelX", -320f,
            "DPS meter window offset from the screen centre (x). Drag its title bar to change.");
        _dpsPanelY = config.Bind("Layout", "DpsPanelY", 0f,
            "DPS meter window offset from the screen centre (y).");
        // Default (0, 120).
        _xpPanelX = config.Bind("Layout", "XpPanelX", 0f,
            "Experience window offset from the screen centre (x). Drag its title bar to change.");
        _xpPanelY = config.Bind("Layout", "XpPanelY", 120f,
            "Experience window offset from the screen centre (y).");
        // Last entry bound; nothing reads the Familiars position before Initialize finishes, since
        // every accessor needs these fields set.
        _famPanelX = config.Bind("Layout", "FamiliarPanelX", 380f,
            "Familiars window offset from the screen centre (x). Drag its title bar to change.");
        _famPanelY = config.Bind("Layout", "FamiliarPanelY", 0f,
            "Familiars window offset from the screen centre (y).");
    }
}
