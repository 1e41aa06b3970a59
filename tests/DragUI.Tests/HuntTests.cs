/*
 * Each test writes the config and the server's hunts.txt first, then starts a host, changes game
 * state and reads the HUD back as plain lines. Game state is changed directly: the tests spawn
 * bosses, set Health, add buff entities or push server chat, and let time pass with the driver's
 * Wait. D is the second driver once Restart or a test has opened another world, and otherwise the
 * host from Start. Status takes a boss's HUD text to be the line after its name, so each hunted
 * boss must print its name on a line of its own, followed by its status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DragUI.Host;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using StandIn;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace DragUI.Tests;

/// <summary>The V Blood hunt: server folder, list window, HUD, tracking, chat kills and auto-track.</summary>
public class HuntTests : HostTest, IDisposable
{
    /// <summary>
    /// Catalog guids, paired by position with the names on the next line; asserts use the names for
    /// the HUD and the guids for files and sent events.
    /// </summary>
    private const int Alpha = -1905691330, Errol = -2025101517, Keely = 1124739990;
    private const string AlphaName = "Alpha the White Wolf", ErrolName = "Errol the Stonebreaker", KeelyName = "Keely the Frost Archer";

    /// <summary>
    /// Set after the first host has quit, so that D and the helpers built on it read the world that
    /// is running now.
    /// </summary>
    private Driver? _second;
    private Driver D => _second ?? Host;

    /// <summary>
    /// xunit disposes through the interface, so this runs in place of the base Dispose: it quits
    /// the second driver first, and the finally still quits the first host and restores Console.Out
    /// if that quit throws.
    /// </summary>
    void IDisposable.Dispose()
    {
        try { _second?.Quit(); }
        finally { Dispose(); }
    }

    /// <summary>Leaves the world and starts again on the same folder and server.</summary>
    private void Restart()
    {
        // The base Quit sets _quit, so the first host is quit once however many restarts follow.
        if (_second != null) _second.Quit(); else Quit();
        // Same Folder, so the new driver starts on the cfg, hunts.txt and respawn times the first
        // one wrote, which is what the read-back asserts check.
        _second = new Driver(Folder, "Test server");
        _second.Wait(2.5);
    }

    /// <summary>
    /// The expected folder for a server on the default session is the MD5 of the UTF-8 name read as
    /// a Guid; the same name gives the same path on each call.
    /// </summary>
    private string ServerDir(string server = "Test server") => Path.Combine(Folder, "DragUI", "servers",
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(server))).ToString());

    /// <summary>
    /// Must run before Start, because the host reads both files when it starts; each guid is
    /// written in decimal on its own line.
    /// </summary>
    private void Setup(string cfg, params int[] hunts)
    {
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), cfg);
        Directory.CreateDirectory(ServerDir());
        File.WriteAllLines(Path.Combine(ServerDir(), "hunts.txt"), hunts.Select(h => h.ToString()));
    }

    /// <summary>
    /// Strips everything between angle brackets (rich-text tags) and trims each line, so asserts
    /// compare bare text.
    /// </summary>
    private string[] Lines() => D.Show().Split('\n').Select(l => Regex.Replace(l, "<[^>]*>", "").Trim()).ToArray();

    /// <summary>The text right after the first line naming the boss: its status on the HUD.</summary>
    private string? Status(string name)
    {
        var lines = Lines();
        // The match is exact and only the first hit counts; with no hit the index is -1 and null
        // is returned.
        var i = Array.IndexOf(lines, name);
        return i < 0 ? null : lines[i + 1];
    }

    private static EntityManager Em => Game.World.EntityManager;
    /// <summary>
    /// Server time in seconds; TimeOfDeath and ghost DestroyTime are set relative to it, so
    /// countdowns come out as offsets from now.
    /// </summary>
    private static double ServerNow => Game.World.GetExistingSystemManaged<ClientScriptMapper>()._ClientGameManager.ServerTime.Time;

    /// <summary>
    /// TimeOfDeath left at 0 gives a death without a time, which sends the host to its fallback or
    /// saved respawn time.
    /// </summary>
    private static void SetDead(Entity unit, bool dead, double timeOfDeath = 0) =>
        Em.SetComponentData(unit, new Health { Value = dead ? 0 : 1000, IsDead = dead, TimeOfDeath = timeOfDeath });

    /// <summary>
    /// A buff is its own entity that points at its target; the entity is returned so a test can
    /// destroy it or add components, such as a position on a ghost.
    /// </summary>
    private static Entity AddBuff<T>(Entity target, T data) where T : struct
    {
        var e = Em.CreateEntity();
        Em.AddComponentData(e, new Buff { Target = target });
        Em.AddComponentData(e, data);
        return e;
    }

    /// <summary>
    /// Guids of the track requests sent so far, in send order; calling ClearSent first limits them
    /// to one step.
    /// </summary>
    private static IEnumerable<int> TrackRequests() => Game.Sent.Where(s => s.EventType == nameof(StartTrackVBloodUnitEventV2))
        .Select(s => ((StartTrackVBloodUnitEventV2)s.Event).HuntTarget.GuidHash);

    [Fact]
    public void ServerFolder_HoldsServerName_NamedBySessionElseAddressElseUnknown()
    {
        // Named session: the folder comes from the hashed name, and server.txt in it holds the
        // name.
        Start("My Server");
        Assert.Equal("My Server", File.ReadAllText(Path.Combine(ServerDir("My Server"), "server.txt")));
        Quit();

        // An empty session falls back to the connect address for the folder name.
        _second = new Driver(Folder, "No Guid", session: "");
        _second.Wait(2.5);
        Assert.Equal("No Guid", File.ReadAllText(Path.Combine(Folder, "DragUI", "servers", "127.0.0.1:9876", "server.txt")));
        _second.Quit();

        _second = new Driver(Folder, "Nowhere", session: Guid.Empty.ToString());
        // Set before the first Wait, so the host sees an empty address with a Guid.Empty session
        // and uses "unknown".
        Game.World.GetExistingSystemManaged<ClientBootstrapSystem>()._LastConnectData = new ConnectData { ConnectAddress = "" };
        _second.Wait(2.5);
        Assert.Equal("Nowhere", File.ReadAllText(Path.Combine(Folder, "DragUI", "servers", "unknown", "server.txt")));
    }

    [Fact]
    public void ListWindow_RowsCheckboxFilterClear_HuntsSavedAndReadBack()
    {
        Setup("[General]\nToggleListKey = F8\n");
        Start();
        D.Key("F8");
        var lines = Lines();
        Assert.Contains("tick the V Bloods you want on your tracker", lines);
        // A row is the name, then zone and act, then status; Alpha was never spawned, so it shows
        // as not listed.
        var i = Array.IndexOf(lines, AlphaName);
        Assert.Equal("Farbane Woods · Act 1", lines[i + 1]);
        Assert.Equal("Not listed (dead, or not trackable yet)", lines[i + 2]);
        Assert.Contains("Farbane Woods · Shard", lines);

        // The checkbox sits at the row's left edge: 20 px in from a 670 px wide row.
        Assert.True(Engine.TryFindButton(AlphaName, out var row));
        // The found point is the row's centre: 670 / 2 = 335, and 335 − 315 = 20 px in from the
        // left edge, on the checkbox. The click saves hunts.txt at once.
        D.Mouse(row.x - 315, row.y - 1); D.Down(); D.Up(); D.Wait(0.3);
        Assert.Equal(new[] { Alpha.ToString() }, File.ReadAllLines(Path.Combine(ServerDir(), "hunts.txt")));
        Assert.Contains("V Blood Hunt (1)", Lines());
        Assert.Contains("1 hunting · tracking nothing", Lines());

        // The Hunting filter leaves only hunted bosses, and the HUD lists Alpha a second time.
        D.Click("Hunting"); D.Wait(0.3);
        Assert.Equal(2, Lines().Count(AlphaName.Equals)); // the HUD row and the list row
        Assert.DoesNotContain(ErrolName, Lines());
        D.Click("All"); D.Wait(0.3);
        Assert.Contains(ErrolName, Lines());

        Restart();
        Assert.Contains("V Blood Hunt (1)", Lines());
        // After the restart the hunt comes back from hunts.txt; two lines below the header, past
        // its summary line, is the first hunted boss.
        Assert.Equal(AlphaName, Lines()[Array.IndexOf(Lines(), "V Blood Hunt (1)") + 2]);
        D.Mouse(362, 840); D.Down(); D.Up(); // the gear on the HUD's header
        D.Click("Clear hunts"); D.Wait(0.3);
        // Clearing leaves an empty hunts.txt; ReadAllLines would throw if the file were gone.
        Assert.Empty(File.ReadAllLines(Path.Combine(ServerDir(), "hunts.txt")));
        Assert.Contains("V Blood Hunt", Lines());
        Assert.Contains("No V Bloods selected. Click the gear to pick some.", Lines());
    }

    [Fact]
    public void Hud_CountRowsCollapseAndTrackButton()
    {
        Setup("", Alpha, Errol);
        File.AppendAllLines(Path.Combine(ServerDir(), "hunts.txt"), ["junk", "12345"]); // skipped: not a catalog guid
        Start();
        // The count is 2: the junk and unknown lines added above are not counted.
        Assert.Contains("V Blood Hunt (2)", Lines());
        Assert.Equal("Not listed", Status(AlphaName));

        // The header toggles collapse, and the cfg is written on each toggle.
        D.Click("V Blood Hunt (2)");
        Assert.DoesNotContain(AlphaName, Lines());
        Assert.Contains("HudCollapsed = true", Cfg);
        D.Click("V Blood Hunt (2)");
        Assert.Contains(AlphaName, Lines());
        Assert.Contains("HudCollapsed = false", Cfg);

        Game.ClearSent();
        D.Click("Track"); // the last row's: Errol's
        // One frame is enough for the request to be sent.
        D.Frame();
        Assert.Equal(new[] { Errol }, TrackRequests());
        D.Wait(0.3);
        // Until a tracking buff appears, the row's button shows "..." two lines below the name.
        Assert.Equal("...", Lines()[Array.IndexOf(Lines(), ErrolName) + 2]);
        // The host reads tracking from a buff on the local character that names the unit.
        AddBuff(Game.LocalCharacter, new Script_BloodAltar_TrackVBloodUnit_Shared { TrackedUnit = new PrefabGUID(Errol) });
        D.Wait(1);
        Assert.Equal("Tracked", Lines()[Array.IndexOf(Lines(), ErrolName) + 2]);
        // Clicking the Tracked button sends a stop request.
        D.Click("Tracked");
        D.Frame();
        Assert.Contains(Game.Sent, s => s.EventType == nameof(StopTrackVBloodUnitEvent));
    }

    [Fact]
    public void Tracking_PollsAliveNotListedRespawningDueAlive()
    {
        Setup("[Tracking]\nPollSeconds = 2\nFallbackRespawnSeconds = 60\n", Alpha, Errol);
        Start();
        var alpha = Game.SpawnVBlood(Alpha, new float3(0, 0, 500));
        Game.ClearSent();
        D.Wait(10);
        // With PollSeconds 2, 10 s of waiting gives 5 position requests.
        Assert.Equal(5, Game.Sent.Count(s => s.EventType == nameof(GetVBloodPositionsEvent)));
        Assert.Equal("500m N", Status(AlphaName));
        Assert.Equal("Not listed", Status(ErrolName));

        // Dead with no death time: the 60 s fallback counts down, marked with ~, and reads 0:5x
        // after 5 s.
        SetDead(alpha, true);
        D.Wait(5);
        Assert.Matches(@"^~0:5\d · 500m N$", Status(AlphaName));
        // After 61 s in all, the 60 s have passed and the status is Due with the last known place.
        D.Wait(56);
        Assert.Equal("Due · 500m N", Status(AlphaName));
        // Alive again, the status is the distance alone.
        SetDead(alpha, false);
        D.Wait(3);
        Assert.Equal("500m N", Status(AlphaName));
    }

    [Fact]
    public void Tracking_BossKilledOutOfView_DropsOffList_GhostMatchedByPlace_BadGhostTimeIgnored()
    {
        Setup("[Tracking]\nPollSeconds = 2\nFallbackRespawnSeconds = 60\n", Alpha, Errol);
        Start();
        var alpha = Game.SpawnVBlood(Alpha, new float3(0, 0, 500));
        var errol = Game.SpawnVBlood(Errol, new float3(1500, 0, 0));
        D.Wait(3);
        // A boss seen alive that drops off the positions list counts as killed, and the fallback
        // countdown starts.
        Em.DestroyEntity(alpha);
        D.Wait(5);
        Assert.Matches(@"^~0:5\d · 500m N$", Status(AlphaName));

        // A ghost with no target, 10 m from Alpha's last place, is matched to Alpha. Its
        // DestroyTime of 100 s, less the 5 s waited, reads 1:3x with no ~.
        var ghost = AddBuff(Entity.Null, new VbloodGhostBuff_Shared { DestroyTime = ServerNow + 100 });
        Em.AddComponentData(ghost, new Unity.Transforms.LocalToWorld { Position = new float3(10, 0, 510) });
        // A ghost five hours out on the living Errol is ignored, and Errol stays shown by
        // distance.
        AddBuff(errol, new VbloodGhostBuff_Shared { DestroyTime = ServerNow + 5 * 3600 });
        D.Wait(5);
        Assert.Matches(@"^1:3\d · 500m N$", Status(AlphaName));
        Assert.Equal("1.5km E", Status(ErrolName));
    }

    [Fact]
    public void RespawnTimes_OldFileDiscarded_ImplausibleMeasurementNotKept()
    {
        Setup("[Tracking]\nFallbackRespawnSeconds = 60\n", Alpha);
        var times = Path.Combine(ServerDir(), "respawn-times.txt");
        File.WriteAllText(times, $"{Alpha}=120\n");
        Start();
        // A respawn-times.txt already there at start is deleted, so its 120 s is never used.
        Assert.False(File.Exists(times));
        var alpha = Game.SpawnVBlood(Alpha, new float3(0, 0, 10));
        D.Wait(1);
        // TimeOfDeath is now, so the host has a real death time.
        SetDead(alpha, true, ServerNow);
        D.Wait(5);
        Assert.Matches(@"^~0:5\d · here$", Status(AlphaName));
        // The ghost gives a period of about 20 s from the death. It is shown exactly, as 0:1x, but
        // is not saved.
        AddBuff(alpha, new VbloodGhostBuff_Shared { DestroyTime = ServerNow + 15 });
        D.Wait(1);
        Assert.Matches(@"^0:1\d · here$", Status(AlphaName));
        Assert.False(File.Exists(times));
    }

    [Fact]
    public void Tracking_GhostGivesExactCountdown_MeasurementSavedAndUsedNextStart()
    {
        Setup("[Tracking]\nFallbackRespawnSeconds = 60\n", Alpha);
        Start();
        var alpha = Game.SpawnVBlood(Alpha, new float3(0, 0, 10));
        D.Wait(1);
        SetDead(alpha, true, ServerNow);
        D.Wait(1);
        // Death at T, 1 s waited, ghost at T + 1 + 119 = T + 120: the measured period is 120 s,
        // saved as guid=120.
        AddBuff(alpha, new VbloodGhostBuff_Shared { DestroyTime = ServerNow + 119 });
        D.Wait(1);
        Assert.Matches(@"^1:5\d · here$", Status(AlphaName));
        Assert.Contains($"{Alpha}=120", File.ReadAllLines(Path.Combine(ServerDir(), "respawn-times.txt")));

        Restart();
        alpha = Game.SpawnVBlood(Alpha, new float3(0, 0, 10));
        D.Wait(1);
        // No death time this time, so the saved 120 s is used and shown as an estimate: ~1:5x
        // after 5 s.
        SetDead(alpha, true);
        D.Wait(5);
        Assert.Matches(@"^~1:5\d · here$", Status(AlphaName));
    }

    [Fact]
    public void ChatKills_MarkDead_RepeatTwoBossesPrimalAndNoKillWordIgnored_ExtraWordCounts()
    {
        // Diagnostics makes the host log each chat death, which Output counts; rekt is added as a
        // kill word.
        Setup("[Chat]\nExtraChatKillWords = rekt\n[Debug]\nDiagnostics = true\n", Alpha, Errol, Keely);
        Start();
        D.Server("Alpha the White Wolf has been slain by Bob");
        D.Wait(5);
        var first = Status(AlphaName);
        Assert.Matches(@"^~9:\d\d$", first); // 600 s less the line's age on the wall clock
        // The same line again changes neither the status nor the log.
        D.Server("Alpha the White Wolf has been slain by Bob");
        Assert.Equal(first, Status(AlphaName));
        Assert.Single(Regex.Matches(Output, "Alpha the White Wolf died"));
        Assert.DoesNotContain("matches a death we already have", Output); // dropped as a repeat before that

        // A line naming two bosses, a Primal variant and a line with no kill word are all ignored.
        D.Server("Errol the Stonebreaker and Keely the Frost Archer were slain by Bob");
        D.Server("Primal Errol the Stonebreaker has been slain by Bob");
        D.Server("Keely the Frost Archer waves at Bob");
        D.Wait(1);
        Assert.Equal("Not listed", Status(ErrolName));
        Assert.Equal("Not listed", Status(KeelyName));

        // The configured extra word marks a kill like the built-in phrasing.
        D.Server("Bob rekt Keely the Frost Archer");
        D.Wait(5);
        Assert.Matches(@"^~9:\d\d$", Status(KeelyName));
    }

    [Fact]
    public void ChatKills_ShortNameCounts_OtherChannelIgnored()
    {
        Setup("", Alpha, Errol);
        Start();
        // Global chat is ignored even when it has a kill word.
        Game.ServerSays("Bob killed Errol the Stonebreaker", ServerChatMessageType.Global);
        // A shorter form of the name still matches Alpha.
        D.Server("The White Wolf was defeated by Bob");
        D.Wait(1);
        Assert.Equal("Not listed", Status(ErrolName));
        Assert.Matches(@"^~(10:00|9:\d\d)$", Status(AlphaName));
    }

    [Fact]
    public void TrackRequest_PendingEndsAfterFourSeconds_BuffGoneUntracks()
    {
        Setup("", Alpha);
        Start();
        // With no buff, the pending state ends after four seconds and the button comes back.
        D.Click("Track");
        D.Wait(1);
        Assert.Contains("...", Lines());
        D.Wait(4);
        Assert.Contains("Track", Lines());
        var buff = AddBuff(Game.LocalCharacter, new Script_BloodAltar_TrackVBloodUnit_Shared { TrackedUnit = new PrefabGUID(Alpha) });
        D.Wait(1);
        Assert.Contains("Tracked", Lines());
        // Removing the buff entity untracks the boss.
        Em.DestroyEntity(buff);
        D.Wait(1);
        Assert.Contains("Track", Lines());
    }

    [Fact]
    public void AutoTrackNext_TracksNearestAliveHunted()
    {
        Setup("[Tracking]\nAutoTrackNext = true\n", Alpha, Errol);
        Start();
        Game.ClearSent();
        Game.SpawnVBlood(Alpha, new float3(0, 0, 900));
        Game.SpawnVBlood(Errol, new float3(200, 0, 0));
        // Errol at 200 m is nearer than Alpha at 900 m, so auto-track sends one request, for
        // Errol.
        Game.SpawnVBlood(Keely, new float3(50, 0, 0)); // nearer, but not hunted
        D.Wait(1);
        Assert.Equal(new[] { Errol }, TrackRequests());
    }
}
