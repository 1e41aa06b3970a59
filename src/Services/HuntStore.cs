using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DragUI.Data;

namespace DragUI.Services;

/// <summary>
/// The player's "hunt list": the V Blood bosses being hunted. A file in the server data folder,
/// loaded on (re)login, rewritten on every change. Stored as a GUID-hash set.
/// </summary>
internal static class HuntStore
{
    private static readonly HashSet<int> _selected = new();
    private static string? _path;

    /// <summary>Fired after <see cref="Load"/> and after every change.</summary>
    public static event Action? Changed;

    public static int Count => _selected.Count;
    public static bool IsHunted(VBloodInfo info) => _selected.Contains(info.Guid.GuidHash);
    public static IEnumerable<VBloodInfo> Hunted => VBloodCatalog.All.Where(IsHunted);

    public static void SetHunted(VBloodInfo info, bool hunted)
    {
        // Nothing is saved and no event fires when the state is already as requested.
        if (hunted ? !_selected.Add(info.Guid.GuidHash) : !_selected.Remove(info.Guid.GuidHash)) return;
        Save();
        Changed?.Invoke();
    }

    public static void Toggle(VBloodInfo info) => SetHunted(info, !IsHunted(info));

    public static void Clear()
    {
        if (_selected.Count == 0) return;
        _selected.Clear();
        Save();
        Changed?.Invoke();
    }

    public static void Load()
    {
        _selected.Clear();
        // The path is resolved on every load, so a relogin to another server writes to that
        // server's file.
        if (!ServerData.TryGetPath("hunts.txt", out _path))
        {
            Changed?.Invoke();
            return;
        }
        try
        {
            if (File.Exists(_path))
                foreach (string line in File.ReadAllLines(_path))
                    if (int.TryParse(line.Trim(), out int g) && VBloodCatalog.TryGet(g, out _)) _selected.Add(g);
        }
        catch (Exception ex) { Core.Log.LogWarning($"Couldn't read {_path}: {ex.Message}"); }
        // Listeners are notified even when no path resolved or the read failed, so the UI still
        // reflects the cleared list.
        Changed?.Invoke();
    }

    private static void Save()
    {
        if (_path is null) return; // no path resolved yet; nothing meaningful to persist
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, _selected.Select(g => g.ToString()));
        }
        catch (Exception ex) { Core.Log.LogWarning($"Couldn't save {_path}: {ex.Message}"); }
    }

    public static void OnWorldTeardown()
    {
        _selected.Clear();
        // Clearing the path makes any change made before the next Load stay in memory only.
        _path = null;
    }
}
