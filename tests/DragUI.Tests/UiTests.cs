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
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>A private field of the UI manager (or of <paramref name="owner"/>).</summary>
    private static object Field(string name, object? owner = null) =>
        (owner?.GetType() ?? typeof(UIManager)).GetField(name, Private)!.GetValue(owner)!;

    private static bool Visible(string field) => (bool)Field(field).GetType().GetProperty("Visible")!.GetValue(Field(field))!;

    /// <summary>The bar's or a dropdown's button with that label.</summary>
    private static UIFactory.ButtonRef Button(string label)
    {
        var bar = Field("_bar");
        var all = new List<(ControlBar.Entry Entry, UIFactory.ButtonRef Button)>(
            (List<(ControlBar.Entry, UIFactory.ButtonRef)>)Field("_buttons", bar));
        foreach (var menu in (IEnumerable)Field("_menus", bar))
            all.AddRange((List<(ControlBar.Entry, UIFactory.ButtonRef)>)menu.GetType().GetField("Items")!.GetValue(menu)!);
        return all.First(b => b.Button.Label.text == label).Button;
    }

    private static bool Highlighted(string label) => Button(label).Button.colors.normalColor == Theme.Accent;

    private void WriteCfg(string text) => File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), text);

    private bool MenuOpen => ((RectTransform?)Field("_bar").GetType().GetProperty("OpenMenu")!.GetValue(Field("_bar"))) != null;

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
        var entry = menu ?? label;
        for (int i = 0; i < 2; i++)
        {
            if (menu != null)
            {
                Host.Click(menu);
                Host.Frame();
                Assert.True(MenuOpen);
                Assert.Equal(before, Highlighted(label));
            }
            Host.Click(label);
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
        Assert.Equal(new Vector2(0, 80), theme.Root.anchoredPosition);
        Host.Mouse(950, 707);
        Assert.Equal(new Vector2(100, 30), theme.Root.anchoredPosition);
        Host.Up();
        Assert.Contains("ThemePanelX = 100", Cfg);
        Assert.Contains("ThemePanelY = 30", Cfg);

        Host.Down();
        Host.Mouse(3000, 707);             // far past the right edge
        Host.Up();
        Assert.Equal(750, theme.Root.anchoredPosition.x); // right edge on the screen's: 960 + 750 + 210
        Assert.Contains("ThemePanelX = 750", Cfg);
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
        Host.Down();
        Host.Up();
        Assert.Equal(688, bar.Width);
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
        Assert.Equal(488, bar.Width);
        Assert.Contains("BarWidth = 488", Cfg);
    }

    [Fact]
    public void UIScaleScalesTheCanvas()
    {
        WriteCfg("[General]\nUIScale = 1.5\n");
        Start();
        Assert.Equal(1.5f, ((Canvas)Field("_canvas")).scaleFactor, 3);
    }
}
