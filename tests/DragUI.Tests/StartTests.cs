using HarmonyLib;
using Xunit;

namespace DragUI.Tests;

/// <summary>The start: Load on the client, on the server, the carry-over from VBloodHunter, and the unload.</summary>
public class StartTests : HostTest
{
    /// <summary>
    /// A method listed by Harmony whose patch info is null or has no owners left is not counted, so
    /// only live patches remain.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> Patched() =>
        Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m)?.Owners.Count > 0);

    [Fact]
    public void PluginStartsBindsTheWorldAndBuildsTheBar()
    {
        Start();
        foreach (var section in new[] { "[General]", "[Layout]", "[Tracking]", "[Debug]" })
            Assert.Contains(section, Cfg);
        // Assert.Single requires exactly one bind line, so a second bind would fail the test.
        Assert.Single(Output.Split('\n'), l => l.Contains("Client world bound"));
        var shown = Host.Show();
        foreach (var label in new[] { "Tracker", "Familiars", "Character", "DPS -", "XP -/h", "Teleport", "Settings" })
            Assert.Contains(label, shown);
    }

    [Fact]
    public void OnTheServerNothingIsSetUp()
    {
        Start(product: "VRisingServer");
        Assert.Contains("is a client mod; not loading on the server", Output);
        // The server start must not even write a config file.
        Assert.False(File.Exists(Path.Combine(Folder, "beldelix.DragUI.cfg")));
        Assert.Empty(Patched());
        Assert.Equal(string.Empty, Host.Show());
    }

    [Fact]
    public void SettingsAndDataCarryOverFromVBloodHunter()
    {
        // Sets up the older mod's config holding a UI scale, and its folder holding a schedule
        // file.
        File.WriteAllText(Path.Combine(Folder, "beldelix.VBloodHunter.cfg"), "[General]\nUIScale = 1.5\n");
        Directory.CreateDirectory(Path.Combine(Folder, "VBloodHunter"));
        File.WriteAllText(Path.Combine(Folder, "VBloodHunter", "boss-schedule.txt"), "# mine\n");
        Start();
        Assert.Contains("UIScale = 1.5", Cfg);
        // The old folder is moved, not copied: it is gone, and its file now sits under DragUI
        // unchanged.
        Assert.False(Directory.Exists(Path.Combine(Folder, "VBloodHunter")));
        Assert.Equal("# mine\n", File.ReadAllText(Path.Combine(Folder, "DragUI", "boss-schedule.txt")));
    }

    [Fact]
    public void QuitTearsDownAndUnloadRemovesEverything()
    {
        Start();
        Assert.NotEmpty(Patched());
        Quit();
        Assert.Empty(Patched());
        Assert.Equal(string.Empty, Host.Show());
        // Only output printed after the quit is checked, over the next 6 s.
        var printed = Output.Length;
        Host.Wait(6);
        // The ticker is stopped: no more polls go out.
        Assert.DoesNotContain("sent:", Output[printed..]);
    }
}
