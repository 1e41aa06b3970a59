/*
 * Each test sets the local character up in the EntityManager, then saves and applies loadouts
 * through Character ▸ Loadouts. Equipment slots point at prefab entities, and the ability bar is
 * made of slot entities linked from a buffer. Passives and inventory are buffers, and the class
 * comes in as a progress line in server chat. Sent turns the host's sent events into short
 * strings, so a test can check the order of chat commands, equips, spell and passive changes. The
 * cooldown test adds an ability prefab to the prefab lookup, sets end times against server time
 * and reads the CD Test table.
 */
using ProjectM;
using ProjectM.Network;
using StandIn;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using Xunit;

namespace DragUI.Tests;

/// <summary>Loadouts (save, apply, update, delete) and the cooldown tester.</summary>
public class LoadoutTests : HostTest
{
    // Prefab guids from ../shared/data/prefab-names.tsv.
    const int Sword = -774462329, Spear = -850142339, Chest = 1392314162, Bag = -181179773, Amulet = -104934480;
    const int Shadowbolt = -880131926, FrostBat = 78384915, PowerSurge = 1112116762, ColdSnap = -1000260252;
    const int Whirlwind = -2029046970;       // AB_Vampire_Sword_Whirlwind_Spin_AbilityGroup
    const int BloodSpray = -1027845865, ColdSoul = 1855867703, ChaosKindling = 1088642354;
    const int BloodRage = 651613264;         // AB_Blood_BloodRage_AbilityGroup: named, but not a spell passive

    static EntityManager Em => Game.World.EntityManager;
    static Entity Me => Game.LocalCharacter;

    static Entity Prefab(int guid)
    {
        var e = Em.CreateEntity();
        // Guid 0 gives an entity with no PrefabGUID.
        if (guid != 0) Em.AddComponentData(e, new PrefabGUID(guid));
        return e;
    }

    /// <summary>
    /// Guid 0 is an empty slot: Entity.Null, not an entity without a prefab.
    /// </summary>
    static EquipmentSlot Slot(int guid) => new() { SlotEntity = new NetworkedEntity(guid == 0 ? Entity.Null : Prefab(guid)) };

    /// <summary>
    /// Replaces the whole Equipment component, so every slot not given a guid here ends up empty.
    /// </summary>
    static void Wear(int bag, int chest, int amulet, int weapon) => Em.SetComponentData(Me, new Equipment
    {
        BagSlot = Slot(bag), ArmorChestSlot = Slot(chest), GrimoireSlot = Slot(amulet), WeaponSlot = Slot(weapon),
    });

    /// <summary>The ability bar: one slot entity per game slot id; returns them so a test can change a slot.</summary>
    static Entity[] Bar(params (int Id, int Group)[] slots) => slots.Select(s =>
    {
        var e = Em.CreateEntity();
        // SlotId is the game's slot id; the saved file lists id 6's FrostBat as SpellSlot2.
        Em.AddComponentData(e, new AbilityGroupSlot { SlotId = s.Id, GroupGuid = new ModifiablePrefabGUID { _Value = new PrefabGUID(s.Group) } });
        Em.GetBuffer<AbilityGroupSlotBuffer>(Me).Add(new AbilityGroupSlotBuffer { GroupSlotEntity = new NetworkedEntity(e) });
        return e;
    }).ToArray();

    static void Inventory(params int[] items)
    {
        // Each call adds one more external inventory entity; items carry only their type.
        var inventory = Em.CreateEntity();
        var buffer = Em.AddBuffer<InventoryBuffer>(inventory);
        foreach (var item in items) buffer.Add(new InventoryBuffer { ItemType = new PrefabGUID(item) });
        Em.GetBuffer<InventoryInstanceElement>(Me).Add(new InventoryInstanceElement { ExternalInventoryEntity = new NetworkedEntity(inventory) });
    }

    /// <summary>Bloodcraft's progress push: class id in field 3, the shift spell last.</summary>
    void Progress(int classId, int shift) => Host.Server($"[1]:0,0,0,{classId},0,50,1,2,0107,0,60,0,4,0809,{shift}");

    /// <summary>What the loadout sent, in order.</summary>
    static List<string> Sent() => Game.Sent.Select(s => s.Event switch
    {
        ChatMessageEvent c => c.MessageText.Value,
        EquipItemEvent e => $"equip {e.SlotIndex}",
        ActivateVBloodAbilityEvent a => $"spell {a.AbilityGUID.GuidHash} {a.PrimarySlot}",
        UnEquipSpellSchoolPassive u => $"unequip {u.Slot}",
        EquipSpellSchoolPassive p => $"passive {p.Passive.GuidHash} {p.Slot}",
        _ => null,
    }).OfType<string>().ToList();

    /// <summary>Opens Character ▸ Loadouts, types the name into its field and saves it.</summary>
    void SaveAs(string name, bool open = true)
    {
        // With open false the window is taken to be open already, and the menu clicks are skipped.
        if (open) { Host.Click("Character"); Host.Click("Loadouts"); }
        Engine.TryFindButton("Save current", out var save);
        // The name field is 222 px left of the Save button's centre; clicking it focuses the field
        // for Type.
        Host.Mouse(save.x - 222, save.y);
        Host.Down();
        Host.Up();
        Host.Type(name);
        Host.Click("Save current");
    }

    string Shown()
    {
        // Waits 0.3 s so the window is redrawn before it is printed.
        Host.Wait(0.3);
        return Host.Show();
    }
    [Fact]
    public void SaveRecordsWhatYouHaveOnAndApplyPutsItBackStepByStep()
    {
        // The character name gives the file loadouts-Mira.json.
        Start(character: "Mira");
        Wear(Bag, Chest, Amulet, Sword);
        var bar = Bar((1, Whirlwind), (5, Shadowbolt), (6, FrostBat), (7, PowerSurge));
        var passives = Em.GetBuffer<ActivePassivesBuffer>(Me);
        foreach (var p in new[] { BloodSpray, ColdSoul, BloodRage })
            passives.Add(new ActivePassivesBuffer { PrefabGuid = new PrefabGUID(p) });
        // Shift spell 1 shows as "shift 2" and is applied as ".class csp 2".
        Progress(3, 1);

        SaveAs("Melee");
        // Bag, chest, amulet and weapon make 4 gear. The spells are slots 5 to 7, without
        // Whirlwind's slot 1. BloodRage is dropped, which leaves 2 passives.
        var row = "Vampire Lord (shift 2)  ·  Weapon Sword T08 Sanguine  ·  4 gear  ·  3 spells  ·  2 passives";
        Assert.Contains(row, Shown());
        Assert.Contains("Saved Melee.", Host.Show());
        var file = Assert.Single(Directory.GetFiles(Folder, "loadouts-Mira.json", SearchOption.AllDirectories));
        Assert.Contains("\"SpellSlot2\": " + FrostBat, File.ReadAllText(file));

        // Now in other clothes: no chest, a spear, another spell, other passives, another class.
        Wear(Bag, 0, 0, Spear);
        // Slot 5 now holds ColdSnap, passive 0 is ChaosKindling and passive 1 is cleared. The
        // inventory has no amulet, and the class is 1.
        Em.SetComponentData(bar[1], new AbilityGroupSlot { SlotId = 5, GroupGuid = new ModifiablePrefabGUID { _Value = new PrefabGUID(ColdSnap) } });
        passives[0] = new ActivePassivesBuffer { PrefabGuid = new PrefabGUID(ChaosKindling) };
        passives[1] = default;
        Inventory(Spear, Chest, Sword, Sword);
        Progress(1, 0);
        Game.ClearSent();

        Host.Click("Apply");
        Host.Wait(0.5);
        Assert.Contains("Melee: Changing class to Vampire Lord", Host.Show());
        Host.Wait(6);
        // Class first. Equip indexes are inventory positions: Chest at 1, the first Sword at 2.
        // Only changed slot 5 is re-sent. All five passive slots are cleared before the saved two
        // go back, and the shift is set last.
        Assert.Equal(new[]
        {
            ".class c VampireLord", "equip 1", "equip 2", $"spell {Shadowbolt} True",
            "unequip 0", "unequip 1", "unequip 2", "unequip 3", "unequip 4",
            $"passive {BloodSpray} 0", $"passive {ColdSoul} 1", ".class csp 2",
        }, Sent());
        Host.Wait(3);
        // The missing amulet is reported by name after the steps end.
        Assert.Contains("Not in your inventory: Magic Source General T08 Blood.", Host.Show());
    }

    [Fact]
    public void ApplyingWhatYouWearSendsNothingAndANewCharacterSetsItsClass()
    {
        Start(character: "Mira");
        Wear(Bag, 0, 0, Sword);
        Em.GetBuffer<ActivePassivesBuffer>(Me).Add(new ActivePassivesBuffer { PrefabGuid = new PrefabGUID(ColdSoul) });
        Progress(2, 0);
        SaveAs("Archer");
        Progress(0, 0);
        Game.ClearSent();
        Host.Click("Apply");
        Host.Wait(4);
        // Gear, spell and passives already match, so only the class is sent; from class 0 it uses
        // s, where class 1 above got c.
        Assert.Equal(new[] { ".class s DemonHunter" }, Sent());
        Assert.Contains("Applied Archer", Host.Show());
    }

    [Fact]
    public void AnExistingNameAsksFirstUpdateAndDeleteConfirmAndTheFileIsReadBack()
    {
        Start(character: "Mira");
        Wear(0, 0, 0, Sword);
        // A blank name is refused and nothing is saved.
        SaveAs("  ");
        Assert.Contains("Type a name for the loadout first.", Shown());
        SaveAs("Melee", open: false);
        Wear(0, 0, 0, Spear);

        SaveAs("melee", open: false);                    // names match whatever the case
        Assert.Contains("Overwrite Melee?", Host.Show());
        // Cancelling the overwrite prompt, and then the one Update asks, leaves the Sword loadout
        // as it was.
        Host.Click("Cancel");
        Host.Click("Update");
        Host.Click("Cancel");
        Assert.Contains("Weapon Sword T08 Sanguine", Shown());
        Host.Click("Update");
        // Overwrite stores what is worn now, the Spear.
        Host.Click("Overwrite");
        Assert.Contains("Weapon Spear T08 Sanguine", Shown());
        Assert.Contains("Updated Melee.", Host.Show());
        SaveAs("Spare", open: false);
        Host.Frame();                                    // the list is rebuilt

        Host.Click("x");                                 // the last row's
        Assert.Contains("Delete Spare?", Host.Show());
        Host.Click("Cancel");
        // Cancel on the delete prompt leaves both loadouts in the store.
        Assert.Equal(2, Services.LoadoutStore.Loadouts.Count);
        Host.Click("x");
        Host.Click("Delete");

        // A fresh start reads the file back: the update is kept and the deleted loadout is gone.
        Host.Quit();
        Start(character: "Mira");
        Host.Click("Character");
        Host.Click("Loadouts");
        var shown = Shown();
        Assert.Contains("Weapon Spear T08 Sanguine", shown);
        Assert.DoesNotContain("Spare", shown);
    }
    static double ServerNow => Game.World.GetExistingSystemManaged<ProjectM.Scripting.ClientScriptMapper>()._ClientGameManager.ServerTime.Time;

    /// <summary>An ability of a group that names its character; the cooldown sits on the ability, or on the group.</summary>
    static Entity Ability(int group, Entity character, int prefab = 0)
    {
        // With prefab 0 the group entity holds the cooldown. Otherwise a separate ability entity
        // with that prefab points back at the group, whose Character ties it to a player.
        var groupEntity = Em.CreateEntity();
        Em.AddComponentData(groupEntity, new AbilityGroupState { Character = new NetworkedEntity(character), GroupId = new PrefabGUID(group) });
        var ability = prefab == 0 ? groupEntity : Prefab(prefab);
        if (prefab != 0) Em.AddComponentData(ability, new AbilityState { GroupEntity = new NetworkedEntity(groupEntity) });
        Em.AddComponentData(ability, new AbilityCooldownState());
        return ability;
    }

    /// <summary>
    /// CooldownEndTime is the given seconds from now on the server clock; CurrentCooldown is the
    /// game's own figure, 0 unless given.
    /// </summary>
    static void Cast(Entity ability, double seconds, float game = 0) =>
        Em.SetComponentData(ability, new AbilityCooldownState { CooldownEndTime = ServerNow + seconds, CurrentCooldown = game });

    [Fact]
    public void CooldownTesterTimesYourAbilitiesWhileOpen()
    {
        Start();
        const int BoltAbility = 424242;                  // the ability's prefab, holding its base cooldown
        var prefab = Prefab(BoltAbility);
        Em.AddComponentData(prefab, new AbilityCooldownData { Cooldown = new ModifiableFloat { _Value = 8 } });
        // Adding the prefab to the lookup lets the tester read its 8 s base cooldown; a recovery
        // rate of 0.2 shows as spell 20%.
        Game.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap[new PrefabGUID(BoltAbility)] = prefab;
        Em.SetComponentData(Me, new AbilityBar_Shared { SpellCooldownRecoveryRate = new ModifiableFloat { _Value = 0.2f } });
        var bolt = Ability(Shadowbolt, Me, BoltAbility);
        var whirl = Ability(Whirlwind, Me);
        // The group's character is another entity, so it is never listed.
        var theirs = Ability(FrostBat, Prefab(0));

        Cast(whirl, 2);                                  // while the window is closed: not timed
        Host.Wait(2.5);
        Host.Click("Character");
        Host.Click("CD Test");
        Host.Frame();                                    // first seen, ready
        // Bolt ends 6 s from now on the server, and the game's own figure is 6.40 s.
        Cast(bolt, 6, 6.4f);
        Cast(theirs, 6);
        Host.Wait(3);
        var shown = Host.Show();
        Assert.Contains("Your client's cooldown stats:  weapon <b>0%</b> · spell <b>20%</b>", shown);
        // Midway, the measured columns are empty and about 3 s remain.
        Assert.Matches(@"Blood Shadowbolt\s+spell\s+8.00s\s+6.40s\s+-\s+-\s+3.\ds", shown);
        Host.Wait(3.5);                                  // measured from the first tick that saw it: 6 s less a frame
        shown = Host.Show();
        // One sample, count (1), and now ready; Whirlwind, cast while the window was closed, has
        // no samples.
        Assert.Matches(@"Blood Shadowbolt\s+spell\s+8.00s\s+6.40s\s+5.98s\s+5.98s \(1\)\s+ready\s+33.7%\s+25.2%", shown);
        Assert.Matches(@"Sword Whirlwind Spin\s+weapon\s+-\s+-\s+-\s+-\s+ready", shown);
        Assert.DoesNotContain("Frost Frost Bat", shown);

        // Reset drops the samples but keeps the base cooldown.
        Host.Click("Reset");
        Assert.Matches(@"Blood Shadowbolt\s+spell\s+8.00s\s+-\s+-\s+-\s+ready", Shown());   // seen again, no samples
    }
}
