/*
 * Builds one overlay canvas holding a control bar, a hunt tracker HUD and a set of windows, then
 * drives all of them from Tick. Tick does nothing visible until the player has been in game for
 * two seconds. After that it builds the UI once and then, on each call, applies scale, handles
 * hotkeys and mouse dragging or resizing, and pins every draggable to its saved, clamped position.
 * Store events only raise flags, and Tick handles those flags later, with the heavier refreshes
 * throttled to four times a second. A theme change sets a rebuild flag, and Rebuild then runs
 * Destroy and Build at a safe moment. Every other private member expects Build to have run, and
 * null-forgiving operators mark that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DragUI.Patches;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>
/// Owns the single screen-space canvas: the control bar, the hunt tracker HUD
/// and every window.
/// </summary>
internal static class UIManager
{
    /// <summary>
    /// Null until Build runs and again after Destroy, and Tick uses that null to decide when to
    /// build.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Holds the windows in Build order; Tick refreshes them, Rebuild reopens them by type, and
    /// Build gives each one a Draggable.
    /// </summary>
    private static readonly List<Window> _windows = [];

    private static Canvas?      _canvas;
    private static CanvasScaler? _scaler;
    private static RectTransform? _canvasRect;

    private static ControlBar?         _bar;
    private static HuntTrackerHud?     _hud;
    private static VBloodListPanel?    _list;
    private static FamiliarPanel?      _familiars;
    private static ExperiencePanel?    _experience;
    private static DpsPanel?           _dps;
    private static CharacterPanel?     _character;
    private static CooldownPanel?      _cooldowns;
    private static LoadoutPanel?       _loadouts;
    private static WeaponStatsPanel?   _weaponStats;
    private static BloodStatsPanel?    _bloodStats;
    private static ClassPanel?         _class;
    private static SolrotixPanel?      _solrotix;
    private static ThemePanel?         _theme;
    private static TeleportPanel?      _teleports;
    private static TeleportPopout?     _teleportPopout;

    /// <summary>Toggle the V list from anywhere.</summary>
    public static void ToggleList() => _list?.Toggle();

    /// <summary>
    /// ApplyScale divides this by Settings.UIScale: at scale 2 the reference becomes 960x540, so
    /// everything is drawn twice as large.
    /// </summary>
    private static readonly Vector2 ReferenceResolution = new(1920f, 1080f);

    /// <summary>
    /// Last scale written to the scaler; Build resets it to 0 so the first ApplyScale always
    /// writes.
    /// </summary>
    private static float   _appliedScale;
    /// <summary>
    /// Realtime second of the first in-game Tick; 0 means not in game and restarts the build delay.
    /// </summary>
    private static double  _inGameSince;
    /// <summary>
    /// Realtime second at or after which the HUD and window refresh next runs.
    /// </summary>
    private static double  _nextRefreshAt;
    private const double BuildDelaySeconds = 2.0;
    private const double RefreshInterval   = 0.25;
    /// <summary>
    /// Measured in screen pixels; PassedThreshold multiplies the canvas-unit delta back by
    /// scaleFactor before comparing.
    /// </summary>
    private const float  DragThreshold     = 4f;

    // Set by the service events and drained in Tick.
    private static bool _huntsChanged;
    private static bool _familiarsChanged;
    private static bool _loadoutsChanged;
    private static bool _teleportsChanged;
    /// <summary>
    /// Rebuild waits while this is set until nothing is being dragged, resized, typed into or
    /// captured.
    /// </summary>
    private static bool _rebuildRequested;

    // Draggables are stored with their targets pre-resolved. The window set is
    // fixed at Build and only torn down by Rebuild (theme change), which
    // rebuilds this too.
    private sealed class Draggable
    {
        /// <summary>
        /// Root is what moves and Handle is where a press may start a drag. A press inside Exclude
        /// (a close button) does not start one. Load and Save read and write the persisted anchored
        /// position, and Click runs on a release that never passed the threshold.
        /// </summary>
        public RectTransform  Root     = null!;
        public RectTransform  Handle   = null!;
        public RectTransform? Exclude;
        public Func<Vector2> Load = null!;
        public Action<Vector2> Save = null!;
        public Action? Click;
    }
    /// <summary>
    /// List order does not decide which draggable is on top; sibling index does.
    /// </summary>
    private static readonly List<Draggable> _draggables = [];

    // While set, the window is following the mouse. A press is ambiguous until
    // it either moves past the threshold or is released, so nothing happens on
    // direct down: that is what keeps this from stealing plain clicks.
    private static Draggable? _drag;
    /// <summary>
    /// Shared by dragging and resizing: the mouse position at press time.
    /// </summary>
    private static Vector2 _dragStartMouse;
    private static Vector2 _dragStartPosition;
    /// <summary>
    /// Set by PassedThreshold once the threshold is crossed and cleared only on the next press, so
    /// it also tells the release what happened.
    /// </summary>
    private static bool _dragMoved;
    /// <summary>
    /// Set together with _dragMoved and cleared on the next press or by ConsumeDragClick.
    /// </summary>
    private static bool _suppressClick;

    /// <summary>
    /// While true, HandlePointer sends all movement to HandleResize and ignores window dragging.
    /// </summary>
    private static bool _resizing;
    private static float _resizeStartWidth;

    /// <summary>
    /// Recomputed in HandlePointer each Tick; true when the mouse is over the open menu or any
    /// active draggable root.
    /// </summary>
    public static bool PointerOverUI { get; private set; }
    /// <summary>
    /// Counts only focused fields inside our own canvas, plus familiar or teleport key capture.
    /// </summary>
    public static bool TypingInUI { get; private set; }

    /// <summary>
    /// Consume the release that ends a drag, so it isn't also taken as a click.
    /// </summary>
    public static bool ConsumeDragClick()
    {
        // Read and clear, so only the first caller after a moved drag sees true.
        bool suppressed = _suppressClick;
        _suppressClick = false;
        return suppressed;
    }

    public static void Tick()
    {
        // Out of game the root is hidden, not destroyed, so windows keep their state. Any drag is
        // dropped so it cannot resume, and the build delay is rearmed.
        if (!Core.InGame)
        {
            _inGameSince = 0;
            PointerOverUI = false;
            TypingInUI = false;
            _drag = null;
            UIFactory.ClearPendingSubmits();
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }

        // Real time, not scaled game time, so pausing or time scaling does not affect the delay or
        // the throttle.
        double now = Time.realtimeSinceStartupAsDouble;
        if (_inGameSince == 0)
        {
            _inGameSince = now;
        }

        if (_root == null)
        {
            // Example: entering the game at t=100 builds on the first Tick where now is at least
            // 102.
            if (now - _inGameSince < BuildDelaySeconds) return;
            Build();
        }

        // Reactivates the root that was hidden while out of game.
        if (!_root!.activeSelf) _root.SetActive(true);
        // Destroy would remove objects that are being dragged, resized, edited or capturing keys.
        // While any of those is true, the flag stays set and the check repeats on the next Tick.
        if (_rebuildRequested && _drag == null && !_resizing && !IsTypingInOurField()
            && !(_familiars?.Capturing ?? false) && !(_teleports?.Capturing ?? false))
        {
            _rebuildRequested = false;
            Rebuild();
        }

        // Cheap when nothing changed, because ApplyScale returns early on an equal scale.
        ApplyScale();
        // The Solrotix window is forced hidden on every frame the server is not Solrotix, even if
        // saved state opened it.
        if (!ServerData.IsSolrotix) _solrotix!.SetVisible(false);

        UIFactory.RunPendingSubmits();

        // Computed after pending submits run and before hotkeys and panel updates read it.
        TypingInUI = IsTypingInOurField() || (_familiars?.Capturing ?? false) || (_teleports?.Capturing ?? false);
        HandleHotkeys();
        _familiars?.Update();
        _teleports?.Update();
        _loadouts?.UpdateProgress();

        // HandlePointer runs before KeepOnScreen so _dragMoved is current and a window moving
        // under the mouse is not snapped back to its saved spot.
        HandlePointer();
        KeepOnScreen();
        // A hunt change affects both the HUD contents and the row layout of the V list.
        if (_huntsChanged)
        {
            _huntsChanged = false;
            _hud!.Rebuild();
            _list!.LayoutRows();
        }
        // The cooldown tester only advances while its panel is visible.
        if (_cooldowns is { Visible: true }) CooldownTester.Tick();
        if (_familiarsChanged)
        {
            _familiarsChanged = false;
            _familiars?.Rebuild();
        }
        if (_loadoutsChanged)
        {
            _loadoutsChanged = false;
            _loadouts?.Rebuild();
        }
        // While one of our fields is focused the flag stays set, so the teleport list and popout
        // are not rebuilt under an active edit.
        if (_teleportsChanged && !IsTypingInOurField())
        {
            _teleportsChanged = false;
            _teleports?.RebuildList();
            _teleportPopout?.Rebuild();
        }

        // Window and HUD refreshes are throttled to every 0.25 s; the bar is refreshed on every
        // Tick so its live labels stay current.
        if (now >= _nextRefreshAt)
        {
            _nextRefreshAt = now + RefreshInterval;
            _hud!.Refresh();
            foreach (var w in _windows) w.Refresh();
        }
        _bar!.Refresh();
    }

    private static void Build()
    {
        // Loads the theme first because every panel built below reads it when it is created.
        Theme.Load();

        _root = new GameObject("DragUI");
        // DontDestroyOnLoad keeps the canvas alive across scene loads; Destroy removes it
        // explicitly.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _root.layer = 5; // UI

        _canvas = _root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // With overrideSorting and a high sorting order, this canvas draws above lower-ordered
        // overlay canvases.
        _canvas.sortingOrder = 500;
        _canvas.overrideSorting = true;

        _scaler = _root.AddComponent<CanvasScaler>();
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // A match value of 1 scales by height alone: at 2160 pixels tall and UIScale 1 the scale
        // factor is 2, whatever the width.
        _scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        _scaler.matchWidthOrHeight = 1.0f;
        _appliedScale = 0f; // force the apply
        ApplyScale();

        // Without a GraphicRaycaster, the buttons and input fields on this canvas would receive no
        // pointer events.
        _root.AddComponent<GraphicRaycaster>();
        _canvasRect = _root.GetComponent<RectTransform>();

        // The HUD is not a Window, so it is not in _windows and gets its own Draggable further
        // down.
        _hud = new HuntTrackerHud(_root.transform);
        _list = new VBloodListPanel(_root.transform);
        _windows.Add(_list);
        if (Settings.FamiliarsEnabled)
        {
            _familiars = new FamiliarPanel(_root.transform);
            _windows.Add(_familiars);
        }
        if (Settings.CooldownTesterEnabled)
        {
            _cooldowns = new CooldownPanel(_root.transform);
            _windows.Add(_cooldowns);
        }
        if (Settings.SheetEnabled)
        {
            _character = new CharacterPanel(_root.transform);
            _windows.Add(_character);
        }
        if (Settings.LoadoutsEnabled)
        {
            _loadouts = new LoadoutPanel(_root.transform);
            _windows.Add(_loadouts);
        }
        if (Settings.StatChoicesEnabled)
        {
            _weaponStats = new WeaponStatsPanel(_root.transform);
            _windows.Add(_weaponStats);
            _bloodStats = new BloodStatsPanel(_root.transform);
            _windows.Add(_bloodStats);
        }
        if (Settings.ClassesEnabled)
        {
            _class = new ClassPanel(_root.transform);
            _windows.Add(_class);
        }
        if (Settings.DpsEnabled)
        {
            _dps = new DpsPanel(_root.transform);
            _windows.Add(_dps);
        }
        if (Settings.XpEnabled)
        {
            _experience = new ExperiencePanel(_root.transform);
            _windows.Add(_experience);
        }
        // Solrotix, Theme and Teleport are built whatever the settings say; Solrotix visibility is
        // enforced each Tick instead.
        _solrotix = new SolrotixPanel(_root.transform);
        _windows.Add(_solrotix);
        _theme = new ThemePanel(_root.transform);
        _windows.Add(_theme);
        // The popout is created before the panel because the panel takes the popout's Toggle as a
        // callback; it is not a Window.
        _teleportPopout = new TeleportPopout(_root.transform);
        _teleports = new TeleportPanel(_root.transform, _teleportPopout.Toggle);
        _windows.Add(_teleports);
        // A popout restored as visible needs teleport data right away.
        if (_teleportPopout.Visible) TeleportStore.Refresh();

        // These lambdas read the static fields at call time. Rebuild replaces the bar together
        // with the panels, so no entry outlives the panel it points at.
        var entries = new List<ControlBar.Entry>
        {
            new ControlBar.Entry
            {
                Label  = "Tracker",
                IsOpen = () => _hud.Visible,
                Toggle = () => _hud.SetVisible(!_hud.Visible),
            },
        };
        if (_familiars != null)
        {
            entries.Add(new ControlBar.Entry { Label = "Familiars", IsOpen = () => _familiars.Visible, Toggle = _familiars.Toggle });
        }

        var character = new List<ControlBar.Entry>();
        if (_character != null)
        {
            character.Add(new ControlBar.Entry { Label = "Stats", IsOpen = () => _character.Visible, Toggle = _character.Toggle });
        }
        if (_cooldowns != null)
        {
            character.Add(new ControlBar.Entry { Label = "CD Test", IsOpen = () => _cooldowns.Visible, Toggle = _cooldowns.Toggle });
        }
        if (_loadouts != null)
        {
            character.Add(new ControlBar.Entry { Label = "Loadouts", IsOpen = () => _loadouts.Visible, Toggle = _loadouts.Toggle });
        }
        if (_weaponStats != null)
        {
            character.Add(new ControlBar.Entry { Label = "Weapon Stats", Width = 104f, IsOpen = () => _weaponStats.Visible, Toggle = _weaponStats.Toggle });
            character.Add(new ControlBar.Entry { Label = "Blood Stats",  Width = 104f, IsOpen = () => _bloodStats!.Visible, Toggle = _bloodStats!.Toggle });
        }
        if (_class != null)
        {
            character.Add(new ControlBar.Entry { Label = "Class", IsOpen = () => _class.Visible, Toggle = _class.Toggle });
        }
        // The Character submenu appears only when at least one of its child panels was built.
        if (character.Count > 0)
        {
            entries.Add(new ControlBar.Entry { Label = "Character", Width = 96f, Children = character });
        }

        if (_dps != null)
        {
            entries.Add(new ControlBar.Entry
            {
                Label    = "DPS",
                Width    = 100f,
                IsOpen   = () => _dps.Visible || DamageMeter.Current != null,
                Toggle   = _dps.Toggle,
                GetLabel = () =>
                {
                    // Example: no finished or current fight gives "DPS -"; otherwise the label
                    // shows "DPS " followed by the formatted rate.
                    var fight = DamageMeter.Latest;
                    if (fight == null) return "DPS -";
                    return "DPS " + ExperienceTracker.Format(fight.Dps);
                },
            });
        }
        if (_experience != null)
        {
            entries.Add(new ControlBar.Entry
            {
                Label    = "XP",
                Width    = 104f,
                IsOpen   = () => _experience.Visible,
                Toggle   = _experience.Toggle,
                GetLabel = () => ExperienceTracker.CurrentRate > 0
                    ? "XP " + ExperienceTracker.Format(ExperienceTracker.CurrentRate) + "/h"
                    : "XP -/h",
            });
        }
        entries.Add(new ControlBar.Entry
        {
            Label    = "Teleport",
            Width    = 100f,
            IsOpen   = () => _teleports.Visible,
            Toggle   = _teleports.Toggle,
            GetLabel = () => AutoTeleport.PendingCount > 0
                ? $"Teleport ({AutoTeleport.PendingCount})"
                : "Teleport",
        });
        entries.Add(new ControlBar.Entry
        {
            Label    = "Settings",
            Children = new List<ControlBar.Entry>
            {
                new ControlBar.Entry { Label = "Theme", IsOpen = () => _theme.Visible, Toggle = _theme.Toggle },
                new ControlBar.Entry
                {
                    Label     = "Solrotix",
                    IsVisible = () => ServerData.IsSolrotix,
                    IsOpen    = () => _solrotix.Visible,
                    Toggle    = _solrotix.Toggle,
                },
            },
        });
        // The Notice entry is shown only while a notification exists, always looks open, and a
        // click goes to Notifications.Click.
        entries.Add(new ControlBar.Entry
        {
            Label      = "Notice",
            Width      = 210f,
            IsVisible  = () => Notifications.Current != null,
            IsFlashing = () => Notifications.Flashing,
            IsOpen     = () => true,
            Toggle     = Notifications.Click,
            GetLabel   = () => Notifications.Text,
        });

        _bar = new ControlBar(_canvasRect, entries);

        var barDraggable = new Draggable
        {
            Root    = _bar.Root,
            Handle  = _bar.Grip,
            Load    = () => Settings.BarPosition,
            Save    = p => Settings.BarPosition = p,
        };
        // Clicking the grip without moving past the threshold switches the bar between row and
        // column layout.
        barDraggable.Click = _bar.ToggleRowColumn;
        _draggables.Add(barDraggable);

        _draggables.Add(new Draggable
        {
            Root    = _hud.Root,
            Handle  = _hud.Header,
            Load    = () => Settings.HudPosition,
            Save    = p => Settings.HudPosition = p
        });

        _draggables.Add(new Draggable
        {
            Root    = _teleportPopout.Root,
            Handle  = _teleportPopout.Header,
            Exclude = _teleportPopout.CloseButton,
            Load    = () => Settings.TeleportPopoutPosition,
            Save    = p => Settings.TeleportPopoutPosition = p,
        });

        // foreach gives each iteration its own w, so each closure saves into its own window.
        foreach (Window w in _windows)
        {
            _draggables.Add(new Draggable
            {
                Root    = w.Root,
                Handle  = w.TitleBar,
                Exclude = w.CloseButton,
                Load    = () => w.SavedPosition,
                Save    = p => w.SavedPosition = p
            });
        }

        // Applies the saved positions right away so nothing appears at a default spot for a frame.
        KeepOnScreen();

        // The handlers only set flags; Tick does the work. Destroy removes the same handlers, so a
        // Rebuild does not subscribe twice.
        HuntStore.Changed += OnHuntsChanged;
        FamiliarStore.Changed += OnFamiliarsChanged;
        FamiliarCatalog.Changed += OnFamiliarsChanged;
        LoadoutStore.Changed += OnLoadoutsChanged;
        TeleportStore.Changed += OnTeleportsChanged;
        Settings.AppearanceChanged += OnAppearanceChanged;

        Core.Log.LogInfo("UI built.");
    }

    /// <summary>
    /// Tears the whole UI down and builds it again, reopening the windows that
    /// were visible in their previous stacking order.
    /// </summary>
    private static void Rebuild()
    {
        // Windows are collected bottom to top by sibling index. They are matched by type, since
        // each panel type is built at most once.
        List<Type> reopen = _windows
            .Where(w => w.Visible)
            .OrderBy(w => w.Root.GetSiblingIndex())
            .Select(w => w.GetType())
            .ToList();
        Destroy();
        Build();
        foreach (Type type in reopen)
        {
            // A window whose feature was turned off since the last build is not found and is
            // skipped.
            _windows.FirstOrDefault(w => w.GetType() == type)?.SetVisible(true);
        }
        Core.Diag($"Theme changed: UI rebuilt, {reopen.Count} window(s) reopened.");
    }

    public static void Destroy()
    {
        HuntStore.Changed -= OnHuntsChanged;
        FamiliarStore.Changed -= OnFamiliarsChanged;
        FamiliarCatalog.Changed -= OnFamiliarsChanged;
        LoadoutStore.Changed -= OnLoadoutsChanged;
        TeleportStore.Changed -= OnTeleportsChanged;
        Settings.AppearanceChanged -= OnAppearanceChanged;

        // Unity destroys the object at the end of the frame, but the fields are nulled now so
        // Build can start fresh straight away.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _bar = null;
        _hud = null;
        _list = null;
        _familiars = null;
        _experience = null;
        _dps = null;
        _character = null;
        _cooldowns = null;
        _loadouts = null;
        _weaponStats = null;
        _bloodStats = null;
        _class = null;
        _solrotix = null;
        _theme = null;
        _teleports = null;
        _teleportPopout = null;
        // Build appends to these lists, so they must be emptied here or Rebuild would duplicate
        // entries.
        _windows.Clear();
        _draggables.Clear();
        _drag = null;
        _resizing = false;
        PointerOverUI = false;
        TypingInUI = false;
    }

    private static void OnHuntsChanged() => _huntsChanged = true;
    private static void OnFamiliarsChanged() => _familiarsChanged = true;
    private static void OnLoadoutsChanged() => _loadoutsChanged = true;
    private static void OnTeleportsChanged() => _teleportsChanged = true;
    private static void OnAppearanceChanged() => _rebuildRequested = true;

    private static void ApplyScale()
    {
        float scale = Settings.UIScale;
        // Example: a UIScale of 1.5 sets the reference to 1280x720, and later calls do nothing
        // until the setting changes.
        if (Mathf.Approximately(scale, _appliedScale)) return;
        _appliedScale = scale;
        _scaler!.referenceResolution = ReferenceResolution / scale;
    }

    private static void HandleHotkeys()
    {
        // Any focused TMP input field blocks hotkeys, including the game's own chat fields.
        if (IsTypingInGameField() || (_familiars?.Capturing ?? false) || (_teleports?.Capturing ?? false)) return;

        KeyCode toggleKey = Settings.ToggleKey;
        // KeyCode.None disables the toggle key.
        if (toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey)) ToggleList();

        if (TeleportStore.TryGetPressed(out string teleport))
        {
            Core.Diag("Teleport hotkey pressed: " + teleport + ".");
            TeleportStore.Teleport(teleport);
        }

        // Familiar hotkeys are read only when the familiar feature was built.
        if (_familiars != null && FamiliarStore.TryGetPressed(out string familiar))
        {
            Core.Diag("Familiar hotkey pressed: " + familiar + ".");
            FamiliarService.Summon(familiar, false);
        }
    }

    private static TMP_InputField? FocusedField()
    {
        // Returns a field only when the selected object has a TMP_InputField that currently has
        // focus.
        GameObject? selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (selected == null) return null;
        TMP_InputField field = selected.GetComponent<TMP_InputField>();
        if (field == null || !field.isFocused) return null;
        return field;
    }

    private static bool IsTypingInGameField() => FocusedField() != null;

    private static bool IsTypingInOurField()
    {
        TMP_InputField? field = FocusedField();
        // IsChildOf limits the result to fields inside our own canvas.
        return field != null && field.transform.IsChildOf(_root!.transform);
    }

    private static void HandlePointer()
    {
        Vector2 mouse = Input.mousePosition;
        // The open menu is tested first, then each draggable root; the loop stops at the first
        // hit.
        PointerOverUI = Contains(_bar!.OpenMenu, mouse);
        foreach (Draggable d in _draggables)
        {
            if (PointerOverUI) break;
            PointerOverUI = Contains(d.Root, mouse);
        }

        if (Input.GetMouseButtonDown(0))
        {
            _dragMoved = false;
            _suppressClick = false;
            // A press over our UI arms the click guard.
            if (PointerOverUI) ClickGuard.ArmPhantomGuard();

            Draggable? hit = null;
            foreach (Draggable d in _draggables)
            {
                if (Contains(d.Handle, mouse) && !Contains(d.Exclude, mouse))
                {
                    // A higher sibling index is drawn later and therefore on top, so the frontmost
                    // handle under the mouse wins.
                    if (hit == null || d.Root.GetSiblingIndex() > hit.Root.GetSiblingIndex()) hit = d;
                }
            }

            // The resize handle takes priority over dragging, but only when the bar is the topmost
            // draggable at that point, so a window lying over it keeps the press. The same holds for
            // a drag handle.
            if (Contains(_bar.ResizeHandle, mouse) && TopmostAt(mouse) == _bar.Root)
            {
                _resizing = true;
                _dragStartMouse = mouse;
                _resizeStartWidth = _bar.Width;
            }
            else if (hit != null && TopmostAt(mouse) == hit.Root)
            {
                // Nothing moves yet: the drag only follows the mouse once PassedThreshold returns
                // true.
                _drag = hit;
                _dragStartMouse = mouse;
                _dragStartPosition = hit.Root.anchoredPosition;
            }
        }

        if (_resizing)
        {
            HandleResize(mouse);
            return;
        }
        if (_drag == null) return;

        if (!Input.GetMouseButton(0))
        {
            // On a release without movement, Click fires only if the mouse is still over the
            // handle; releasing elsewhere does nothing.
            if (_dragMoved) _drag.Save(_drag.Root.anchoredPosition);
            else if (Contains(_drag.Handle, mouse)) _drag.Click?.Invoke();
            _drag = null;
            return;
        }

        if (!PassedThreshold(mouse, out Vector2 delta)) return;
        // The position is computed from the press-time start plus the total delta, not from the
        // previous frame, so clamping never builds up drift.
        _drag.Root.anchoredPosition = ClampToScreen(_drag.Root, _dragStartPosition + delta);
    }

    private static void KeepOnScreen()
    {
        foreach (Draggable d in _draggables)
        {
            // Skips the window being moved; anything else is reset to its loaded position, clamped
            // to the current canvas.
            if (d == _drag && _dragMoved) continue;
            Vector2 clamped = ClampToScreen(d.Root, d.Load());
            // The clamp is never saved, so a window pushed in by a smaller canvas returns to its
            // saved spot when the canvas grows.
            if (d.Root.anchoredPosition != clamped) d.Root.anchoredPosition = clamped;
        }
    }

    private static void HandleResize(Vector2 mouse)
    {
        if (!Input.GetMouseButton(0))
        {
            // A press and release on the resize handle without movement changes nothing and saves
            // nothing.
            if (_dragMoved) _bar!.SaveWidth();
            _resizing = false;
            return;
        }

        if (!PassedThreshold(mouse, out Vector2 delta)) return;
        // Keeps the bar's right edge inside the canvas: a 1920-wide canvas with the bar at x 100
        // allows 1820 minus Chrome.
        float maxWidth = _canvasRect!.rect.width - _bar!.Root.anchoredPosition.x - ControlBar.Chrome;
        _bar.Resize(Mathf.Min(_resizeStartWidth + delta.x, maxWidth));
    }

    private static bool PassedThreshold(Vector2 mouse, out Vector2 delta)
    {
        // Converts screen pixels to canvas units; the 0.01 floor avoids dividing by zero. Example:
        // a 10-pixel move at scale factor 2 is 5 units, and 5 × 2 = 10 ≥ 4, so it passes.
        delta = (mouse - _dragStartMouse) / Mathf.Max(0.01f, _canvas!.scaleFactor);
        // Once passed, the threshold is not checked again, so moving back near the start point
        // keeps dragging.
        if (!_dragMoved && delta.magnitude * _canvas.scaleFactor < DragThreshold) return false;
        _dragMoved = true;
        _suppressClick = true;
        return true;
    }

    private static Vector2 ClampToScreen(RectTransform rect, Vector2 position)
    {
        Vector2 area = _canvasRect!.rect.size;
        Vector2 size = rect.sizeDelta;
        Vector2 anchor = Vector2.Scale(rect.anchorMin, area);
        Vector2 pivot = Vector2.Scale(rect.pivot, size);
        // Converts the anchored position to the rect's bottom-left corner in canvas space, clamps
        // that corner, then converts it back.
        float left = anchor.x + position.x - pivot.x;
        float bottom = anchor.y + position.y - pivot.y;
        // Max(0, …) pins an over-wide rect's left edge at 0.
        float x = Mathf.Clamp(left, 0f, Mathf.Max(0f, area.x - size.x));
        // Taller than the screen: keep the top edge visible.
        float y = size.y > area.y ? area.y - size.y : Mathf.Clamp(bottom, 0f, area.y - size.y);
        // Example: canvas 1920x1080, rect 400x300, anchorMin (0,0), pivot (0,1), position
        // (1800,500). Left 1800 clamps to 1520 and bottom 200 stays, giving (1520,500).
        return new Vector2(x - anchor.x + pivot.x, y - anchor.y + pivot.y);
    }

    private static RectTransform? TopmostAt(Vector2 mouse)
    {
        // Returns the frontmost draggable root under the mouse, or null when the mouse is over
        // none.
        RectTransform? best = null;
        foreach (var d in _draggables)
        {
            if (Contains(d.Root, mouse))
            {
                if (best == null || d.Root.GetSiblingIndex() > best.GetSiblingIndex()) best = d.Root;
            }
        }
        return best;
    }

    /// <summary>
    /// Inactive objects never count as hit; the null camera is what a screen-space overlay canvas
    /// needs.
    /// </summary>
    private static bool Contains(RectTransform? rect, Vector2 screenPoint) =>
        rect != null && rect.gameObject.activeInHierarchy
        && RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, null);
}
