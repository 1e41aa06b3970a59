/*
 * UI tests that drive the plugin's interface through the inherited Host (mouse moves, presses,
 * clicks by label, keys, typing, frames and waits) and check the results in UIManager's private
 * state, the written config text and the game's entity data. Private fields are read by reflection
 * with Field, and Visible, Button, Highlighted and MenuOpen are built on it. A test that needs
 * non-default settings writes the config with WriteCfg before calling Start. Highlight checks come
 * after a Host.Frame call.
 */
using System.Collections;
using System.Reflection;
using DragUI.UI;
using ProjectM;
using StandIn;
using UnityEngine;
using Xunit;

namespace DragUI.Tests;

/// <summary>The control bar, the windows, moving them, the theme, the V Blood list key and the input guards.</summary>
public class UiTests : HostTest
{
    /// <summary>
    /// Covers static and instance non-public members, so one flag set reads UIManager's static
    /// fields (owner null) and fields of the objects they hold.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>A private field of the UI manager (or of <paramref name="owner"/>).</summary>
    private static object Field(string name, object? owner = null) =>
        (owner?.GetType() ?? typeof(UIManager)).GetField(name, Private)!.GetValue(owner)!;

    /// <summary>
    /// The field is read twice: once to find its type's Visible property, then as the object to
    /// read it from. A missing field or property throws, which fails the test.
    /// </summary>
    private static bool Visible(string field) => (bool)Field(field).GetType().GetProperty("Visible")!.GetValue(Field(field))!;

    /// <summary>The bar's or a dropdown's button with that label.</summary>
    private static UIFactory.ButtonRef Button(string label)
    {
        var bar = Field("_bar");
        // Copies the bar's list so that adding the dropdown items below leaves the bar's own list
        // unchanged.
        var all = new List<(ControlBar.Entry Entry, UIFactory.ButtonRef Button)>(
            (List<(ControlBar.Entry, UIFactory.ButtonRef)>)Field("_buttons", bar));
        foreach (var menu in (IEnumerable)Field("_menus", bar))
            all.AddRange((List<(ControlBar.Entry, UIFactory.ButtonRef)>)menu.GetType().GetField("Items")!.GetValue(menu)!);
        // First throws when no button has that label, so a missing button fails the test rather
        // than returning null.
        return all.First(b => b.Button.Label.text == label).Button;
    }

    /// <summary>
    /// A button counts as highlighted when its normal colour is the current accent colour.
    /// </summary>
    private static bool Highlighted(string label) => Button(label).Button.colors.normalColor == Theme.Accent;

    private void WriteCfg(string text) => File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), text);

    /// <summary>
    /// True while one of the bar's dropdowns is open.
    /// </summary>
    private static bool MenuOpen => ((ControlBar)Field("_bar")).OpenMenu != null;

    [Theory]
    [InlineData(null, "Tracker", "_hud")]
    [InlineData(null, "Familiars", "_familiars")]
    [InlineData("Character", "Stats", "_character")]
    [InlineData("Character", "CD Test", "_cooldowns")]
    [InlineData("Character", "Loadouts", "_loadouts")]
    [InlineData("Character", "Weapon Stats", "_weaponStats")]
    [InlineData("Character", "Blood Stats", "_bloodStats")]
    [InlineData("Character", "Class", "_class")]
    [InlineData(null, "DPS -", "_dps")]
    [InlineData(null, "XP -/h", "_experience")]
    [InlineData(null, "Teleport", "_teleports")]
    [InlineData("Settings", "Theme", "_theme")]
    public void BarButtonOpensAndClosesItsWindowHighlightedWhileOpen(string? menu, string label, string window)
    {
        Start();
        bool before = Visible(window);
        // For an item inside a dropdown, the highlight is checked on the dropdown's own bar
        // button, not on the item.
        var entry = menu ?? label;
        // Two passes: the first click toggles the window, and the second toggles it back to its
        // starting state.
        for (int i = 0; i < 2; i++)
        {
            if (menu != null)
            {
                Host.Click(menu);
                Host.Frame();
                Assert.True(MenuOpen);
                // While the dropdown is open, the item's own highlight matches whether its window
                // was open before the click.
                Assert.Equal(before, Highlighted(label));
            }
            Host.Click(label);
            // Picking an item also closes the dropdown.
            Assert.False(MenuOpen);
            Assert.Equal(!before, Visible(window));
            Host.Frame();
            Assert.Equal(!before, Highlighted(entry));
            before = !before;
        }
    }

    [Fact]
    public void DropdownClosesOnAClickOutside()
    {
        Start();
        Host.Click("Character");
        Host.Frame();
        Assert.True(MenuOpen);
        Assert.True(Highlighted("Character"));
        // A press and release at (1500, 200) is outside the bar and its dropdown. It closes the
        // menu without opening the Character window.
        Host.Mouse(1500, 200);
        Host.Down();
        Host.Up();
        Assert.False(MenuOpen);
        Assert.False(Highlighted("Character"));
        Assert.False(Visible("_character"));
    }

    [Theory]
    [InlineData("Test server", false)]
    [InlineData("EU Solrotix PvE", true)]
    public void SolrotixOnlyOnASolrotixServer(string server, bool shown)
    {
        Start(server);
        Host.Click("Settings");
        // The Solrotix entry exists for "EU Solrotix PvE" but not for "Test server".
        Assert.Equal(shown, Engine.TryFindButton("Solrotix", out _));
        if (!shown) return;
        Host.Click("Solrotix");
        Assert.True(Visible("_solrotix"));
        Host.Frame();
        Assert.True(Highlighted("Settings"));
    }

    [Fact]
    public void CloseButtonClosesAndTheWindowShownLastIsOnTop()
    {
        Start();
        Host.Click("Settings");
        Host.Click("Theme");
        Host.Click("Teleport");
        var theme = (Window)Field("_theme");
        var teleports = (Window)Field("_teleports");
        // A higher sibling index is drawn later, so teleports is above theme here.
        Assert.True(teleports.Root.GetSiblingIndex() > theme.Root.GetSiblingIndex());
        Host.Click("Settings");
        Host.Click("Theme");   // closes it
        Host.Click("Settings");
        Host.Click("Theme");   // shown again: now on top
        Assert.True(theme.Root.GetSiblingIndex() > teleports.Root.GetSiblingIndex());
        Host.Click("X");       // the topmost window's X
        Assert.False(theme.Visible);
        Assert.True(teleports.Visible);
        Host.Frame();
        // Teleport is still open, but it is a top-level button, so it does not keep Settings lit.
        Assert.False(Highlighted("Settings"));
    }

    [Fact]
    public void DraggingATitleBarMovesTheWindowSavesItAndKeepsItOnScreen()
    {
        Start();
        Host.Click("Settings");
        Host.Click("Theme");
        var theme = (Window)Field("_theme");
        // The Theme window (420 wide) is centred at (960, 620); its title bar spans y 740..776.
        Host.Mouse(850, 757);
        Host.Down();
        Host.Mouse(852, 758);              // under 4 px: still a press
        // A 2 px by 1 px move stays under the drag threshold, so the window keeps its start
        // position (0, 80).
        Assert.Equal(new Vector2(0, 80), theme.Root.anchoredPosition);
        Host.Mouse(950, 707);
        // The mouse moved (+100, -50) from the press, so (0, 80) becomes (100, 30).
        Assert.Equal(new Vector2(100, 30), theme.Root.anchoredPosition);
        Host.Up();
        Assert.Contains("ThemePanelX = 100", Cfg);
        Assert.Contains("ThemePanelY = 30", Cfg);

        // The mouse is still at (950, 707). With the window 50 lower, its title bar now spans y
        // 690..726, so this press grabs it again.
        Host.Down();
        Host.Mouse(3000, 707);             // far past the right edge
        Host.Up();
        Assert.Equal(750, theme.Root.anchoredPosition.x); // right edge on the screen's: 960 + 750 + 210
        Assert.Contains("ThemePanelX = 750", Cfg);
    }

    [Fact]
    public void ADragOfTheTrackersHeaderIsNotAlsoAClickOnIt()
    {
        Start();
        Host.Mouse(182, 840);              // the tracker's header (a button that collapses it)
        Host.Down();
        Host.Mouse(282, 740);
        Host.Up();
        // The header was dragged by (+100, -100) past the threshold, so the release moves the
        // tracker instead of toggling it, and HudCollapsed stays false.
        Assert.Contains("HudX = 116", Cfg);
        Assert.Contains("HudY = -320", Cfg);
        Assert.Contains("HudCollapsed = false", Cfg);
        // The header moved with the mouse, so a press and release at the same spot is a plain
        // click and collapses the tracker.
        Host.Down();
        Host.Up();
        Assert.Contains("HudCollapsed = true", Cfg);
    }

    [Fact]
    public void ClickingTheGripSwitchesBetweenRowAndColumn()
    {
        Start();
        var bar = (ControlBar)Field("_bar");
        Assert.Equal(688, bar.Width);      // one row: seven buttons and six gaps
        Host.Mouse(30, 886);               // the grip, at the bar's left end
        Host.Down();
        Host.Up();
        Assert.Equal(104, bar.Width);      // one column: the widest button
        Assert.Contains("BarWidth = 104", Cfg);
        // The grip stays at the bar's left end in column mode, so a second click at the same spot
        // switches back.
        Host.Down();
        Host.Up();
        Assert.Equal(688, bar.Width);
        // Row mode is stored as BarWidth 0, not as 688.
        Assert.Contains("BarWidth = 0", Cfg);
    }

    [Fact]
    public void TheResizeHandleChangesTheBarsWidth()
    {
        Start();
        var bar = (ControlBar)Field("_bar");
        Host.Mouse(744, 886);              // the handle, at the bar's right end
        Host.Down();
        Host.Mouse(544, 886);
        Host.Up();
        // The handle was dragged 200 px left, so 688 - 200 = 488.
        Assert.Equal(488, bar.Width);
        Assert.Contains("BarWidth = 488", Cfg);
    }

    [Fact]
    public void UIScaleScalesTheCanvasAndDragsMoveInItsUnits()
    {
        WriteCfg("[General]\nUIScale = 1.5\n");
        Start();
        Assert.Equal(1.5f, ((Canvas)Field("_canvas")).scaleFactor, 3);
        Host.Click("Settings");
        Host.Click("Theme");
        Host.Mouse(800, 866);              // the title bar, now 1.5 times as far from the centre
        Host.Down();
        // With a scale of 1.5, 150 screen pixels equal 150 / 1.5 = 100 canvas units, so the saved
        // X is 100 as in the unscaled drag test.
        Host.Mouse(950, 866);
        Host.Up();
        Assert.Contains("ThemePanelX = 100", Cfg);
    }

    /// <summary>Opens the Theme window and clicks into its hex field (left of Use, 213 px below the window's top).</summary>
    private void FocusHexField()
    {
        Host.Click("Settings");
        Host.Click("Theme");
        Host.Mouse(839, 552);
        Host.Down();
        Host.Up();
        // The frame runs after the click so that later checks see the field as focused.
        Host.Frame();
    }

    [Fact]
    public void TheListKeyTogglesTheListExceptWhileTyping()
    {
        WriteCfg("[General]\nToggleListKey = F7\n");
        Start();
        Host.Key("F7");
        Assert.True(Visible("_list"));
        Host.Key("F7");
        Assert.False(Visible("_list"));
        FocusHexField();
        Assert.True(UIManager.TypingInUI);
        // While the hex field has focus the key is ignored, so the list stays hidden.
        Host.Key("F7");
        Assert.False(Visible("_list"));
    }

    [Fact]
    public void ASwatchStoresTheAccentAndRebuildsWithTheOpenWindowsReopened()
    {
        Start();
        Host.Click("Teleport");
        Host.Click("Settings");
        Host.Click("Theme");
        var before = Field("_theme");
        Host.Click("Emerald");
        Host.Frame();
        Assert.Contains("AccentColor = Emerald", Cfg);
        // Picking a swatch rebuilds the windows, so the Theme window is a new object.
        Assert.NotSame(before, Field("_theme"));
        Assert.True(Visible("_theme"));
        Assert.True(Visible("_teleports"));
        // Only the windows that were open before the rebuild are reopened. Familiars was closed
        // and stays closed.
        Assert.False(Visible("_familiars"));
        Assert.Equal(Theme.Palette[AccentColor.Emerald].ToString(), Theme.Accent.ToString());
        // The rebuilt Teleport button uses the new accent as its highlight colour.
        Assert.Equal(Theme.Accent, Button("Teleport").Button.colors.normalColor);
    }

    [Fact]
    public void TheHexFieldRefusesABadColourAndUsesAGoodOne()
    {
        Start();
        FocusHexField();
        Host.Type("zz");
        Host.Click("Use");
        Host.Wait(0.3);
        Assert.Contains("'zz' isn't a hex colour", Host.Show());
        // Line endings are normalised so that "\n" proves the value is empty up to the end of its
        // line.
        Assert.Contains("CustomAccentColor = \n", Cfg.ReplaceLineEndings("\n"));
        var before = Field("_theme");

        ((TMPro.TMP_InputField)Field("_custom", before)).text = string.Empty;
        Host.Mouse(839, 552);
        Host.Down();
        Host.Up();
        Host.Type("#3A7BD5");
        Host.Click("Use");
        Host.Frame();
        Assert.Contains("CustomAccentColor = #3A7BD5", Cfg);
        // A valid hex colour is saved and triggers a rebuild, just as a swatch does.
        Assert.NotSame(before, Field("_theme"));
        Assert.True(Visible("_theme"));
        Theme.TryParseHex("#3A7BD5", out var custom);
        Assert.Equal(custom.ToString(), Theme.Accent.ToString());

        Host.Click("Rose");                // a swatch drops the custom colour
        Host.Frame();
        Assert.Contains("CustomAccentColor = \n", Cfg.ReplaceLineEndings("\n"));
        Assert.Equal(Theme.Palette[AccentColor.Rose].ToString(), Theme.Accent.ToString());
    }

    [Fact]
    public void APressOverAWindowCancelsTheCastAndOneOverEmptyScreenDoesNot()
    {
        Start();
        var em = Game.World.EntityManager;
        // A newly created entity gives a non-null queued cast, so that clearing it on the next
        // press can be seen.
        var queued = new EntityAbilityInput { QueuedCastGroup = em.CreateEntity() };
        em.SetComponentData(Game.LocalCharacter, queued);
        Host.Mouse(1500, 200);
        Host.Down();
        // A press over empty screen leaves the queued cast untouched.
        Assert.Equal(queued, em.GetComponentData<EntityAbilityInput>(Game.LocalCharacter));
        Host.Up();

        Host.Click("Settings");
        Host.Click("Theme");
        // The Settings and Theme clicks pressed over the UI and may have cancelled the cast, so
        // the queued state is set again before the checked press.
        em.SetComponentData(Game.LocalCharacter, queued);
        Host.Mouse(1100, 552);             // inside the Theme window, right of Use
        Host.Down();
        var state = em.GetComponentData<EntityAbilityInput>(Game.LocalCharacter);
        // A press over a window sets Interrupt and clears the queued cast group.
        Assert.True(state.Interrupt);
        Assert.Equal(Unity.Entities.Entity.Null, state.QueuedCastGroup);
    }

    [Fact]
    public void TypingInAFieldLocksTheGamesKeysUntilShortlyAfterTheFocusLeaves()
    {
        Start();
        var inputs = Game.World.GetExistingSystemManaged<InputActionSystem>();
        FocusHexField();
        // TypingLock keeps the registered context in a static field, read here with a null owner.
        var context = (IInputContext)typeof(DragUI.Patches.TypingLock).GetField("_context", Private)!.GetValue(null)!;
        Assert.IsType<ProjectM.UI.ClientChatSystem.ChatFocusedInputContext>(context);
        Assert.True(inputs.IsContextRegistered(context));
        Host.Mouse(1500, 200);             // a press elsewhere takes the focus away
        Host.Down();
        Host.Up();
        Host.Wait(0.1);
        // 0.1 s after the focus leaves, the game's keys are still locked.
        Assert.True(inputs.IsContextRegistered(context));
        Host.Wait(0.15);
        // By 0.25 s the context has been removed from the input system.
        Assert.False(inputs.IsContextRegistered(context));
    }

    [Fact]
    public void BothGuardsStayOffWhenTheirSettingsAreOff()
    {
        WriteCfg("[General]\nBlockClicksOverUI = false\nLockKeysWhileTyping = false\n");
        Start();
        var em = Game.World.EntityManager;
        var queued = new EntityAbilityInput { QueuedCastGroup = em.CreateEntity() };
        em.SetComponentData(Game.LocalCharacter, queued);
        FocusHexField();                   // presses over the bar and the Theme window
        // With BlockClicksOverUI off, the presses over the bar and the Theme window leave the
        // queued cast untouched.
        Assert.Equal(queued, em.GetComponentData<EntityAbilityInput>(Game.LocalCharacter));
        // Typing is still detected, but with LockKeysWhileTyping off the lock never turns on.
        Assert.True(UIManager.TypingInUI);
        Assert.False(DragUI.Patches.TypingLock.Active);
    }
}
