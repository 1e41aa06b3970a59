using ProjectM;
using StandIn;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using Xunit;

namespace DragUI.Tests;

/// <summary>[Debug] Diagnostics: the sent-event log, the DPS probe and the loadout dump.</summary>
public class DiagnosticsTests : HostTest
{
    // Prefab guids from ../shared/data/prefab-names.tsv.
    const int Thug = -301730941;             // CHAR_Bandit_Thug
    const int Shadowbolt = -880131926;       // AB_Blood_Shadowbolt_AbilityGroup
    const int ColdSoul = 1855867703;         // SpellPassive_Frost_T01_ColdSoul

    /// <summary>
    /// Entities made through this are read by the plug-in as game state.
    /// </summary>
    static EntityManager Em => Game.World.EntityManager;

    void StartWith(bool diagnostics)
    {
        // bool.ToString gives "True" or "False", which is lower-cased here for the .cfg; the file
        // holds only the [Debug] section.
        File.WriteAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"), $"[Debug]\nDiagnostics = {diagnostics.ToString().ToLowerInvariant()}\n");
        Start();
    }

    [Fact]
    public void SentEventsAreLoggedByNameAndQuietOnesLeftOutWithDiagnosticsOn()
    {
        StartWith(true);
        Host.Click("Familiars");
        Host.Click("Call / Dismiss");
        Host.Frame();
        // A sent chat command appears as the host's "sent:" line and, with diagnostics on, also as
        // a [diag] line.
        Assert.Contains("sent: ChatMessageEvent .fam t", Output);
        Assert.Contains("[diag] Sent ChatMessageEvent: ChatMessageEvent", Output);
        Assert.Contains("sent: GetVBloodPositionsEvent", Output);        // sent every PollSeconds, but quiet
        Assert.DoesNotContain("[diag] Sent GetVBloodPositionsEvent", Output);
    }

    [Fact]
    public void NothingIsLoggedWithDiagnosticsOff()
    {
        StartWith(false);
        Host.Click("Familiars");
        Host.Click("Call / Dismiss");
        Host.Frame();
        // A hit as well, to show that the DPS probe also stays silent.
        var target = Em.CreateEntity();
        Em.AddComponentData(target, new PrefabGUID(Thug));
        Hit(target);
        Host.Wait(1);
        Assert.Contains("sent: ChatMessageEvent .fam t", Output);
        Assert.DoesNotContain("[diag]", Output);
    }

    static void Hit(Entity target)
    {
        // Each call adds a fresh entity holding one combat-text message, so the probe counts one
        // hit per call: 100 damage from the local character to the target, caused by Shadowbolt.
        var e = Em.CreateEntity();
        Em.AddComponentData(e, new ScrollingCombatTextMessage
        {
            Value = 100, Source = new NetworkedEntity(Game.LocalCharacter), Target = new NetworkedEntity(target),
            Type = new PrefabGUID(1185773513), SourceObjectType = new PrefabGUID(Shadowbolt),
        });
    }

    [Fact]
    public void TheDpsProbeLogsYourFirstEightyHits()
    {
        StartWith(true);
        var target = Em.CreateEntity();
        Em.AddComponentData(target, new PrefabGUID(Thug));
        // 81 hits, one per frame; only the first 80 are logged.
        for (int i = 0; i < 81; i++)
        {
            Hit(target);
            Host.Frame();
        }
        // The first hit's line names the target by its prefab, maps the source object to the row
        // 'Blood Shadowbolt' and lists the casts seen, none here.
        Assert.Contains("[diag] DPS probe hit #1: damage 100 on Bandit Thug, source object " + Shadowbolt + " -> row 'Blood Shadowbolt'.\n    casts: none seen", Output);
        Assert.Contains("DPS probe hit #80:", Output);
        Assert.DoesNotContain("DPS probe hit #81:", Output);
    }

    [Fact]
    public void SavingALoadoutDumpsTheAbilitySlotsAndPassives()
    {
        StartWith(true);
        var me = Game.LocalCharacter;
        var slot = Em.CreateEntity();
        // A slot entity with SlotId 5 holding Shadowbolt is linked through the character's
        // AbilityGroupSlotBuffer, with ColdSoul in its ActivePassivesBuffer. The dump lists each
        // buffer with its length and each guid with its prefab name.
        Em.AddComponentData(slot, new AbilityGroupSlot { SlotId = 5, GroupGuid = new ModifiablePrefabGUID { _Value = new PrefabGUID(Shadowbolt) } });
        Em.GetBuffer<AbilityGroupSlotBuffer>(me).Add(new AbilityGroupSlotBuffer { GroupSlotEntity = new NetworkedEntity(slot) });
        Em.GetBuffer<ActivePassivesBuffer>(me).Add(new ActivePassivesBuffer { PrefabGuid = new PrefabGUID(ColdSoul) });

        Host.Click("Character");
        Host.Click("Loadouts");
        Engine.TryFindButton("Save current", out var save);
        // The loadout name field sits 222 px left of the Save current button; clicking it focuses
        // it before typing.
        Host.Mouse(save.x - 222, save.y);
        Host.Down();
        Host.Up();
        Host.Type("Frost");
        Host.Enter();
        Host.Frame();                                    // the submit runs on the next tick
        Assert.Contains("[diag] Loadout 'Frost':\n    AbilityGroupSlotBuffer [1]\n      #0 base 0 | SlotId 5, group "
            + Shadowbolt + "=AB_Blood_Shadowbolt_AbilityGroup", Output);
        Assert.Contains("    character ActivePassivesBuffer [1]\n      #0 " + ColdSoul + "=SpellPassive_Frost_T01_ColdSoul", Output);
    }
}
