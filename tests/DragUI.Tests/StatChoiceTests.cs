/*
 * Exercises the Weapon Stats, Blood Stats and Class windows, which read and change a server mod's
 * stat choices and classes by sending chat commands and parsing the replies. A test opens a window
 * through the Character menu, checks which commands went out, feeds the replies with Reply, and
 * reads the screen as trimmed lines joined by '|', so an expected string matches a tile's parts in
 * order. Replies that answer an open read are kept out of chat; unasked ones print as "chat:"
 * lines. Equip and the Blood component decide which weapon or blood type the windows read.
 */
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using StandIn;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DragUI.Tests;

/// <summary>The Weapon Stats, Blood Stats and Class windows: Bloodcraft's stat choices and classes over chat.</summary>
public class StatChoiceTests : HostTest
{
    private static EntityManager Em => Game.World.EntityManager;

    /// <summary>
    /// Joining trimmed lines with '|' lets one expected string span a stat tile's name, values and
    /// slot number.
    /// </summary>
    private string Screen() => string.Join("|", Host.Show().Split('\n').Select(l => l.Trim()));

    private static List<string> Sent(string prefix) => Game.Sent.Where(e => e.Event is ChatMessageEvent)
        .Select(e => ((ChatMessageEvent)e.Event).MessageText.Value).Where(t => t.StartsWith(prefix)).ToList();

    /// <summary>
    /// Last with a predicate throws when no chat command was sent, which fails the test.
    /// </summary>
    private static string LastSent() => ((ChatMessageEvent)Game.Sent.Last(e => e.Event is ChatMessageEvent).Event).MessageText.Value;

    /// <summary>
    /// A new item entity with the weapon's prefab guid goes into the weapon slot; putting in a
    /// different guid makes the open window read again.
    /// </summary>
    private static void Equip(int weaponGuid)
    {
        var item = Em.CreateEntity();
        Em.AddComponentData(item, new PrefabGUID(weaponGuid));
        Em.SetComponentData(Game.LocalCharacter, new Equipment { WeaponSlot = new EquipmentSlot { SlotEntity = new NetworkedEntity(item) } });
    }

    private void Open(string window)
    {
        Host.Click("Character");
        Click(window);
    }

    /// <summary>A click, then the frame that sends what it asked for.</summary>
    private void Click(string label)
    {
        // The extra frame is needed because a click's command is only sent on the following frame.
        Host.Click(label);
        Host.Frame();
    }

    /// <summary>Replies to the read that is out, then lets it close.</summary>
    private void Reply(params string[] lines)
    {
        foreach (var line in lines) Host.Server(line);
        // The 1 s wait lets the open read end, so the parsed result is drawn.
        Host.Wait(1);
    }

    [Fact]
    public void WeaponStatsReadPickAndReset()
    {
        Start();
        Equip(-774462329);
        Open("Weapon Stats");
        Assert.Equal([".wep get", ".wep lst"], Sent(".wep"));

        // The three replies give the level line, the current stats (two chosen) and the list of
        // choosable stats with their index and base cap.
        Reply("Your weapon expertise is [45][1] and you have 12345 expertise (67%) with GreatSword!",
            "GreatSword Stats: MaxHealth: 300, SpellPower: 4",
            "1| MaxHealth: 250, 2| MovementSpeed: 0.25, 7| PhysicalPower: 20");
        var screen = Screen();
        Assert.DoesNotContain("chat: ", Output);
        // CHOSEN 2 OF 3 counts the two stats in the current-stats reply.
        Assert.Contains("Great Sword|Level 45  ·  Prestige 1|67% to next level|CHOSEN 2 OF 3", screen);
        Assert.Contains("Max Health|+300  ·  base cap 250|1|Movement Speed|base cap 0.25", screen);
        Assert.Contains("Physical Power|base cap 20|Spell Power|+4", screen);

        Click("Physical Power");
        // The pick names the weapon and the stat's list index, 7 for PhysicalPower.
        Assert.Equal(".wep cst GreatSword 7", LastSent());
        Reply("PhysicalPower has been chosen for GreatSword!");
        screen = Screen();
        // The number after a tile is its chosen slot: Max Health was 1st, and Physical Power
        // becomes 3rd.
        Assert.Contains("Physical Power|base cap 20|3|", screen);
        Assert.Contains("CHOSEN 3 OF 3", screen);
        Assert.Contains("Physical Power chosen for Great Sword.", screen);

        // Reset takes two clicks: the first only asks for confirmation, the second sends .wep rst.
        Click("Reset stats");
        Assert.Contains("Reset Great Sword stats?", Screen());
        Click("Reset stats");
        Assert.Equal(".wep rst", LastSent());
        Reply("Your weapon stats have been reset for GreatSword.");
        screen = Screen();
        Assert.Contains("CHOSEN 0 OF 3", screen);
        Assert.Contains("Great Sword stats reset.", screen);
        Assert.DoesNotContain("chat: ", Output);
    }

    [Fact]
    public void WeaponStatsRereadOnNewWeaponShowRefusalsAndLeaveUnaskedRepliesInChat()
    {
        Start();
        Equip(-774462329);
        Open("Weapon Stats");
        Reply("Your weapon expertise is [45][0] and you have 12345 expertise (67%) with GreatSword!", "GreatSword Stats: MaxHealth: 300");
        // Not asked for: it prints.
        Host.Server("GreatSword Stats: MaxHealth: 300");
        Assert.Contains("chat: GreatSword Stats: MaxHealth: 300", Output);

        Click("Reset stats");
        Click("Reset stats");
        // A refusal is shown on its own row, word for word.
        Reply("You don't have the required item to reset your weapon stats (Greater Stygian Shards x5)");
        Assert.Contains("|You don't have the required item to reset your weapon stats (Greater Stygian Shards x5)|", Screen());

        Game.ClearSent();
        // A different weapon guid makes the window send both reads again within a second.
        Equip(-850142339);
        Host.Wait(1);
        Assert.Equal([".wep get", ".wep lst"], Sent(".wep"));
        Reply("Expertise is not enabled.");
        Assert.Contains("Expertise is not enabled.", Screen());
        Game.ClearSent();
        Click("Max Health");
        // With expertise off, clicking a stat sends no pick.
        Assert.Empty(Sent(".wep"));
    }

    [Fact]
    public void BloodStatsReadPickAndReset()
    {
        Start();
        Em.SetComponentData(Game.LocalCharacter, new Blood { BloodType = new PrefabGUID(-1905691330) });
        Open("Blood Stats");
        Assert.Equal([".bl get", ".bl lst"], Sent(".bl"));

        Reply("You're level [30][0] with 1000 essence (50%) in Brute!", "Brute Stats: DamageReduction: 0.05",
            "1| HealingReceived: 0.2, 2| DamageReduction: 0.1");
        var screen = Screen();
        Assert.Contains("Brute|Level 30|50% to next level|CHOSEN 1 OF 3", screen);
        Assert.Contains("Healing Received|base cap 0.2|Damage Reduction|+0.05  ·  base cap 0.1|1|", screen);

        Click("Healing Received");
        // HealingReceived is index 1 in the list reply.
        Assert.Equal(".bl cst Brute 1", LastSent());
        Reply("HealingReceived selected for Brute!");
        // Healing Received takes slot 2, after Damage Reduction in slot 1.
        Assert.Contains("Healing Received|base cap 0.2|2|", Screen());

        Click("Reset stats");
        Click("Reset stats");
        Assert.Equal(".bl rst", LastSent());
        Reply("Your blood stats have been reset for Brute!");
        Assert.Contains("CHOSEN 0 OF 3", Screen());
        Assert.DoesNotContain("chat: ", Output);

        // Refresh reads again; the next two replies show the no-progress text and then the
        // disabled text.
        Click("Refresh");
        Reply("No progress in Brute yet.");
        Assert.Contains("No legacy in Brute yet, so stats chosen earlier can't be read.", Screen());
        Click("Refresh");
        Reply("Blood Legacies are not enabled.");
        Assert.Contains("Blood Legacies are not enabled.", Screen());
    }

    /// <summary>The active outlines on a stat tile of the Weapon Stats window: the button's own, plus one for a synergy.</summary>
    private static int Outlines(string stat)
    {
        // The tile is the button whose object name is the stat key (MaxHealth, not "Max Health");
        // only active Outline images under it are counted.
        var tile = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Button>()).Cast<Button>().Single(b => b.gameObject.name == stat).transform;
        return Resources.FindObjectsOfTypeAll(Il2CppType.Of<Image>()).Cast<Image>()
            .Count(i => i.gameObject.name == "Outline" && i.gameObject.activeSelf && i.transform.IsChildOf(tile));
    }

    [Fact]
    public void ClassWindowReadsSynergiesAndCostAndChangesClass()
    {
        Start();
        // Opening Class first sends the bare list command, then one list command per class in
        // turn, and then a select probe.
        Open("Class");
        Assert.Equal(".class lst", LastSent());
        Reply("BloodKnight stat synergies[x1.5]:", "MaxHealth (Weapon), HealingReceived (Blood)");
        foreach (var name in new[] { "BloodKnight", "DemonHunter", "VampireLord", "ShadowBlade", "ArcaneSorcerer", "DeathMage" })
        {
            Assert.Equal(".class lst " + name, LastSent());
            Reply(name == "BloodKnight" ? "BloodKnight stat synergies[x1.5]:" : $"No stat synergies found for {name}.",
                "MaxHealth (Weapon), HealingReceived (Blood)");
        }
        // The select probe's "already selected" reply gives the current class and the cost of a
        // change.
        Assert.Equal(".class s BloodKnight", LastSent());
        Reply("You've already selected BloodKnight, use '.class c [Class]' to change. (Greater Stygian Shardsx50)");

        var screen = Screen();
        Assert.Contains("Blood Knight|Change cost: Greater Stygian Shards x50|CLASSES|Synergy stats are worth x1.5 for their class", screen);
        Assert.Contains("Blood Knight|CURRENT|<b>Weapon:</b> Max Health|<b>Blood:</b> Healing Received", screen);
        Assert.DoesNotContain("chat: ", Output);

        Open("Weapon Stats");
        Host.Wait(1);
        Assert.Contains("Blood Knight synergy: worth x1.5", Screen());
        // Max Health is a Blood Knight synergy, so its tile has a second outline; Movement Speed
        // has only its own.
        Assert.Equal(2, Outlines("MaxHealth"));
        Assert.Equal(1, Outlines("MovementSpeed"));

        Click("Death Mage");
        // Choosing another class first shows the change cost; only "Change class" sends .class c.
        Assert.Contains("This costs Greater Stygian Shards x50", Screen());
        Click("Change class");
        Assert.Equal(".class c DeathMage", LastSent());
        Reply("Class changed to DeathMage!");
        screen = Screen();
        Assert.Contains("Death Mage|CURRENT", screen);
        Assert.Contains("You're now Death Mage.", screen);
    }

    [Fact]
    public void ClassIsPickedWhenNoneYetAndClassesOffShowsSo()
    {
        Start();
        Open("Class");
        // An "Invalid class" reply to the read means no class has been chosen yet.
        Reply("Invalid class, use '.class l' to see options.");
        Assert.Contains("No class chosen", Screen());
        Host.Wait(30);

        Click("Blood Knight");
        // With no current class, the button reads "Pick class" and sends a select instead of a
        // change.
        Click("Pick class");
        Assert.Equal(".class s BloodKnight", LastSent());
        Reply("You've selected BloodKnight!");
        Assert.Contains("Blood Knight|CURRENT", Screen());

        Click("Refresh");
        Reply("Classes are not enabled.");
        Assert.Contains("This server has Bloodcraft's classes turned off.", Screen());
    }
}
