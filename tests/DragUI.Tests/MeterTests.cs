using ProjectM;
using ProjectM.Network;
using StandIn;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using Xunit;

namespace DragUI.Tests;

/// <summary>The DPS meter and the XP tracker, with their windows.</summary>
public class MeterTests : HostTest
{
    // Prefab guids from ../shared/data/prefab-names.tsv.
    const int Thug = -301730941;            // CHAR_Bandit_Thug
    const int Alpha = -1905691330;          // CHAR_Forest_Wolf_VBlood (Alpha the White Wolf)
    const int Shadowbolt = -880131926;      // AB_Blood_Shadowbolt_AbilityGroup
    const int BloodRite = 1191439206;       // AB_Blood_BloodRite_AbilityGroup
    const int Bag = -181179773;             // Item_NewBag_T06
    /// <summary>
    /// Only the Damage and Crit types are counted; NotDamage stands for any other type, to show
    /// such numbers are skipped.
    /// </summary>
    const int Damage = 1185773513, Crit = 71612833, NotDamage = 12345;

    static EntityManager Em => Game.World.EntityManager;

    /// <summary>
    /// The entity carries nothing but a prefab guid, and the guid alone decides whether the meter
    /// takes it as a creature (the thug, the V Blood) or not (the bag).
    /// </summary>
    static Entity Unit(int guid)
    {
        var e = Em.CreateEntity();
        Em.AddComponentData(e, new PrefabGUID(guid));
        return e;
    }

    /// <summary>A floating number, as the game makes one; it stays there until the test removes it.</summary>
    static Entity Hit(Entity source, Entity target, float value, int type = Damage, int ability = 0)
    {
        // The number entity is not destroyed here, so a meter that counted every live number on
        // every frame would count the same hit again.
        var e = Em.CreateEntity();
        Em.AddComponentData(e, new ScrollingCombatTextMessage
        {
            Value = value, Source = new NetworkedEntity(source), Target = new NetworkedEntity(target),
            Type = new PrefabGUID(type), SourceObjectType = new PrefabGUID(ability),
        });
        return e;
    }

    static IEnumerable<string> Commands() =>
        Game.Sent.Where(s => s.Event is ChatMessageEvent).Select(s => ((ChatMessageEvent)s.Event).MessageText.Value);

    /// <summary>The UI after its next timed redraw.</summary>
    string Shown()
    {
        // The 0.3 s wait lets the timed redraw run, so Show returns text that reflects the latest
        // state.
        Host.Wait(0.3);
        return Host.Show();
    }

    [Fact]
    public void DpsMeterCountsYourHitsOnCreaturesPerAbilityAndEndsTheFight()
    {
        Start();
        var me = Game.LocalCharacter;
        var thug = Unit(Thug);
        var minion = Unit(Thug);
        // With an owner that points at the local character, the minion's hits count as yours,
        // under the familiar/minion line.
        Em.AddComponentData(minion, new EntityOwner { Owner = me });
        Assert.Contains("DPS -", Host.Show());

        Hit(me, thug, 100, Damage, Shadowbolt);
        Hit(me, thug, 150, Crit, Shadowbolt);
        // Four of the next eight hits count (100, 150, 40, 50); the four 999 hits are each dropped
        // for a different reason.
        Hit(me, thug, 40);                               // no source object, no cast
        Hit(minion, thug, 50);
        Hit(me, me, 999);                                // on yourself
        Hit(me, Unit(Bag), 999);                         // not a creature
        Hit(me, thug, 999, NotDamage);                   // not a damage number
        Hit(Unit(Thug), thug, 999);                      // someone else's
        Host.Wait(0.5);                                  // the numbers stay: each is counted once
        // A cast group with a start time set means a cast is in progress, so the next hit without
        // a source object is named after that ability instead of "Other".
        Em.SetComponentData(me, new AbilityBar_Shared { CastGroupPrefabGuid = new PrefabGUID(BloodRite), CastStartTime = 1 });
        Host.Frame();
        Hit(me, thug, 60);                               // named by the cast in progress
        Host.Wait(0.5);

        // 100 + 150 + 40 + 50 + 60 = 400, with none of the 999 hits included.
        Assert.Equal(400, Services.DamageMeter.Current!.Damage);
        Assert.Contains("DPS 400", Host.Show());         // 400 damage in under a second

        Host.Click("DPS 400");
        var shown = Host.Show();
        Assert.Contains("Fighting: vs <b>Bandit Thug</b>", shown);
        // The five counted hits, of which the 150 Crit is the only crit.
        Assert.Contains("5 hits, 1 crits", shown);
        foreach (var line in new[] { "Blood Shadowbolt", "Other (DoTs, procs)", "Familiar / minions", "Blood Blood Rite" })
            Assert.Contains(line, shown);

        // Once the timeout passes, the fight moves from Current to History and a summary line is
        // printed.
        Host.Wait(7);                                    // FightTimeoutSeconds (6) after the last hit
        Assert.Null(Services.DamageMeter.Current);
        Assert.Contains("DPS: fight vs Bandit Thug: 400 damage", Output);
        Assert.Contains("Last fight: vs <b>Bandit Thug</b>", Shown());

        Host.Click("Reset");
        Assert.Contains("No fight yet.", Shown());
        Assert.Empty(Services.DamageMeter.History);
    }

    [Fact]
    public void DpsHistoryKeepsTheLastTenFightsAndAVBloodIsACreature()
    {
        Start();
        var me = Game.LocalCharacter;
        var alpha = Unit(Alpha);
        // Each pass is one fight. The hit is seen on one frame, then destroyed, and the 7 s wait
        // ends the fight, so fight i deals i damage.
        for (int i = 1; i <= 11; i++)
        {
            var hit = Hit(me, alpha, i);
            Host.Frame();
            Em.DestroyEntity(hit);
            Host.Wait(7);
        }
        // Eleven fights leave ten in History, newest first, so History[0] is the eleventh fight
        // with 11 damage.
        Assert.Equal(10, Services.DamageMeter.History.Count);
        Assert.Equal(11, Services.DamageMeter.History[0].Damage);
        Assert.Contains("DPS: fight vs Alpha the White Wolf: 11 damage", Output);
    }

    [Fact]
    public void XpGainsSyncOnceLearnPrestigeAndExoAndShowInTheWindow()
    {
        Start(character: "Mira");
        // The first gain is kept out of chat and starts a one-time sync that goes out on the next
        // frame.
        Host.Server("+1,000 experience (45%)");
        Assert.DoesNotContain("chat: +1,000", Output);   // HideXpMessages
        Host.Frame();
        Assert.Equal(new[] { ".lvl get", ".prestige get exo" }, Commands());
        // Both sync replies are taken in and not printed. They give prestige 2 (from "[90][2]")
        // and exo 1 (from "1/5").
        Host.Server("You're level [90][2] with 10 experience");
        Host.Server("Current Exo Prestige Level: 1/5");
        Assert.DoesNotContain("chat: You're level", Output);
        Assert.DoesNotContain("chat: Current Exo", Output);

        Host.Server("+1,250 experience (46%)");
        Host.Server("+300 experience (46%)");
        // Together with the awarded line, the 300 gain is booked as quest experience, while Mobs
        // gets 1000 + 1250 = 2250.
        Host.Server("You've been awarded 5% of your total experience");
        Host.Wait(4);
        var group = Services.ExperienceTracker.Current;
        Assert.Equal((1, 2), (group.Exo, group.Prestige));
        Assert.Equal(300, group.Quest);
        Assert.Equal(2250, group.Mobs);                  // the gain that started the sync counts too
        Assert.Equal(2, Commands().Count());             // one sync a session

        Host.Wait(60);                                   // a rate needs a minute of play
        // The bar label is the one trimmed line that starts with "XP ", and its rate is checked as
        // whole thousands per hour.
        var xp = Host.Show().Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith("XP "));
        Assert.Matches(@"^XP \d+k/h$", xp);
        Host.Click(xp);
        var shown = Host.Show();
        Assert.Contains("Exo 1", shown);
        Assert.Contains("2.3k", shown);

        // Sent commands are cleared so that only the level log toggle is compared.
        Game.ClearSent();
        Host.Click("Level log");
        Host.Frame();
        Assert.Equal(new[] { ".lvl log" }, Commands());
        Host.Server("Level logging disabled.");
        Assert.Contains("Bloodcraft level log: off", Shown());

        Host.Click("Reset");
        Assert.Equal(0, Services.ExperienceTracker.Current.Total);
    }

    [Fact]
    public void XpSortsVBloodGainsSplitsOnPrestigeSkipsIdleTimeAndIsReadBack()
    {
        // With IdleMinutes at 1, time beyond a minute without a gain is not counted as active
        // play.
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), "[Experience]\nIdleMinutes = 1\n");
        Start(character: "Mira");
        Host.Server("+100 experience");
        Host.Wait(1);
        Host.Server("+200 experience");                  // held while the first opens the group
        Host.Wait(4);
        var alpha = Game.SpawnVBlood(Alpha, default);
        Host.Wait(1);
        // The spawned V Blood dies before the 5,000 gain, so that gain is sorted as V Blood and
        // Mobs keeps 100 + 200 = 300.
        Em.SetComponentData(alpha, new Health { Value = 0, IsDead = true });
        Host.Wait(1);
        Host.Server("+5,000 experience");
        Host.Wait(4);
        var first = Services.ExperienceTracker.Current;
        Assert.Equal((300d, 5000d), (first.Mobs, first.VBlood));

        // A prestige message closes the current group and opens one at prestige 3, with exo
        // unknown.
        Host.Server("You have prestiged in Experience[3]!");
        Host.Server("+200 experience");
        Host.Wait(90);                                   // idle after a minute
        var second = Services.ExperienceTracker.Current;
        Assert.NotSame(first, second);
        Assert.Equal((null, 3, 200d), (second.Exo, second.Prestige, second.Mobs));
        // Of the 90 s waited after the last gain, only about the idle minute counts, so
        // ActiveSeconds lands between 50 and 61.
        Assert.InRange(second.ActiveSeconds, 50, 61);
        Host.Server("You're level [90][3] with 10 experience");
        // Once the sync is done, the same reply is an ordinary chat line again.
        Assert.Contains("chat: You're level", Output);   // not our sync any more

        Host.Quit();
        // Quitting writes exactly one file for the character.
        Assert.Single(Directory.GetFiles(Folder, "xp-Mira.json", SearchOption.AllDirectories));
        Start(character: "Mira");
        // The file is read on the first gain; Groups lists the newest group first.
        Host.Server("+1 experience");                    // loads the character's file
        Assert.Equal(new[] { "Prestige 3 (exo ?)", "Prestige ? (exo ?)" },
            Services.ExperienceTracker.Groups.Select(g => g.Label));

        var file = Directory.GetFiles(Folder, "xp-Mira.json", SearchOption.AllDirectories)[0];
        Host.Quit();
        File.WriteAllText(file, "{ broken");              // an unreadable file isn't saved over
        Start(character: "Mira");
        Host.Server("+1 experience");
        Host.Wait(4);
        Quit();
        // After a session with a gain and a quit, the unreadable file is left as it was.
        Assert.Equal("{ broken", File.ReadAllText(file));
    }
}
