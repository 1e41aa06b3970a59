/*
 * Keeps named loadouts in memory, loaded lazily from a JSON file named after the local character.
 * Every public read or write first calls EnsureLoaded, which fails until a user with a non-blank
 * character name and a data path exist, so callers then get an empty list, null or nothing done.
 * Put and Delete rewrite the whole file and raise Changed. OnWorldTeardown drops the list and
 * path, so the next access loads the file of whichever character is then active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ProjectM.Network;
using Unity.Entities;

namespace DragUI.Services;

/// <summary>
/// Saved loadouts - one file per character, as <c>loadouts-&lt;name&gt;.json</c> in the server's
/// data folder. Per character because a loadout is what one character wears and casts.
/// </summary>
internal static class LoadoutStore
{
    public sealed class Loadout
    {
        public string Name { get; set; }
        // 0 when Bloodcraft class tracking isn't on - the preset just doesn't carry a class.
        public int ClassId { get; set; }
        // Slot ("Weapon", "SpellSlot1", ...) to item/spell GUID.
        public Dictionary<string, int> Gear { get; set; } = new();
        public Dictionary<string, int> Spells { get; set; } = new();
        public List<int> Passives { get; set; } = new();
        // The class's shift spell. -1 = unknown.
        public int ShiftSpell { get; set; } = -1;
    }

    private static List<Loadout> _loadouts;
    private static string _path;

    public static event Action Changed;

    public static IReadOnlyList<Loadout> Loadouts => EnsureLoaded() ? _loadouts : Array.Empty<Loadout>();

    public static Loadout Find(string name) => EnsureLoaded()
        ? _loadouts.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
        : null;

    public static void Put(Loadout loadout)
    {
        if (!EnsureLoaded()) { return; }
        // Names match case-insensitively, so saving "tank" replaces an existing "Tank" in its
        // place instead of adding a second entry.
        var index = _loadouts.FindIndex(l => string.Equals(l.Name, loadout.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) { _loadouts[index] = loadout; } else { _loadouts.Add(loadout); }
        Save();
        Changed?.Invoke();
    }

    public static void Delete(string name)
    {
        if (!EnsureLoaded()) { return; }
        // Nothing removed means no write and no Changed event.
        if (_loadouts.RemoveAll(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)) == 0) { return; }
        Save();
        Changed?.Invoke();
    }

    private static bool EnsureLoaded()
    {
        if (_loadouts != null) { return true; }
        var local = Core.LocalUser;
        if (local == Entity.Null || !local.Has<User>()) { return false; }
        var name = local.Read<User>().CharacterName.Value;
        if (string.IsNullOrWhiteSpace(name)) { return false; }
        // Characters not allowed in file names become underscores, e.g. "A/B" gives
        // "loadouts-A_B.json".
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        if (!ServerData.TryGetPath($"loadouts-{safe}.json", out _path)) { return false; }
        // Set before reading, so a missing or unreadable file still counts as loaded, as an empty
        // list.
        _loadouts = new List<Loadout>();
        try
        {
            if (File.Exists(_path))
            {
                _loadouts = JsonSerializer.Deserialize<List<Loadout>>(File.ReadAllText(_path)) ?? new List<Loadout>();
            }
        }
        catch (Exception ex) { Core.Log.LogWarning($"Couldn't read {_path}: {ex.Message}"); }
        // Raised on the first load as well, so listeners see the list once it exists.
        Changed?.Invoke();
        return true;
    }

    private static void Save()
    {
        try
        {
            // The data folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_loadouts, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Core.Log.LogWarning($"Couldn't save {_path}: {ex.Message}"); }
    }

    /// <summary>A character switch is a different player and therefore a different file.</summary>
    public static void OnWorldTeardown()
    {
        // Null makes the next EnsureLoaded read the file again.
        _loadouts = null;
        _path = null;
    }
}
