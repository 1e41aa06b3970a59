/*
 * Checks the Stats window's sheet. Each stat's total from the client is split into one part per
 * buff, named from its prefab guid with its stacks, plus a "Base / unlisted" remainder. Bonuses
 * built from a server mod's pushed data lines and from paged perk status replies are added as
 * parts too. AddBuff wires a buff entity with stat modifier entries into the character's
 * BuffBuffer, SetPower sets the client totals, and Screen joins trimmed lines with '|'. The
 * expected strings carry the worked numbers.
 */
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using StandIn;
using Stunlock.Core;
using Unity.Entities;
using Xunit;

namespace DragUI.Tests;

/// <summary>The Stats window (Character ▸ Stats): the sheet, Bloodcraft's data pushes and the perk shop.</summary>
public class StatsTests : HostTest
{
    /// <summary>
    /// A buff prefab guid that the sheet lists by its prefab name.
    /// </summary>
    private const int ChaosKindling = 1088642354;

    private static EntityManager Em => Game.World.EntityManager;

    /// <summary>The visible texts, trimmed and joined with '|', so a row and its parts read in order.</summary>
    private string Screen() => string.Join("|", Host.Show().Split('\n').Select(l => l.Trim()));

    private List<string> Sent() => Game.Sent.Where(e => e.Event is ChatMessageEvent)
        .Select(e => ((ChatMessageEvent)e.Event).MessageText.Value).ToList();

    /// <summary>
    /// Only the two powers' _Value fields are set; every other field of UnitStats is left at its
    /// default.
    /// </summary>
    private void SetPower(float physical, float spell) =>
        Em.SetComponentData(Game.LocalCharacter, new UnitStats
        {
            PhysicalPower = new ModifiableFloat { _Value = physical },
            SpellPower = new ModifiableFloat { _Value = spell },
        });

    /// <summary>Puts a buff on the local character with the given stat entries.</summary>
    private static void AddBuff(int guid, byte stacks, params ModifyUnitStatBuff_DOTS[] mods)
    {
        // The buff entity points at the local character and holds the stack count the sheet
        // multiplies by.
        var buff = Em.CreateEntity();
        Em.AddComponentData(buff, new Buff { Target = Game.LocalCharacter, Stacks = stacks });
        var buffer = Em.AddBuffer<ModifyUnitStatBuff_DOTS>(buff);
        foreach (var m in mods) buffer.Add(m);
        // The sheet finds buffs through the character's BuffBuffer, so the entry carries both the
        // buff entity and its prefab guid.
        Em.GetBuffer<BuffBuffer>(Game.LocalCharacter).Add(new BuffBuffer { Entity = buff, PrefabGuid = new PrefabGUID(guid) });
    }

    /// <summary>
    /// type is cast straight to ModificationType; a nonzero byStacks turns on IncreaseByStacks with
    /// that step.
    /// </summary>
    private static ModifyUnitStatBuff_DOTS Mod(UnitStatType stat, int type, float value, float byStacks = 0) =>
        new() { StatType = stat, ModificationType = (ModificationType)type, Value = value, IncreaseByStacks = byStacks != 0, ValueByStacks = byStacks };

    private void OpenSheet()
    {
        Host.Click("Character");
        Host.Click("Stats");
        // The 1 s wait lets the sheet fill in before it is read.
        Host.Wait(1);
    }

    [Fact]
    public void SheetListsBuffPartsByNameWithStacksBaseLineAndHitPowerWithCrits()
    {
        Start();
        SetPower(30, 20);
        Em.SetComponentData(Game.LocalCharacter, new VampireSpecificAttributes
        {
            PhysicalCriticalStrikeChance = new ModifiableFloat { _Value = 0.5f },
            PhysicalCriticalStrikeDamage = new ModifiableFloat { _Value = 1.6f },
            SpellCriticalStrikeDamage = new ModifiableFloat { _Value = 1.5f },
        });
        // 2 + 2 per stack past the first: 6 at three stacks.
        AddBuff(ChaosKindling, 3, Mod(UnitStatType.PhysicalPower, 3, 2, byStacks: 2));
        OpenSheet();

        var screen = Screen();
        // The total of 30 splits into +6 for the buff and 30 − 6 = 24 for the base.
        Assert.Contains("<b>Physical Power</b>|30|Base / unlisted|+24|Spell Passive Chaos T01 Chaos Kindling x3|+6", screen);
        // Physical: 30 × (1 + 0.5 × (1.6 − 1)) = 30 × 1.3 = 39. Spell crit chance is left at 0, so
        // spell stays at 20, x1.
        Assert.Contains("Average hit power incl. crits ≈ physical 39 (x1.3) · spell 20 (x1)", screen);
    }

    [Fact]
    public void RowWithoutClientValueSumsItsAdditivePartsOnly()
    {
        Start();
        // AddToBase (6) adds; MultiplyBaseAdd (5) scales the base and is no addend.
        AddBuff(ChaosKindling, 1, Mod(UnitStatType.DamageVsBeasts, 6, 0.1f), Mod(UnitStatType.DamageVsBeasts, 5, 0.5f));
        OpenSheet();

        // There is no client value, so the row shows 10% as the sum of parts; the 0.5 multiplier
        // is listed as "x base +50%" and not added in.
        Assert.Contains("<b>Damage vs Beasts</b>|10%|sum of parts|Spell Passive Chaos T01 Chaos Kindling|+10%|Spell Passive Chaos T01 Chaos Kindling|x base +50%", Screen());
    }

    /// <summary>
    /// The config push that the bonus math reads its caps from; the next test cuts its run of
    /// twelve 0.2 values down to two.
    /// </summary>
    private const string Config = "[2]:0.1,1.5,0,100,100,0,0,0,0,"
        + "250,0.25,0.1,0.1,0.1,0.1,20,20,0.1,0.5,0.1,0.5,"
        + "0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,"
        + "1,0107,01";

    [Fact]
    public void BloodcraftPushesBecomeBonusPartsInPlaceOfTheirCarrierBuff()
    {
        Start();
        SetPower(40, 20);
        // The client total holds the carrier buff's 15, which the listed bonus replaces.
        AddBuff(1774716596, 1, Mod(UnitStatType.PhysicalPower, 3, 15));
        // BloodKnight (1), legacy: level 30 Brute, HealingReceived; expertise: 60/100, prestige 2, Great Sword, PhysicalPower.
        Host.Server(Config);
        Host.Server("[1]:0,0,0,1,0,30,0,11,01,0,60,2,5,07,0");
        OpenSheet();

        var screen = Screen();
        // The pushed data lines still print as chat.
        Assert.Contains("chat: [2]:", Output);
        Assert.Contains("chat: [1]:", Output);
        Assert.Contains("Bloodcraft bonuses: included", screen);
        // 20 cap x1.5 synergy x(1 + 0.1 x 2) prestige x 60/100 = 21.6; 40 - 15 + 21.6 = 46.6.
        Assert.Contains("<b>Physical Power</b>|46.6|game: 40|Base / unlisted|+25|Bloodcraft Great Sword expertise 60/100 P2|+21.6", screen);
        // 0.2 cap x1.5 synergy x 30/100 = 9%.
        Assert.Contains("Bloodcraft Brute legacy 30/100|+9%", screen);
    }

    [Fact]
    public void BloodcraftConfigWithTooFewCapsIsIgnored()
    {
        Start();
        // Keeps the config up to its run of 0.2 values and appends only two of them, so the line
        // holds too few caps.
        Host.Server(Config[..Config.IndexOf(",0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2,0.2", StringComparison.Ordinal)] + ",0.2,0.2");
        Host.Server("[1]:0,0,0,1,0,30,0,11,01,0,60,2,5,07,0");
        OpenSheet();

        var screen = Screen();
        Assert.Contains("Bloodcraft bonuses: waiting for its data", screen);
        // With the config ignored, no expertise part is added.
        Assert.DoesNotContain("Bloodcraft Great Sword", screen);
    }

    [Fact]
    public void PerkShopStatusIsReadHiddenPageByPageAndShownAsParts()
    {
        Start();
        SetPower(40, 20);
        // This buff's 10 physical is replaced by the perk part: base 40 − 10 = 30, total 40 − 10 +
        // 10 + 12.5 = 42.5.
        AddBuff(-809648681, 1, Mod(UnitStatType.PhysicalPower, 3, 10));
        OpenSheet();
        // Opening the sheet sends the first status read.
        Assert.Equal([".perk status"], Sent());

        Host.Server("=== PerkShop Status Page 1/2 ===\nPurchased Stats:\n  pp x3 = +12.5 PhysicalPower");
        // Page 1 of 2 makes the second page be asked for at once.
        Assert.Equal([".perk status", ".perk status 2"], Sent());
        Host.Server("=== PerkShop Status Page 2/2 ===\nAdmin Flat Stats:\n  SpellPower +5");
        Host.Wait(1);

        var screen = Screen();
        Assert.DoesNotContain("chat: === PerkShop", Output);
        Assert.Contains("PerkShop: 2 stat perk(s) included", screen);
        Assert.Contains("<b>Physical Power</b>|42.5|game: 40|Base / unlisted|+30|PerkShop pp x3|+12.5", screen);
        // The admin flat grant adds +5 to spell power: 20 + 5 = 25, and the base stays 20 since no
        // buff carries spell power.
        Assert.Contains("<b>Spell Power</b>|25|game: 20|Base / unlisted|+20|PerkShop admin grant|+5", screen);
    }

    [Fact]
    public void PerkShopIsAbsentWithoutReplyAndIsAskedAgainOnRefreshOrWhenStale()
    {
        Start();
        OpenSheet();
        // Six seconds with no reply marks the perk shop as absent.
        Host.Wait(6);
        Assert.Contains("PerkShop: not on this server", Screen());
        // Late pages print as chat.
        Host.Server("=== PerkShop Status Page 1/1 ===");
        Assert.Contains("chat: === PerkShop Status Page 1/1 ===", Output);

        Game.ClearSent();
        // Refresh sends one new status read even after the shop was marked absent.
        Host.Click("Refresh perks");
        Host.Server("=== PerkShop Status Page 1/1 ===\nPurchased Stats:\n  pp x1 = +2 PhysicalPower");
        Assert.Equal([".perk status"], Sent());

        // Reopened within 180 s of a read: not asked; after: asked again.
        Game.ClearSent();
        // "X" closes the window, so the next OpenSheet opens it fresh.
        Host.Click("X");
        OpenSheet();
        Assert.Empty(Sent());
        Host.Click("X");
        // 181 s is just past the 180 s limit, so reopening reads again.
        Host.Wait(181);
        OpenSheet();
        Assert.Equal([".perk status"], Sent());
    }
}
