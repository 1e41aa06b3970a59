/*
 * Drives the Teleport window, which works through a teleport server mod's chat commands: listing,
 * going, setting, moving and removing teleports, per-teleport hotkeys, a popout list, and incoming
 * requests with auto-accept. Tests feed server lines with Host.Server, move time with Host.Wait,
 * and count sends with Sent. Sent runs a frame first because "sent:" lines print on the frame
 * after a click, and its counts cover the whole Output, so each expected count includes earlier
 * sends. Listing types a full listing reply and waits out the quiet period that ends it.
 */
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using Xunit;

namespace DragUI.Tests;

/// <summary>Issue A: the ScarletTeleports jobs (listing, go, set, move/remove, hotkeys, popout, requests).</summary>
public sealed class TeleportTests : HostTest
{
    /// <summary>
    /// A request line with a 30 s countdown, used by the request tests.
    /// </summary>
    private const string Request = "Alice has requested to teleport to you, you have 30 seconds";

    /// <summary>How often the command went out; the send system prints it on the frame after the click.</summary>
    private int Sent(string command)
    {
        Host.Frame();
        // The multiline anchors match whole lines, so a command is not also counted inside a
        // longer one; \r? allows CRLF endings.
        return Regex.Matches(Output, "^sent: ChatMessageEvent " + Regex.Escape(command) + "\r?$", RegexOptions.Multiline).Count;
    }

    /// <summary>Types the server's reply to `.stp ltp` and waits out the quiet window.</summary>
    private void Listing(params string[] personalThenGlobal)
    {
        Host.Server("Available Teleports:");
        Host.Server("Personal");
        foreach (var line in personalThenGlobal)
            Host.Server(line == "Global" ? line : "• " + line);
        // After 0.7 s with no new line, the listing counts as complete.
        Host.Wait(0.7);
    }

    private void OpenWindow(params string[] personalThenGlobal)
    {
        Start();
        Host.Click("Teleport");
        Listing(personalThenGlobal);
    }

    private void Confirm(string button, string confirm)
    {
        Host.Click(button);
        Host.Click(confirm);
    }

    [Fact]
    public void Opening_the_window_lists_the_teleports_and_hides_the_replies()
    {
        OpenWindow("Home", "Mine", "Global", "Castle");

        // Opening the window sends exactly one listing request.
        Assert.Equal(1, Sent(".stp ltp"));
        var shown = Host.Show();
        // The header counts the two personal entries only.
        Assert.Contains("MY TELEPORTS  ·  2", shown);
        Assert.Matches(@"Home[\s\S]*Mine[\s\S]*SERVER TELEPORTS[\s\S]*Castle", shown);
        Assert.DoesNotContain("chat: • Home", Output);
        Assert.DoesNotContain("chat: Available Teleports:", Output);
    }

    [Fact]
    public void An_empty_listing_clears_the_list_and_silence_is_reported()
    {
        OpenWindow("Home");

        Host.Click("Refresh");
        // The "No teleports" reply empties the list, so no Go button is left.
        Host.Server("No teleports available.");
        Host.Wait(0.7);
        Assert.Contains("MY TELEPORTS  ·  0", Host.Show());
        Assert.False(Engine.TryFindButton("Go", out _));

        Host.Click("Refresh");
        Host.Wait(4.3);
        // Three listing requests: the open, the first Refresh and this one; after 4.3 s with no
        // answer, the silence is reported.
        Assert.Equal(3, Sent(".stp ltp"));
        Assert.Contains("ScarletTeleports didn't answer .stp ltp.", Host.Show());
        // A stray bullet after the listing ended is an ordinary chat line again.
        Host.Server("• Home");
        Assert.Contains("chat: • Home", Output);
    }

    [Fact]
    public void Go_sends_the_teleport_quoting_a_name_with_a_space()
    {
        OpenWindow("Home");
        Host.Click("Go");
        Assert.Equal(1, Sent(".stp tp Home"));
        Host.Server("Teleported to Home successfully.");
        Host.Wait(0.3);
        Assert.Contains("Teleported to Home.", Host.Show());

        Host.Click("Refresh");
        Listing("Global", "Big Tree");
        Host.Click("Go");
        // A name with a space is sent in double quotes.
        Assert.Equal(1, Sent(".stp tp \"Big Tree\""));
    }

    [Fact]
    public void Set_here_saves_a_typed_name_and_refreshes_after_the_reply()
    {
        OpenWindow("Home");
        Host.Click("Set here");
        // Set here with an empty name field sends nothing.
        Assert.DoesNotContain("sent: ChatMessageEvent .stp stp", Output);

        // The slot's name field sits left of its Set here button.
        Assert.True(Engine.TryFindButton("Set here", out var set));
        // The click 200 px left of the button focuses that slot's name field.
        Host.Mouse(set.x - 200, set.y);
        Host.Down();
        Host.Up();
        // The double space is typed on purpose; the command sent has the name with single spacing
        // and quoted.
        Host.Type("Big  Tree");
        Host.Click("Set here");
        Assert.Equal(1, Sent(".stp stp \"Big Tree\""));

        Host.Server("Teleport Big Tree set at your position.");
        Host.Wait(0.3);
        // The success reply brings a relisting between 0.3 and 0.8 s later; the count of 1 so far
        // is the one from opening.
        Assert.Equal(1, Sent(".stp ltp"));
        Host.Wait(0.5);
        Assert.Equal(2, Sent(".stp ltp"));
        Listing("Home", "Big Tree");

        Host.Server("You have reached the maximum number of teleports (3).");
        Host.Wait(0.3);
        // The maximum reply sets the limit shown beside the count: 2 of 3.
        Assert.Contains("MY TELEPORTS  ·  2 of 3", Host.Show());
    }

    [Fact]
    public void Here_moves_and_x_removes_after_a_confirm_and_cancel_sends_nothing()
    {
        OpenWindow("Home");
        // Cancel on either confirm sends nothing.
        Confirm("Here", "Cancel");
        Confirm("x", "Cancel");
        Assert.DoesNotContain("sent: ChatMessageEvent .stp rtp", Output);

        Confirm("Here", "Move here");
        // Moving is a removal sent at once, then a set sent between 0.9 and 1.1 s later.
        Assert.Equal(1, Sent(".stp rtp Home"));
        Host.Wait(0.9);
        Assert.Equal(0, Sent(".stp stp Home"));
        Host.Wait(0.2);
        Assert.Equal(1, Sent(".stp stp Home"));

        Confirm("x", "Remove");
        Assert.Equal(2, Sent(".stp rtp Home"));
        Host.Server("Teleport Home removed successfully.");
        Host.Wait(0.7);
        // The removal reply leads to a relisting within 0.7 s.
        Assert.Equal(2, Sent(".stp ltp"));
        Host.Server("No teleports available.");
        Host.Wait(0.7);
        Assert.False(Engine.TryFindButton("Go", out _));
    }

    [Fact]
    public void A_hotkey_is_captured_saved_per_character_and_teleports_after_a_restart()
    {
        // F6 is taken by the list key in the config, so capturing it is refused.
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), "[General]\nToggleListKey = F6\n");
        OpenWindow("Home");

        Host.Click("+ key");
        Host.Key("F6");
        Host.Wait(0.3);
        Assert.Contains("F6 is already the V Blood list key. Pick another key.", Host.Show());

        Host.Click("+ key");
        Host.Key("F5");
        Host.Wait(0.3);
        Assert.Contains("F5", Host.Show());
        // The key is saved in the character's file under the servers folder.
        var file = Directory.GetFiles(Path.Combine(Folder, "DragUI", "servers"), "teleports-Vampire.json", SearchOption.AllDirectories);
        Assert.Contains("\"Home\": \"F5\"", File.ReadAllText(Assert.Single(file)));

        Host.Quit();
        Start();
        Host.Key("F5");
        // After a restart the saved key still sends the teleport.
        Assert.Equal(1, Sent(".stp tp Home"));
    }

    [Fact]
    public void The_popout_sends_teleports_and_keeps_its_visibility_and_place()
    {
        OpenWindow("Home", "Global", "Castle");
        Host.Click("Pop out");
        Assert.Matches(@"TELEPORTS\s+x\s+Home\s+Castle", Host.Show());
        Host.Click("Castle");
        Assert.Equal(1, Sent(".stp tp Castle"));

        // Drag its header (top-left at 16, -420 from the top-left of the screen) by (+100, -50).
        Host.Mouse(80, 1080 - 438);
        Host.Down();
        Host.Mouse(180, 1080 - 488);
        Host.Up();
        Assert.Contains("TeleportPopoutVisible = true", Cfg);
        // 116 = 16 + 100, the header's start plus the drag.
        Assert.Contains("TeleportPopoutX = 116", Cfg);

        Host.Quit();
        Start();
        Listing("Home", "Global", "Castle");
        // The first row (Home) of the popout at its saved place.
        Host.Mouse(116 + 100, 1080 - 470 - 36 - 13);
        Host.Down();
        Host.Up();
        Assert.Equal(1, Sent(".stp tp Home"));
    }

    [Fact]
    public void A_request_is_listed_with_its_countdown_and_answered_from_the_window_or_the_notice()
    {
        OpenWindow();
        Host.Server(Request);
        Host.Wait(0.3);
        var shown = Host.Show();
        Assert.Contains("Teleport (1)", shown);
        // The 30 s countdown shows 29s after 0.3 s.
        Assert.Matches(@"Alice\s+29s", shown);
        var notice = Regex.Match(shown, @"Accept TP: Alice \d+s").Value;
        Assert.NotEmpty(notice);

        Host.Click("Accept");
        Assert.Equal(1, Sent(".stp tpa Alice"));
        Host.Wait(1);
        Host.Click("Deny");
        Assert.Equal(1, Sent(".stp tpd Alice"));
        Host.Wait(1);
        // Clicking the notice accepts as well, giving a second accept.
        Host.Click(Regex.Match(Host.Show(), @"Accept TP: Alice \d+s").Value);
        Assert.Equal(2, Sent(".stp tpa Alice"));

        Host.Server("Player Alice has teleported to you");
        Host.Wait(0.3);
        // The arrival line clears the request from the tab title and the notice.
        Assert.DoesNotContain("Teleport (1)", Host.Show());
        Assert.DoesNotContain("Accept TP", Host.Show());

        Host.Server("Alice has requested to teleport to you, you have 2 seconds");
        Host.Wait(0.3);
        Assert.Contains("Teleport (1)", Host.Show());
        Host.Wait(2);
        // The 2 s request runs out and drops from both places.
        Assert.DoesNotContain("Teleport (1)", Host.Show());
        Assert.DoesNotContain("Accept TP", Host.Show());
    }

    [Fact]
    public void Auto_accept_takes_requests_at_once_and_retries_after_combat()
    {
        OpenWindow();
        // The "Off" toggle turns auto-accept on and writes Enabled = true in its section.
        Host.Click("Off");
        Assert.Matches(@"\[AutoTeleport\][^\[]*\nEnabled = true", Cfg);

        Host.Server(Request);
        Assert.Equal(1, Sent(".stp tpa Alice"));
        Host.Server("Player Alice is currently in combat and cannot teleport");
        // After the in-combat reply the accept is retried about 3 s later: not yet at 2.9 s, done
        // by 3.1 s.
        Host.Wait(2.9);
        Assert.Equal(1, Sent(".stp tpa Alice"));
        Host.Wait(0.2);
        Assert.Equal(2, Sent(".stp tpa Alice"));
    }

    [Fact]
    public void Auto_accept_takes_only_the_names_in_OnlyFrom()
    {
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"),
            "[AutoTeleport]\nEnabled = true\nOnlyFrom = Bob, alice\n");
        Start();
        Host.Server("Carol has requested to teleport to you, you have 30 seconds");
        Host.Server(Request);
        Host.Wait(0.3);
        Assert.Equal(0, Sent(".stp tpa Carol"));
        Assert.Equal(1, Sent(".stp tpa Alice"));
        Assert.Contains("Accept TP: Carol", Host.Show());
    }

    [Fact]
    public void A_name_already_listed_and_a_second_listing_in_flight_are_refused_before_sending()
    {
        OpenWindow("Home");
        Assert.True(Engine.TryFindButton("Set here", out var set));
        Host.Mouse(set.x - 200, set.y);
        Host.Down();
        Host.Up();
        // The name differs only in case from the listed "Home", yet it is refused before anything
        // is sent.
        Host.Type("home");
        Host.Enter();
        Host.Wait(0.3);
        Assert.DoesNotContain("sent: ChatMessageEvent .stp stp", Output);
        Assert.Contains("You already have a teleport called home.", Host.Show());

        Host.Click("Refresh");
        Host.Click("Refresh");
        // The second Refresh while one is pending is not sent: 2 = the open plus one refresh.
        Assert.Equal(2, Sent(".stp ltp"));
    }

    [Fact]
    public void A_key_taken_by_another_teleport_moves_and_Backspace_clears_it()
    {
        OpenWindow("Home", "Global", "Castle");
        // Capturing F5 a second time moves it rather than binding it twice; the final press sends
        // one teleport, for Home, and none for Castle.
        Host.Click("+ key");
        Host.Key("F5");
        Host.Click("+ key");
        Host.Key("F5");
        Host.Key("F5");
        Assert.Equal(1, Sent(".stp tp Home"));
        Assert.Equal(0, Sent(".stp tp Castle"));

        Host.Click("F5");
        // Clicking the key label and pressing Backspace clears the binding, so the next F5 sends
        // nothing and the count stays at 1.
        Host.Key("Backspace");
        Host.Key("F5");
        Assert.Equal(1, Sent(".stp tp Home"));
    }

    [Fact]
    public void Turning_auto_accept_on_accepts_what_waits_and_quick_answers_send_once()
    {
        OpenWindow();
        Host.Server(Request);
        Host.Wait(0.3);
        Host.Click("Accept");
        // A Deny right after an Accept sends nothing; only the accept goes out.
        Host.Click("Deny");
        Assert.Equal(1, Sent(".stp tpa Alice"));
        Assert.Equal(0, Sent(".stp tpd Alice"));

        Host.Click("Off");
        // Turning auto-accept on accepts the request still waiting, giving a second accept.
        Assert.Equal(2, Sent(".stp tpa Alice"));
    }
}
