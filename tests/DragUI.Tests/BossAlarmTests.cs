/*
 * Drives the DragUI plug-in through the HostTest host to check the boss alarm: the schedule file
 * it writes or reads, the Solrotix settings window, the sound it writes to Host.SoundFile, and the
 * teleport notice with the notice slot it shares with teleport requests. Each test writes the
 * schedule and a [BossAlarm] section of beldelix.DragUI.cfg before Start. Timed tests put a spawn
 * one to two minutes ahead of the wall clock and wait in real time for its alarm. Dispose deletes
 * the schedule, since its path is the same for every test in the process.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using StandIn;
using Xunit;

namespace DragUI.Tests;

/// <summary>Issue B: the boss schedule, the Solrotix window, the alarm and the shared notice slot.</summary>
public sealed class BossAlarmTests : HostTest, IDisposable
{
    /// <summary>
    /// Server name handed to Start; the Solrotix entry and the alarm appear for it but not for
    /// "Test server", as two of the tests check.
    /// </summary>
    private const string Solrotix = "Solrotix EU";

    /// <summary>
    /// The schedule's path is fixed when the plug-in first reads it in this process (BepInEx's config folder never
    /// changes in a game), so it is asked for rather than built from this test's folder.
    /// </summary>
    private string SchedulePath
    {
        get
        {
            // ??= sets the config folder only while it is still null, so the first test in the
            // process picks it and every later test keeps that folder. The schedule can therefore
            // sit outside the current test's Folder, which is why its path is read back from
            // BossAlarm.SchedulePath by reflection.
            BepInEx.Paths.ConfigPath ??= Folder;
            return (string)Type.GetType("DragUI.Services.BossAlarm, DragUI")!
                .GetProperty("SchedulePath", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
        }
    }

    private void Schedule(params string[] lines)
    {
        // The folder may not exist yet on a first run; WriteAllLines writes one schedule entry per
        // string and replaces any earlier schedule.
        Directory.CreateDirectory(Path.GetDirectoryName(SchedulePath)!);
        File.WriteAllLines(SchedulePath, lines);
    }

    /// <summary>
    /// Replaces the whole settings file with a [BossAlarm] section holding the given key = value
    /// lines.
    /// </summary>
    private void Settings(string bossAlarm) =>
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), "[BossAlarm]\n" + bossAlarm + "\n");

    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign in the .cfg, with at most four decimals:
    /// 68 seconds gives "1.1333".
    /// </summary>
    private static string Minutes(TimeSpan span) => span.TotalMinutes.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A spawn one to two minutes away and the lead that opens its alarm window some seconds from now, after the
    /// host has started (a first start in a process can take several seconds).
    /// </summary>
    private static (DateTime Spawn, string Lead) SpawnSoon(double secondsToAlarm = 12)
    {
        var now = DateTime.Now;
        // Drops the seconds and adds two minutes, so the spawn is 60 to 120 seconds ahead: at
        // 10:15:40 it is 10:17:00, 80 seconds away.
        var spawn = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + 2);
        // The lead runs from the alarm to the spawn: 80 s less 12 s gives 68 s, "1.1333" minutes,
        // so the alarm opens about 12 s from now. Tests find that moment as
        // spawn.AddMinutes(-lead).
        return (spawn, Minutes(spawn - now - TimeSpan.FromSeconds(secondsToAlarm)));
    }

    /// <summary>Runs frames until the wall clock (which the schedule goes by) reaches the time.</summary>
    private void WaitUntil(DateTime time)
    {
        // Each pass sleeps 100 ms of real time and runs 0.1 s of host frames, keeping host time in
        // step with the wall clock; the final 1.1 s of frames lets the plug-in act on the moment
        // just passed.
        while (DateTime.Now < time)
        {
            Thread.Sleep(100);
            Host.Wait(0.1);
        }
        Host.Wait(1.1);
    }

    private int Sent(string command)
    {
        // Runs one more frame before Output is searched.
        Host.Frame();
        // Counts whole lines equal to the sent line for this command, allowing a trailing \r, so a
        // longer command that starts the same way is not counted.
        return Regex.Matches(Output, "^sent: ChatMessageEvent " + Regex.Escape(command) + "\r?$", RegexOptions.Multiline).Count;
    }

    /// <summary>
    /// First match in the visible text; Value is empty when nothing matches, which the Assert.Empty
    /// checks use to mean the notice is absent.
    /// </summary>
    private string Notice(string pattern) => Regex.Match(Host.Show(), pattern).Value;

    private void OpenSolrotixWindow()
    {
        Host.Click("Settings");
        Host.Click("Solrotix");
        // The Solrotix entry sits in the Settings menu; the 0.3 s wait gives the window frames
        // before it is read or clicked.
        Host.Wait(0.3);
    }

    void IDisposable.Dispose()
    {
        // Runs the base HostTest Dispose first, then removes the schedule, whose path every test
        // in the process shares, so the next test starts without it.
        Dispose();
        File.Delete(SchedulePath);
    }

    [Fact]
    public void The_first_start_writes_the_default_schedule()
    {
        // Without a schedule file, the start writes the default one, with 12 entries.
        File.Delete(SchedulePath);
        Start(Solrotix);
        Assert.Contains("23:00 | Apex Judgement    | .stp tp apex", File.ReadAllText(SchedulePath));
        Assert.Contains("Boss alarm: 12 scheduled bosses loaded.", Output);
    }

    [Fact]
    public void A_written_schedule_is_read_skipping_comments_and_bad_lines_in_the_configured_zone()
    {
        // The times are taken in Tokyo because the settings below set TimeZone = Asia/Tokyo, and
        // the schedule is read in that zone rather than the machine's.
        var tokyo = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo"));
        var at = tokyo.AddHours(3).ToString("HH:mm", CultureInfo.InvariantCulture);
        // Six lines, of which the test expects two to load: the HH:mm line and the 12-hour "h:mm
        // tt" line. The comment, the 25:00 line, the "11 pm" line with "tp x" as its command, and
        // "just words" are not counted.
        Schedule("# a comment", $"{at} | Tokyo boss | .stp tp tokyo", "25:00 | Bad time | .stp tp x",
            "11 pm | No command | tp x", $"{tokyo.AddHours(6).ToString("h:mm tt", CultureInfo.InvariantCulture)} | Later | .stp tp later", "just words");
        Settings("Enabled = true\nTimeZone = Asia/Tokyo");
        Start(Solrotix);
        Assert.Contains("Boss alarm: 2 scheduled bosses loaded.", Output);

        OpenSolrotixWindow();
        // HH:mm drops the seconds, so the boss is 2h59m to 3h00m away: Tokyo 14:20:30 gives at =
        // 17:20, 2h59m30s ahead, shown as 2h59. The 6-hour "Later" entry must not be the one
        // picked.
        Assert.Matches($@"Next: Tokyo boss at {at} \(in 2h5\d\)", Regex.Match(Host.Show(), "Next.*").Value);
    }

    [Fact]
    public void The_Solrotix_window_lists_the_schedule_by_time_and_switches_the_alarm()
    {
        // Written out of order; the window lists 01:00 before 22:00, each with its name and
        // command.
        Schedule("22:00 | Late boss | .stp tp late", "01:00 | Early boss | .stp tp early");
        Start(Solrotix);
        OpenSolrotixWindow();
        Assert.Matches(@"01:00\s+Early boss\s+\.stp tp early\s+22:00\s+Late boss", Host.Show());
        // The alarm starts off, and the button shows the current state, so clicking "Off" turns it
        // on.
        Assert.Contains("Alarm off.", Host.Show());

        Host.Click("Off");
        Host.Wait(0.3);
        // [^\[]* keeps the match inside the [BossAlarm] section, so Enabled = true must come
        // before the next section header. Which boss is next depends on the time of day the test
        // runs.
        Assert.Matches(@"\[BossAlarm\][^\[]*\nEnabled = true", Cfg);
        Assert.Matches(@"Next: (Early|Late) boss at (01|22):00 \(in [^)]+\)", Host.Show());
    }

    [Fact]
    public void The_Solrotix_window_is_offered_only_on_a_Solrotix_server()
    {
        // On any other server name, the Settings menu still opens, with Theme but no Solrotix
        // entry.
        Start("Test server");
        Host.Click("Settings");
        Assert.True(Engine.TryFindButton("Theme", out _));
        Assert.False(Engine.TryFindButton("Solrotix", out _));
    }

    [Fact]
    public void The_alarm_rings_once_and_its_notice_counts_down_and_teleports_once()
    {
        var (spawn, lead) = SpawnSoon();
        Schedule($"{spawn:HH:mm} | Apex Judgement | .stp tp apex");
        Settings($"Enabled = true\nLeadMinutes = {lead}");
        Start(Solrotix);
        // Before the alarm opens, nothing is played or shown.
        Assert.False(File.Exists(Host.SoundFile));
        Assert.Empty(Notice("TP Apex"));

        // Spawn minus the lead is the moment the alarm opens, about 12 s after SpawnSoon was
        // called.
        WaitUntil(spawn.AddMinutes(-double.Parse(lead, CultureInfo.InvariantCulture)));
        var wav = File.ReadAllBytes(Host.SoundFile);
        // A WAV file: a 44-byte header plus 4 s of 16-bit samples at 22050 Hz, 44 + 4 × 22050 × 2
        // = 176,444 bytes. Header offset 22 holds the channel count (1, mono) and offset 24 holds
        // the sample rate.
        Assert.Equal(44 + 4 * 22050 * 2, wav.Length);
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));
        Assert.Equal(22050, BitConverter.ToInt32(wav, 24));

        var notice = Notice(@"TP Apex Judgement \d:\d\d");
        Assert.NotEmpty(notice);
        // Clicking the notice twice still sends the teleport command only once.
        Host.Click(notice);
        Host.Click(Notice(@"TP Apex Judgement \d:\d\d"));
        Assert.Equal(1, Sent(".stp tp apex"));

        // With the file removed, three more seconds pass without it being written again, so the
        // alarm plays once per spawn.
        File.Delete(Host.SoundFile);
        Host.Wait(3);
        Assert.False(File.Exists(Host.SoundFile));
    }

    [Fact]
    public void The_notice_goes_ButtonMinutes_after_the_spawn()
    {
        var now = DateTime.Now;
        // Start of the minute 30 s ago, so the spawn lies 30 to 90 s in the past: at 10:15:10 it
        // is 10:14:00.
        var spawn = now.AddSeconds(-30).Date.AddHours(now.AddSeconds(-30).Hour).AddMinutes(now.AddSeconds(-30).Minute);
        var gone = now.AddSeconds(15);
        Schedule($"{spawn:HH:mm} | Prime Colossus | .stp tp prime");
        // ButtonMinutes spans from the spawn to 15 s from now, e.g. 85 s as "1.4167". The notice
        // is therefore up at start and due to go in 15 s.
        Settings($"Enabled = true\nButtonMinutes = {Minutes(gone - spawn)}");
        Start(Solrotix);
        Assert.Contains("TP Prime Colossus", Host.Show());

        WaitUntil(gone);
        Assert.DoesNotContain("TP Prime Colossus", Host.Show());
        // A spawn already past at start shows its notice but writes no sound.
        Assert.False(File.Exists(Host.SoundFile));
    }

    [Fact]
    public void No_sound_at_volume_0_and_nothing_at_all_without_Solrotix()
    {
        var (spawn, lead) = SpawnSoon();
        Schedule($"{spawn:HH:mm} | Apex Judgement | .stp tp apex");
        Settings($"Enabled = true\nVolume = 0\nLeadMinutes = {lead}");
        Start(Solrotix);
        // The volume 0 host is quit right after starting; the host that waits is the one on "Test
        // server", with the alarm on and no Volume line.
        Host.Quit();
        Settings($"Enabled = true\nLeadMinutes = {lead}");
        Start("Test server");

        WaitUntil(spawn.AddMinutes(-double.Parse(lead, CultureInfo.InvariantCulture)));
        // On a non-Solrotix server, neither the sound nor the notice appears when the alarm opens.
        Assert.False(File.Exists(Host.SoundFile));
        Assert.Empty(Notice("TP Apex"));
    }

    [Fact]
    public void Test_sound_plays_at_the_volume_and_a_new_volume_builds_a_new_sound()
    {
        Schedule("22:00 | Late boss | .stp tp late");
        Start(Solrotix);
        OpenSolrotixWindow();
        Host.Click("Test sound");
        var quiet = File.ReadAllBytes(Host.SoundFile);

        // The .cfg written at start holds Volume = 0.35; it is raised to 1 on disk, then reloaded
        // through the plug-in's non-public static Instance.
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), Cfg.Replace("Volume = 0.35", "Volume = 1"));
        // What BepInEx does when the .cfg is reloaded in game.
        var plugin = Type.GetType("DragUI.Plugin, DragUI")!.GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        ((BepInEx.Unity.IL2CPP.BasePlugin)plugin!).Config.Reload();
        Host.Click("Test sound");
        var loud = File.ReadAllBytes(Host.SoundFile);

        // Largest absolute 16-bit sample after the 44-byte header.
        static int Peak(byte[] wav) => Enumerable.Range(0, (wav.Length - 44) / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(wav, 44 + 2 * i)));
        // Volume 1 against 0.35 scales the samples by 1/0.35 ≈ 2.86, inside the 2.5 to 3.2 range;
        // a sound built once and reused would give a ratio of 1.
        Assert.InRange(Peak(loud), 2.5 * Peak(quiet), 3.2 * Peak(quiet));
    }

    [Fact]
    public void The_notice_slot_shows_the_latest_notice_and_runs_its_action()
    {
        var (spawn, lead) = SpawnSoon();
        Schedule($"{spawn:HH:mm} | Apex Judgement | .stp tp apex");
        Settings($"Enabled = true\nLeadMinutes = {lead}");
        Start(Solrotix);
        // A teleport request fills the notice slot with an Accept TP notice and a seconds
        // countdown.
        Host.Server("Alice has requested to teleport to you, you have 60 seconds");
        Host.Wait(0.1);
        Assert.NotEmpty(Notice(@"Accept TP: Alice \d+s"));

        WaitUntil(spawn.AddMinutes(-double.Parse(lead, CultureInfo.InvariantCulture)));
        // At the alarm, the boss notice takes the slot, and clicking it sends the teleport command
        // once.
        Host.Click(Notice(@"TP Apex Judgement \d:\d\d"));
        Assert.Equal(1, Sent(".stp tp apex"));

        Host.Server("Bob has requested to teleport to you, you have 60 seconds");
        Host.Wait(0.1);
        // A later request takes the slot again; clicking it sends .stp tpa with the requester's
        // name.
        Host.Click(Notice(@"Accept TP: Bob \d+s"));
        Assert.Equal(1, Sent(".stp tpa Bob"));
        // Once the requester has teleported, the slot empties and the earlier boss notice does not
        // come back.
        Host.Server("Player Bob has teleported to you");
        Host.Wait(0.1);
        Assert.DoesNotContain("Accept TP", Host.Show());
        Assert.DoesNotContain("TP Apex", Host.Show());
    }

    /// <summary>Whether the bar's notice button changes colour from frame to frame.</summary>
    private bool NoticeFlashing()
    {
        // Single throws unless exactly one active button named Notice exists, so this also checks
        // that the notice is up.
        var button = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<UnityEngine.UI.Button>())
            .Cast<UnityEngine.UI.Button>().Single(b => b.gameObject.name == "Notice" && b.gameObject.activeInHierarchy);
        var colours = new HashSet<UnityEngine.Color>();
        // Three samples 0.03 s apart; a flashing button gives at least two different normal
        // colours among them.
        for (var i = 0; i < 3; i++)
        {
            colours.Add(button.colors.normalColor);
            Host.Wait(0.03);
        }
        return colours.Count > 1;
    }

    [Fact]
    public void The_notice_flashes_for_FlashMinutes_and_goes_when_the_alarm_is_switched_off()
    {
        var (spawn, lead) = SpawnSoon();
        var warn = spawn.AddMinutes(-double.Parse(lead, CultureInfo.InvariantCulture));
        Schedule($"{spawn:HH:mm} | Apex Judgement | .stp tp apex");
        // FlashMinutes 0.05 is 3 s of flashing from the alarm moment.
        Settings($"Enabled = true\nFlashMinutes = 0.05\nLeadMinutes = {lead}");
        Start(Solrotix);
        WaitUntil(warn);
        Assert.True(NoticeFlashing());
        // By warn + 3 s, plus the extra 1.1 s that WaitUntil runs, the flashing has stopped while
        // the notice button is still there.
        WaitUntil(warn.AddSeconds(3));
        Assert.False(NoticeFlashing());

        OpenSolrotixWindow();
        // The button now reads On; clicking it switches the alarm off, which also removes the
        // pending notice.
        Host.Click("On");
        Host.Wait(0.3);
        Assert.DoesNotContain("TP Apex", Host.Show());
        Assert.Contains("Alarm off.", Host.Show());
    }
}
