using System.Security.Cryptography;
using System.Text;
using ProjectM.Network;
using StandIn;
using Xunit;

namespace DragUI.Tests;

public class FamiliarTests : HostTest
{
    /// <summary>
    /// Used both as the name given to Start and as the source of the folder guid, so the two always
    /// match.
    /// </summary>
    private const string ServerName = "Test server";

    /// <summary>The server's data folder (named after the session guid the host derives from the server name).</summary>
    private string ServerDir => Path.Combine(Folder, "DragUI", "servers",
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(ServerName))).ToString());

    /// <summary>
    /// Text of every chat command the plug-in sent since the last ClearSent, in order.
    /// </summary>
    private List<string> Commands => Game.Sent.Where(e => e.Event is ChatMessageEvent)
        .Select(e => ((ChatMessageEvent)e.Event).MessageText.Value).ToList();

    /// <summary>Writes a file into the server's folder before the start.</summary>
    private void Seed(string file, params string[] lines)
    {
        // Seeding happens before Open, so the plug-in finds the file when it starts.
        Directory.CreateDirectory(ServerDir);
        File.WriteAllLines(Path.Combine(ServerDir, file), lines);
    }

    private string Saved(string file) => File.ReadAllText(Path.Combine(ServerDir, file));

    /// <summary>The visible texts, trimmed.</summary>
    private List<string> Shown => Host.Show().Split('\n').Select(l => l.Trim()).ToList();

    /// <summary>
    /// A stored catalog: a read timestamp, the two boxes, then one line per familiar. Each familiar
    /// line holds its box, number in the box, level, the value shown as P, a flag that the shiny
    /// cases below set to 1, and its name.
    /// </summary>
    private static readonly string[] Catalog =
    {
        "read\t2024-01-01T00:00:00.0000000Z", "box\tbox1", "box\tbox2",
        "fam\tbox1\t1\t10\t0\t0\tBat", "fam\tbox2\t1\t45\t2\t0\tAlpha the White Wolf",
    };

    /// <summary>
    /// List lines as the server prints them: yellow number, green name, white level; AlphaEntry
    /// adds the second bracket that is shown as P2.
    /// </summary>
    private const string BatEntry = "<color=yellow>1</color>| <color=green>Bat</color> [<color=white>10</color>]";
    private const string AlphaEntry = "<color=yellow>1</color>| <color=green>Alpha the White Wolf</color> [<color=white>45</color>][<color=#90EE90>2</color>]";

    /// <summary>
    /// Header opens a box's list; Selected is the reply to .fam cb.
    /// </summary>
    private static string Header(string box) => $"<color=white>{box}</color>:";
    private static string Selected(string box) => $"Box Selected - <color=white>{box}</color>";

    private void Open()
    {
        Start(ServerName);
        Host.Click("Familiars");
        // Clears what the start sent, so Commands holds only the test's own sends.
        Game.ClearSent();
    }

    /// <summary>Clicks into the name field (left of the Summon button) and types.</summary>
    private void TypeName(string name)
    {
        Assert.True(Engine.TryFindButton("Summon", out var summon));
        // The field lies 202 px left of Summon; a click there focuses it before typing.
        Host.Mouse(summon.x - 202, summon.y);
        Host.Down();
        Host.Up();
        Host.Type(name);
    }

    private void TypeAndEnter(string name)
    {
        TypeName(name);
        Host.Enter();
        // 0.1 s of frames lets the command go out before Commands is read.
        Host.Wait(0.1);
    }

    /// <summary>Server lines, then enough quiet for the catalog's next step to go out.</summary>
    private void Replies(params string[] lines)
    {
        foreach (var line in lines) Host.Server(line);
        Host.Wait(0.5);
    }

    [Fact]
    public void SummonByNameBindsAndRemembers()
    {
        Open();
        // Summon with an empty field sends nothing.
        Host.Click("Summon");
        Assert.Empty(Commands);

        TypeAndEnter("Alpha");
        Assert.Equal(new[] { ".fam sb \"Alpha\"" }, Commands);
        // The server's bound reply sets the shown status, while the saved row keeps the typed name
        // "Alpha" rather than "Alpha Wolf".
        Host.Server("Alpha Wolf bound!");
        Host.Wait(0.3);

        Assert.Contains("Bound: Alpha Wolf (out)", Shown);
        Assert.Contains("Alpha", Shown);
        Assert.Equal("Alpha", Saved("familiars.txt").Trim());
    }

    [Fact]
    public void NoMatchAndManyMatchesShowAsStatus()
    {
        Open();
        TypeAndEnter("Zed");
        Host.Server("Couldn't find any matches for Zed.");
        Host.Wait(0.3);
        Assert.Contains("No familiar matches \"Zed\".", Shown);

        // Waits past the send throttle, so the second name is not refused as too fast.
        Host.Wait(1.5);
        TypeAndEnter("Wolf");
        Host.Server("Multiple matches found, be more specific.");
        Host.Wait(0.3);
        Assert.Contains("\"Wolf\" matches familiars in more than one box - use a longer name.", Shown);
    }

    [Fact]
    public void CallDismissTogglesAndSwapCallsBackFirst()
    {
        Open();
        TypeAndEnter("Alpha");
        Host.Server("Alpha Wolf bound!");
        // The 1.6 s waits here and below clear the throttle between commands.
        Host.Wait(1.6);
        Game.ClearSent();

        // Call / Dismiss sends .fam t; the shown status follows the server's disabled and enabled
        // replies.
        Host.Click("Call / Dismiss");
        Host.Server("Familiar disabled!");
        Host.Wait(0.3);
        Assert.Contains("Bound: Alpha Wolf (dismissed)", Shown);
        Host.Server("Familiar enabled!");
        Host.Wait(0.6);
        Assert.Contains("Bound: Alpha Wolf (out)", Shown);

        // Entering the familiar that is already bound toggles it with .fam t instead of binding it
        // again.
        TypeAndEnter("Alpha");
        Host.Server("Familiar disabled!");
        Host.Wait(1.6);
        // While the bound familiar is dismissed, a different name first calls it back with .fam t,
        // the third one. The bind is held until the server says the familiar is enabled.
        TypeAndEnter("Bat");
        Assert.Equal(new[] { ".fam t", ".fam t", ".fam t" }, Commands);
        Host.Server("Familiar enabled!");
        Host.Wait(0.1);
        Assert.Equal(".fam sb \"Bat\"", Commands.Last());
    }

    [Fact]
    public void SavedRowSummonsAndTakesAHotkey()
    {
        Seed("familiars.txt", "Alpha");
        Open();
        // Clicking a saved row summons it by its saved name.
        Host.Click("Alpha");
        Host.Wait(0.1);
        Assert.Equal(new[] { ".fam sb \"Alpha\"" }, Commands);

        // + key starts capture; the pressed combination is stored after a tab on the row's line.
        Host.Click("+ key");
        Assert.Contains("Press a key", Shown);
        Host.Key("Ctrl+K");
        Assert.Equal("Alpha\tCtrl+K", Saved("familiars.txt").Trim());

        Host.Wait(1.6);
        Game.ClearSent();
        // The stored hotkey sends the same summon as a click.
        Host.Key("Ctrl+K");
        Host.Wait(0.1);
        Assert.Equal(new[] { ".fam sb \"Alpha\"" }, Commands);

        // x removes the row, leaving familiars.txt empty.
        Host.Click("x");
        Host.Wait(0.1);
        Assert.DoesNotContain("Alpha", Shown);
        Assert.Equal("", Saved("familiars.txt").Trim());
    }

    [Fact]
    public void HotkeyCaptureCancelsClearsAndRefusesTakenKeys()
    {
        // F8 becomes the V Blood list key and F9 the home teleport's hotkey, so both count as
        // taken in the refusals below.
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), "[General]\nToggleListKey = F8\n");
        Seed("familiars.txt", "Alpha\tF5");
        Seed("teleports-Vampire.json", "{\"Hotkeys\":{\"home\":\"F9\"}}");
        Open();

        Host.Click("F5");
        // Escape ends capture and keeps F5.
        Host.Key("Escape");
        Assert.Contains("F5", Shown);
        Assert.DoesNotContain("Press a key", Shown);

        Host.Click("F5");
        // Clicking elsewhere also ends capture.
        Host.Click("Saved");
        Assert.DoesNotContain("Press a key", Shown);

        Host.Click("F5");
        Host.Key("F8");
        Host.Wait(0.3);
        // A taken key is refused with a message, and the file keeps F5.
        Assert.Contains("F8 is already the V Blood list key. Pick another key.", Shown);
        Host.Click("F5");
        Host.Key("F9");
        Host.Wait(0.3);
        Assert.Contains("F9 is already the home teleport's hotkey. Pick another key.", Shown);
        Assert.Equal("Alpha\tF5", Saved("familiars.txt").Trim());

        Host.Click("F5");
        // Backspace clears the hotkey, leaving only the name on the line.
        Host.Key("Backspace");
        Assert.Contains("+ key", Shown);
        Assert.Equal("Alpha", Saved("familiars.txt").Trim());
    }

    [Fact]
    public void ListAllReadsEveryBoxHiddenAndKeepsIt()
    {
        Open();
        Host.Click("List All");
        Host.Wait(0.1);
        // The replies are fed in the order the walk asks for them. It sends .fam l for the current
        // box, then .fam boxes, then .fam cb and .fam l for each box, and finally .fam cb back to
        // box1.
        Replies(Header("box1"), BatEntry);
        Replies("Familiar Boxes:", "<color=white>box1</color>, <color=white>box2</color>");
        Replies(Selected("box1"));
        Replies(Header("box1"), BatEntry);
        Replies(Selected("box2"));
        Replies(Header("box2"), AlphaEntry);
        Replies(Selected("box1"));
        Host.Wait(0.3);

        Assert.Equal(new[] { ".fam l", ".fam boxes", ".fam cb \"box1\"", ".fam l", ".fam cb \"box2\"", ".fam l", ".fam cb \"box1\"" }, Commands);
        // No chat: lines means the replies during the walk were kept out of the chat.
        Assert.DoesNotContain("chat:", Output);
        Assert.Contains("Lv 10  ·  box1", Shown);
        Assert.Contains("Lv 45  ·  P2  ·  box2", Shown);
        // The V Bloods filter hides Bat and keeps Alpha the White Wolf.
        Host.Click("V Bloods");
        Assert.DoesNotContain("Bat", Shown);
        Assert.Contains("Alpha the White Wolf", Shown);
        Assert.Contains("fam\tbox2\t1\t45\t2\t0\tAlpha the White Wolf", Saved("familiar-list.txt"));

        Quit();
        // A second driver on the same folder and server stands for a new session. List All then
        // shows the stored catalog without sending anything, and Refresh starts a new walk with
        // .fam l.
        var again = new DragUI.Host.Driver(Folder, ServerName);
        try
        {
            again.Wait(2.5);
            again.Click("Familiars");
            Game.ClearSent();
            again.Click("List All");
            again.Wait(0.5);
            Assert.Empty(Commands);
            Assert.Contains("Lv 10  ·  box1", again.Show());
            again.Click("Refresh");
            again.Wait(0.1);
            Assert.Equal(new[] { ".fam l" }, Commands);
        }
        finally { again.Quit(); }
    }

    [Fact]
    public void ListAllGivesUpOnSilence()
    {
        Open();
        // An unlock notice arrives before any catalog exists.
        Host.Server("New unit unlocked: <color=green>Rat</color>");
        Host.Click("List All");
        // After about 4 s with no reply to .fam l, the walk sends .fam boxes. After another silent
        // 4.2 s it gives up, and nothing is saved, not even from the unlock notice.
        Host.Wait(4.2);
        Assert.Equal(new[] { ".fam l", ".fam boxes" }, Commands);
        Host.Wait(4.2);
        Assert.Contains("No familiar boxes found.", Shown);
        Assert.False(File.Exists(Path.Combine(ServerDir, "familiar-list.txt")));
    }

    [Fact]
    public void CatalogRowSavesAndDeletesAfterConfirming()
    {
        Seed("familiar-list.txt", Catalog);
        Open();
        Host.Click("List All");
        // Save copies the catalog row into the saved familiars.
        Host.Click("Save");
        Assert.Contains("Alpha the White Wolf", Saved("familiars.txt"));

        Host.Click("Delete");
        Assert.Contains("Sure?", Shown);
        // An unconfirmed Delete lapses after about 4 s.
        Host.Wait(4.1);
        Assert.DoesNotContain("Sure?", Shown);
        Host.Click("Delete");
        Host.Click("Sure?");
        Host.Wait(0.1);
        // Once confirmed, the delete lists the current box, switches to box2 and lists it to find
        // Alpha's number (1), then removes it with .fam r 1 and returns to box1. After the
        // server's removed reply, Alpha is gone from the file and the list.
        Replies(Header("box1"), BatEntry);
        Replies(Selected("box2"));
        Replies(Header("box2"), AlphaEntry);
        Replies("<color=green>Alpha the White Wolf</color> removed from <color=white>box2</color>.");
        Replies(Selected("box1"));

        Assert.Equal(new[] { ".fam l", ".fam cb \"box2\"", ".fam l", ".fam r 1", ".fam cb \"box1\"" }, Commands);
        Assert.DoesNotContain("chat:", Output);
        Assert.DoesNotContain("Alpha the White Wolf", Saved("familiar-list.txt"));
        Assert.DoesNotContain("Lv 45  ·  P2  ·  box2", Shown);
    }

    [Fact]
    public void LiveNoticesUpdateTheList()
    {
        Seed("familiar-list.txt", Catalog);
        Open();
        Host.Click("List All");
        // Notices are applied to the stored catalog without sending anything.
        Host.Server("New unit unlocked: <color=green>Rat</color>");
        Host.Server("<color=#00FFFF>Shiny</color> unlocked: <color=green>Bat</color>");
        Host.Server("<color=green>Bat</color> moved - <color=white>box3</color>");
        Host.Server("Box <color=white>box2</color> renamed - <color=yellow>wolves</color>");
        Host.Server("Added box - <color=white>box4</color>");
        Host.Server("Deleted box - <color=white>box1</color>");
        Host.Wait(0.3);

        Assert.Empty(Commands);
        // Past the first two lines of the file, box2 is renamed wolves, and box1 is gone along
        // with what stayed in it. Bat survives because it moved to box3 first, as number 1 with
        // its shiny flag set. Rat arrives in wolves as number 2 at level 1.
        Assert.Equal(new[]
        {
            "box\twolves", "box\tbox3", "box\tbox4",
            "fam\twolves\t1\t45\t2\t0\tAlpha the White Wolf", "fam\twolves\t2\t1\t0\t0\tRat", "fam\tbox3\t1\t10\t0\t1\tBat",
        }, File.ReadAllLines(Path.Combine(ServerDir, "familiar-list.txt")).Skip(2));
        Assert.Contains("Lv 1  ·  wolves", Shown);
    }

    [Fact]
    public void RefusedOrMissingToggleFallsBackToTheOtherCommand()
    {
        Open();
        TypeAndEnter("Alpha");
        // A refused unbind while dismissed makes the plug-in send .fam t; once the server reports
        // the familiar enabled, it repeats the bind.
        Host.Server("Can't unbind familiar right now! (dismissed)");
        Host.Wait(0.1);
        Host.Server("Familiar enabled!");
        Host.Wait(0.1);
        Assert.Equal(new[] { ".fam sb \"Alpha\"", ".fam t", ".fam sb \"Alpha\"" }, Commands);

        Host.Server("Alpha Wolf bound!");
        Host.Wait(1.6);
        Game.ClearSent();
        TypeAndEnter("Alpha");
        // When no active familiar is found to toggle, the plug-in falls back to binding by name.
        Host.Server("Couldn't find active familiar to toggle.");
        Host.Wait(0.1);
        Assert.Equal(new[] { ".fam t", ".fam sb \"Alpha\"" }, Commands);
    }

    [Fact]
    public void QueuedBindExpires()
    {
        Open();
        TypeAndEnter("Alpha");
        Host.Server("Alpha Wolf bound!");
        Host.Server("Familiar disabled!");
        Host.Wait(1.6);
        TypeAndEnter("Bat");
        // Bat's bind waits for the familiar to come back; 5.1 s later the queued bind has lapsed,
        // so the enabled notice sends nothing more.
        Host.Wait(5.1);
        Host.Server("Familiar enabled!");
        Host.Wait(0.1);
        Assert.Equal(new[] { ".fam sb \"Alpha\"", ".fam t" }, Commands);
    }

    [Fact]
    public void TypedNameIsCleanedAndThrottled()
    {
        Open();
        // Surrounding spaces are trimmed, runs of spaces shrink to one and quotes are dropped: "
        // Big   \"Wolf\" " becomes Big Wolf.
        TypeAndEnter("  Big   \"Wolf\" ");
        TypeName("Bat");
        // A second summon straight away is refused with Too fast, and the typed Bat stays in the
        // field.
        Host.Click("Summon");
        Host.Wait(0.3);
        Assert.Equal(new[] { ".fam sb \"Big Wolf\"" }, Commands);
        Assert.Contains("Too fast - wait a moment.", Shown);
        Assert.Contains("Bat", Shown);
    }

    [Fact]
    public void HotkeysNeedTheirModifiersAndMoveToTheNewHolder()
    {
        Seed("familiars.txt", "Alpha\tCtrl+K", "Bat\tCtrl+K", "Rat\tNum3");
        Open();
        // Two rows share Ctrl+K but only one shows it; going by the file at the end, Alpha holds
        // it and Bat shows + key.
        Assert.Single(Shown, "Ctrl+K");
        // K without Ctrl does nothing, while Keypad3 matches the stored Num3.
        Host.Key("K");
        Host.Wait(0.1);
        Assert.Empty(Commands);
        Host.Key("Keypad3");
        Host.Wait(0.1);
        Assert.Equal(new[] { ".fam sb \"Rat\"" }, Commands);

        Host.Click("+ key");
        // Giving Ctrl+K to Bat moves it off Alpha, whose line keeps only its name.
        Host.Key("Ctrl+K");
        Assert.Equal(new[] { "Alpha", "Bat\tCtrl+K", "Rat\tNum3" }, File.ReadAllLines(Path.Combine(ServerDir, "familiars.txt")));
    }

    [Fact]
    public void ListAllCountsMissedBoxesAndReadsShiny()
    {
        Open();
        Host.Click("List All");
        Host.Wait(0.1);
        // The first .fam l gets a bare box1 heading. After .fam cb "box2" the reply heads box1
        // again, so box2 counts as not read.
        Replies(Header("box1"));
        Replies("Familiar Boxes:", "<color=white>box1</color>, <color=white>box2</color>");
        Replies(Selected("box1"));
        // The gold * after the name marks a shiny familiar, which is saved with its flag set to 1.
        Replies(Header("box1"), "<color=yellow>1</color>| <color=green>Bat</color><color=#FFD700>*</color> [<color=white>10</color>]");
        Replies(Selected("box2"));
        Replies(Header("box1"), BatEntry);
        Replies(Selected("box1"));
        Host.Wait(0.3);

        Assert.Contains("1 familiar in 2 boxes, read just now. Couldn't read 1 of 2 boxes. Refresh to try again.", Shown);
        Assert.Contains("fam\tbox1\t1\t10\t0\t1\tBat", Saved("familiar-list.txt"));
        Assert.DoesNotContain("chat:", Output);
        Host.Server(BatEntry);
        // Once the walk is over, list lines reach the chat again.
        Assert.Contains("chat: " + BatEntry, Output);
    }

    [Fact]
    public void DeleteFindsARenumberedFamiliarAndNeedsTheConfirmation()
    {
        Seed("familiar-list.txt", Catalog);
        Open();
        Host.Click("List All");
        Host.Click("Delete");
        Host.Click("Sure?");
        Host.Wait(0.1);
        Replies(Header("box1"));
        Replies(Selected("box2"));
        // Rat is now at 1 and Alpha at 2, so the removal goes by the number just read, .fam r 2.
        // With no removed reply within 4.1 s, the delete reports no confirmation and the file
        // keeps Alpha.
        Replies(Header("box2"), "<color=yellow>1</color>| <color=green>Rat</color> [<color=white>3</color>]", AlphaEntry.Replace(">1<", ">2<"));
        Host.Wait(4.1);
        Replies(Selected("box1"));
        Host.Wait(0.3);

        Assert.Equal(new[] { ".fam l", ".fam cb \"box2\"", ".fam l", ".fam r 2", ".fam cb \"box1\"" }, Commands);
        Assert.Contains("Bloodcraft didn't confirm deleting Alpha the White Wolf.", string.Join("\n", Shown));
        Assert.Contains("Alpha the White Wolf", Saved("familiar-list.txt"));
    }

    [Fact]
    public void DeleteOfAFamiliarNoLongerThereRemovesNothing()
    {
        Seed("familiar-list.txt", Catalog);
        Open();
        Host.Click("List All");
        Host.Click("Delete");
        Host.Click("Sure?");
        Host.Wait(0.1);
        Replies(Header("box1"));
        Replies(Selected("box2"));
        // box2 lists empty, so no .fam r is sent.
        Replies(Header("box2"));
        Replies(Selected("box1"));
        Host.Wait(0.3);

        Assert.Equal(new[] { ".fam l", ".fam cb \"box2\"", ".fam l", ".fam cb \"box1\"" }, Commands);
        Assert.Contains("Didn't delete Alpha the White Wolf: it's not in box2 any more. List All again.", string.Join("\n", Shown));
    }

    [Fact]
    public void UnlocksFillANewBoxAndRemovalsRenumber()
    {
        // box1 is seeded with F1 to F10, each at a level equal to its number.
        Seed("familiar-list.txt", new[] { "read\t2024-01-01T00:00:00.0000000Z" }
            .Concat(Enumerable.Range(1, 10).Select(n => $"fam\tbox1\t{n}\t{n}\t0\t0\tF{n}")).ToArray());
        Open();
        Host.Server("New unit unlocked: <color=green>Bat</color>");
        Host.Server("New <color=#00FFFF>shiny</color> unit unlocked: <color=green>Rat</color>");
        // With ten in box1, the unlocks start box2 at numbers 1 and 2, with the shiny one flagged.
        // Removing F3 moves every later familiar in box1 down one, so F10 becomes number 9.
        Host.Server("<color=green>F3</color> removed from <color=white>box1</color>.");
        Host.Wait(0.1);

        var saved = Saved("familiar-list.txt");
        Assert.Contains("fam\tbox2\t1\t1\t0\t0\tBat", saved);
        Assert.Contains("fam\tbox2\t2\t1\t0\t1\tRat", saved);
        Assert.Contains("fam\tbox1\t9\t10\t0\t0\tF10", saved);
        Assert.DoesNotContain("F3", saved);
    }
}
