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
}
