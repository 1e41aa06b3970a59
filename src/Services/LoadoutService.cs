using System;
using System.Collections.Generic;
using System.Linq;
using DragUI.Data;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Applies a <see cref="LoadoutStore.Loadout"/> to the current character, piece by piece.
///
/// Gear comes out of the player's own inventory. Things that aren't there are left out, and named.
///
/// Runs one step at a time on a timer.
/// </summary>
internal static class LoadoutService
{
    // The gear slots a loadout restores, in the order they're applied.
    private static readonly EquipmentType[] GearSlots =
    {
        EquipmentType.Bag,
        EquipmentType.Headgear,
        EquipmentType.Chest,
        EquipmentType.Gloves,
        EquipmentType.Legs,
        EquipmentType.Footgear,
        EquipmentType.Cloak,
        EquipmentType.MagicSource,
        EquipmentType.Weapon,
    };

    // Spell slots, and what the game's own slot id is for each.
    private static readonly (int slot, string key)[] SpellSlots =
    {
        (5, "SpellSlot1"),
        (6, "SpellSlot2"),
        (7, "Ultimate"),
    };

    /// <summary>
    /// The game has five passive slots; clearing always covers all five and equipping stops at five
    /// even if a preset holds more.
    /// </summary>
    private const int PassiveSlots = 5;
    /// <summary>
    /// Wait after each direct event step, so consecutive equips don't land in the same moment.
    /// </summary>
    private const double StepSeconds = 0.2;
    // Anything that goes through chat rather than a direct event needs longer.
    private const double CommandSeconds = 1.5;

    /// <summary>
    /// Each step carries the wait that follows it, not one before it: Tick sets the next run time
    /// from the step it just dequeued.
    /// </summary>
    private static readonly Queue<(Action Step, double WaitBefore, string Label)> _steps = new();
    // What the loadout wants and the inventory didn't have, named once the apply is done.
    private static readonly List<string> _missing = new();

    /// <summary>
    /// Real time at which the next step may run; 0 lets the first step run on the next Tick.
    /// </summary>
    private static double _nextStepAt;
    /// <summary>
    /// Step count of the current apply, fixed once everything is queued; 0 means nothing has been
    /// applied since teardown.
    /// </summary>
    private static int _total;
    /// <summary>
    /// Index of the step last run; -1 means none has run yet, so Progress reads 0.
    /// </summary>
    private static int _ran = -1;
    // When the step currently being waited on started and how long it's waiting, so the bar moves
    // while it waits.
    private static double _ranAt;
    /// <summary>
    /// 0 for the final step, which Progress then counts as fully done at once.
    /// </summary>
    private static double _ranWait;

    /// <summary>A loadout is aimed at one character, so there's one in flight at a time.</summary>
    public static bool Busy => _steps.Count > 0 || (_total > 0 && Time.realtimeSinceStartupAsDouble < _nextStepAt);
    public static string ApplyingName { get; private set; } = string.Empty;
    public static string StepLabel { get; private set; } = string.Empty;
    // Items the preset wants that weren't in the inventory.
    public static string Problem { get; private set; } = string.Empty;
    // When the apply finished, so the menu can keep saying what fell short after the bar has gone.
    public static double FinishedAt { get; private set; }
    /// <summary>
    /// Fraction of steps done, counting the running step by how much of its wait has passed. With
    /// 10 steps, step index 3 running and half its wait gone: (3 + 0.5) / 10 = 0.35.
    /// </summary>
    public static float Progress
    {
        get
        {
            if (_total == 0 || _ran < 0) { return 0f; }
            // Also moves inside a step that's still waiting.
            var inStep = _ranWait <= 0
                ? 1.0
                : Math.Min(1.0, (Time.realtimeSinceStartupAsDouble - _ranAt) / _ranWait);
            return Mathf.Clamp01((float)((_ran + inStep) / _total));
        }
    }

    public static LoadoutStore.Loadout Capture(string name)
    {
        var loadout = new LoadoutStore.Loadout
        {
            Name = name,
            Spells = ReadSpells(),
            Passives = ReadPassives(),
        };
        foreach (var (type, guid) in ReadGear())
        {
            // Empty slots stay out.
            if (guid != 0) { loadout.Gear[type.ToString()] = guid; }
        }
        // Class and shift spell are recorded only when the class progress is known; otherwise
        // ClassId stays 0 and ShiftSpell stays -1.
        if (BloodcraftStats.ProgressKnown)
        {
            loadout.ClassId = BloodcraftStats.ClassId;
            loadout.ShiftSpell = BloodcraftStats.ShiftSpell;
        }
        if (Settings.Diagnostics) { GameInspector.DumpCharacter($"Loadout '{name}'"); }
        Core.Diag($"Loadout '{name}' recorded: " +
            $"gear [{string.Join(", ", loadout.Gear.Select(g => $"{g.Key} {PrefabNames.Pretty(g.Value)}"))}], " +
            $"spells [{string.Join(", ", loadout.Spells.Select(s => $"{s.Key} {PrefabNames.Pretty(s.Value)}"))}], " +
            $"passives [{string.Join(", ", loadout.Passives.Select(PrefabNames.Pretty))}], " +
            $"class {loadout.ClassId}, shift {loadout.ShiftSpell}.");
        return loadout;
    }

    /// <summary>What a loadout's made of, for the list - its weapon and its age are what tell two presets apart.</summary>
    public static string Describe(LoadoutStore.Loadout loadout)
    {
        var parts = new List<string>();
        // ShiftSpell is stored zero-based and shown one-based, so 0 reads as "shift 1".
        if (loadout.ClassId > 0) { parts.Add(BloodcraftStats.ClassLabel(loadout.ClassId) + (loadout.ShiftSpell >= 0 ? $" (shift {loadout.ShiftSpell + 1})" : string.Empty)); }
        if (loadout.Gear.TryGetValue("Weapon", out var weapon)) { parts.Add(PrefabNames.Pretty(weapon)); }
        parts.Add($"{loadout.Gear.Count} gear");
        parts.Add($"{loadout.Spells.Count} spells");
        parts.Add($"{loadout.Passives.Count} passives");
        return string.Join("  ·  ", parts);
    }

    /// <summary>Queues the loadout's pieces; <see cref="Tick"/> carries them out.</summary>
    public static void Apply(LoadoutStore.Loadout loadout)
    {
        // Starting a new apply throws away whatever an earlier one still had queued.
        _steps.Clear();
        _missing.Clear();
        _nextStepAt = 0;
        _ran = -1;
        ApplyingName = loadout.Name;
        Problem = string.Empty;
        // Class first.
        if (loadout.ClassId > 0 && BloodcraftStats.ProgressKnown && BloodcraftStats.ClassId != loadout.ClassId)
        {
            // ClassId is one-based into ClassNames. A character with no class (0) gets the set
            // command, one with a class the change command.
            var className = BloodcraftStats.ClassNames[loadout.ClassId - 1];
            Command(BloodcraftStats.ClassId == 0 ? $".class s {className}" : $".class c {className}", $"Changing class to {BloodcraftStats.ClassLabel(loadout.ClassId)}");
        }
        foreach (var slot in GearSlots)
        {
            if (loadout.Gear.TryGetValue(slot.ToString(), out var guid) && guid != 0)
            {
                _steps.Enqueue((() => EquipGear(slot, guid), StepSeconds, $"Equipping {GearLabel(slot)}"));
            }
        }
        foreach (var (slot, key) in SpellSlots)
        {
            if (loadout.Spells.TryGetValue(key, out var guid) && guid != 0)
            {
                _steps.Enqueue((() => SetSpell(key, guid), StepSeconds, "Setting spells"));
            }
        }
        // Passives occupy five slots in a fixed order, so the whole set goes: clear what's there,
        // equip what's wanted. Only when it's actually different - redoing a loadout you're
        // already in shouldn't knock the passives off.
        if (!ReadPassives().OrderBy(g => g).SequenceEqual(loadout.Passives.OrderBy(g => g)))
        {
            for (var i = 0; i < PassiveSlots; i++)
            {
                var slot = i;
                _steps.Enqueue((() => GameEvents.UnequipPassive(slot), StepSeconds, "Clearing passives"));
            }
            for (var i = 0; i < loadout.Passives.Count && i < PassiveSlots; i++)
            {
                var slot = i;
                var guid = loadout.Passives[i];
                _steps.Enqueue((() => GameEvents.EquipPassive(new PrefabGUID(guid), slot), StepSeconds, "Equipping passives"));
            }
        }
        if (loadout.ShiftSpell >= 0)
        {
            var shift = loadout.ShiftSpell;
            // Checked when the step runs rather than when it's queued, since the class change
            // above may have altered the shift spell by then. The command takes the slot
            // one-based.
            _steps.Enqueue((() => { if (BloodcraftStats.ShiftSpell != shift) { ChatCommandSender.TrySend($".class csp {shift + 1}"); } }, CommandSeconds, "Setting shift spell"));
        }
        // Always the last step, so the missing list is complete when it's turned into Problem.
        _steps.Enqueue((() =>
        {
            Problem = _missing.Count == 0
                ? string.Empty
                : "Not in your inventory: " + string.Join(", ", _missing) + ".";
            FinishedAt = Time.realtimeSinceStartupAsDouble;
        }, 0, "Done"));
        // _total is never 0 after Apply, because the final step is always queued, so Peek can't
        // fail on an empty queue.
        _total = _steps.Count;
        StepLabel = _steps.Peek().Label;
    }

    // What a slot is, for the progress label.
    private static string GearLabel(EquipmentType type) => type switch
    {
        EquipmentType.MagicSource => "amulet",
        EquipmentType.Headgear => "head",
        EquipmentType.Footgear => "boots",
        _ => type.ToString().ToLowerInvariant(),
    };

    /// <summary>Drives the queue - called every frame, but acts at most once per step.</summary>
    public static void Tick()
    {
        if (_steps.Count == 0) { return; }
        var now = Time.realtimeSinceStartupAsDouble;
        // Only one step per call, and only once the previous step's wait is over.
        if (now < _nextStepAt) { return; }
        var (step, wait, label) = _steps.Dequeue();
        _nextStepAt = now + wait;
        _ran++;
        _ranAt = now;
        _ranWait = wait;
        StepLabel = label;
        // A failing step is logged and skipped; the queue carries on with the next one.
        try { step(); }
        catch (Exception ex) { Core.Log.LogWarning($"Loadout step failed: {ex.Message}");  }
    }

    public static void OnWorldTeardown()
    {
        _steps.Clear();
        _missing.Clear();
        _total = 0;
        _ran = -1;
        Problem = string.Empty;
        FinishedAt = 0;
    }

    // Queues a chat command, with the longer wait chat needs.
    private static void Command(string command, string label)
    {
        _steps.Enqueue((() => ChatCommandSender.TrySend(command), CommandSeconds, label));
    }

    // Equips one piece from the inventory, unless it's already on.
    private static void EquipGear(EquipmentType type, int guid)
    {
        var equipped = ReadGear();
        // Already wearing it: nothing to do, and it isn't reported missing.
        if (equipped.TryGetValue(type, out var current) && current == guid) { return; }
        if (!TryFindInInventory(guid, out var inventorySlot))
        {
            // Named once the apply is done.
            _missing.Add(PrefabNames.Pretty(guid));
            return;
        }
        // Equips by inventory slot index; the slot comes from the first matching stack found.
        GameEvents.EquipItem(inventorySlot);
        Core.Diag($"Loadout: equip {PrefabNames.Pretty(guid)} ({type}) from inventory slot {inventorySlot}.");
    }

    // Gear by slot rather than just an array so what's wanted and what's there can be compared.
    private static Dictionary<EquipmentType, int> ReadGear()
    {
        var gear = new Dictionary<EquipmentType, int>();
        var character = Core.LocalCharacter;
        if (!character.Exists() || !character.Has<Equipment>()) { return gear; }
        var equipment = character.Read<Equipment>();
        gear[EquipmentType.Headgear] = ItemGuid(equipment.ArmorHeadgearSlot);
        gear[EquipmentType.Chest] = ItemGuid(equipment.ArmorChestSlot);
        gear[EquipmentType.Weapon] = ItemGuid(equipment.WeaponSlot);
        gear[EquipmentType.MagicSource] = ItemGuid(equipment.GrimoireSlot);
        gear[EquipmentType.Footgear] = ItemGuid(equipment.ArmorFootgearSlot);
        gear[EquipmentType.Legs] = ItemGuid(equipment.ArmorLegsSlot);
        gear[EquipmentType.Cloak] = ItemGuid(equipment.CloakSlot);
        gear[EquipmentType.Gloves] = ItemGuid(equipment.ArmorGlovesSlot);
        gear[EquipmentType.Bag] = ItemGuid(equipment.BagSlot);
        return gear;
    }

    private static void SetSpell(string slotKey, int guid)
    {
        var current = ReadSpells();
        if (current.TryGetValue(slotKey, out var existing) && existing == guid) { return; }
        // The second argument is true for SpellSlot1 and Ultimate, false only for SpellSlot2.
        GameEvents.ActivateVBloodAbility(new PrefabGUID(guid), slotKey != "SpellSlot2");
        Core.Diag($"Loadout: spell {PrefabNames.Pretty(guid)} -> {slotKey}.");
    }

    // The ability group in each spell slot, by slot key.
    private static Dictionary<string, int> ReadSpells()
    {
        var spells = new Dictionary<string, int>();
        var character = Core.LocalCharacter;
        if (!character.Exists() || !character.Has<AbilityGroupSlotBuffer>()) { return spells; }
        var buffer = Core.EntityManager.GetBuffer<AbilityGroupSlotBuffer>(character, true);
        for (var i = 0; i < buffer.Length; i++)
        {
            var entry = buffer[i];
            if (!entry.GroupSlotEntity.TryGetSyncedEntity(out var entity) || !entity.Exists() || !entity.Has<AbilityGroupSlot>()) { continue; }
            var slot = entity.Read<AbilityGroupSlot>();
            // Slot ids that aren't in SpellSlots give a null key and are skipped, along with empty
            // groups.
            var key = SpellSlots.FirstOrDefault(s => s.slot == slot.SlotId).key;
            var guid = slot.GroupGuid._Value.GuidHash;
            if (key != null && guid != 0) { spells[key] = guid; }
        }
        return spells;
    }

    public static int ItemGuid(EquipmentSlot slot)
    {
        // An empty slot or an unresolved entity reads as 0, which Capture leaves out and Apply
        // skips.
        if (!slot.SlotEntity.TryGetSyncedEntity(out var entity) || !entity.Exists() || !entity.Has<PrefabGUID>()) { return 0; }
        return entity.Read<PrefabGUID>().GuidHash;
    }

    // From the character, or the user if the character holds none.
    private static List<int> ReadPassives()
    {
        var passives = new List<int>();
        var holder = new[] { Core.LocalCharacter, Core.LocalUser }
            .FirstOrDefault(e => e.Exists() && e.Has<ActivePassivesBuffer>());
        // Neither the character nor the user holds the buffer: the default Entity.Null is left and
        // the list comes back empty.
        if (holder == Entity.Null) { return passives; }
        var buffer = Core.EntityManager.GetBuffer<ActivePassivesBuffer>(holder, true);
        for (var i = 0; i < buffer.Length; i++)
        {
            var guid = buffer[i].PrefabGuid.GuidHash;
            if (guid == 0) { continue; }
            // Unnamed ones count; named ones only when they're spell passives.
            if (!PrefabNames.TryGet(guid, out var name) || name.Contains("SpellPassive", StringComparison.OrdinalIgnoreCase)) { passives.Add(guid); }
        }
        return passives;
    }

    // Which inventory slot holds the item.
    private static bool TryFindInInventory(int guid, out int slot)
    {
        slot = -1;
        if (!TryGetInventory(out var inventory)) { return false; }
        var buffer = Core.EntityManager.GetBuffer<InventoryBuffer>(inventory, true);
        for (var i = 0; i < buffer.Length; i++)
        {
            var item = buffer[i];
            // Returns the first slot holding this item, so with duplicates the lowest index is
            // used.
            if (item.ItemType.GuidHash == guid)
            {
                slot = i;
                return true;
            }
        }
        return false;
    }

    // The character's first inventory that holds items.
    private static bool TryGetInventory(out Entity inventory)
    {
        inventory = Entity.Null;
        var character = Core.LocalCharacter;
        if (!character.Exists() || !character.Has<InventoryInstanceElement>()) { return false; }
        var buffer = Core.EntityManager.GetBuffer<InventoryInstanceElement>(character, true);
        for (var i = 0; i < buffer.Length; i++)
        {
            // Only the first inventory that resolves is searched; items in later ones count as
            // missing.
            if (buffer[i].ExternalInventoryEntity.TryGetSyncedEntity(out var entity) && entity.Exists() && entity.Has<InventoryBuffer>())
            {
                inventory = entity;
                return true;
            }
        }
        return false;
    }
}
