using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DragUI.Services;

/// <summary>
/// The saved familiar list, kept in the per-server data folder: each name
/// with an optional hotkey, most recently summoned first.
/// </summary>
internal static class FamiliarStore
{
	public sealed class Entry
	{
		public string Name;
		public Hotkey Hotkey;
	}

	/// <summary>
	/// Caps both the in-memory list and what Load accepts from the file.
	/// </summary>
	private const int MaxSaved = 40;

	private static readonly List<Entry> _entries = new();

	private static string _path;

	public static IReadOnlyList<Entry> Entries => _entries;

	public static event Action Changed;

	/// Moves the familiar to the top of the list, adding it if it's new
	/// (an existing entry keeps its hotkey).
	public static void Remember(string name)
	{
		int index = IndexOf(name);
		// Already first: nothing moves, so no save or Changed event.
		if (index == 0)
		{
			return;
		}

		// An existing entry is reused so its hotkey survives the move to the top.
		Entry entry = index > 0 ? _entries[index] : new Entry { Name = name, Hotkey = Hotkey.None };
		if (index > 0)
		{
			_entries.RemoveAt(index);
		}

		_entries.Insert(0, entry);
		if (_entries.Count > MaxSaved)
		{
			// Trims from the tail, so the least recently summoned names drop off first.
			_entries.RemoveRange(MaxSaved, _entries.Count - MaxSaved);
		}

		Save();
		Changed?.Invoke();
	}

	public static void Forget(string name)
	{
		int index = IndexOf(name);
		if (index < 0)
		{
			return;
		}

		_entries.RemoveAt(index);
		Save();
		Changed?.Invoke();
	}

	public static void SetHotkey(string name, Hotkey hotkey)
	{
		int index = IndexOf(name);
		if (index < 0)
		{
			return;
		}

		// One key, one familiar: reassigning takes the key from its previous holder.
		if (!hotkey.IsNone)
		{
			// Runs before assigning, so the target entry ends up holding the key even if it
			// already had it.
			foreach (Entry entry in _entries)
			{
				if (entry.Hotkey == hotkey)
				{
					entry.Hotkey = Hotkey.None;
				}
			}
		}

		_entries[index].Hotkey = hotkey;
		Save();
		Changed?.Invoke();
	}

	/// The familiar whose hotkey went down this frame, if any.
	public static bool TryGetPressed(out string name)
	{
		// Earliest entry wins if several keys are down in the same frame; hotkeys are unique, so
		// this only matters for different keys pressed together.
		foreach (Entry entry in _entries)
		{
			if (entry.Hotkey.IsDown())
			{
				name = entry.Name;
				return true;
			}
		}

		name = null;
		return false;
	}

	private static int IndexOf(string name)
	{
		// Case-insensitive, matching how the list treats names as duplicates.
		return _entries.FindIndex(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	public static void Load()
	{
		// Cleared first so a missing path or file leaves an empty list rather than another
		// server's entries.
		_entries.Clear();
		if (!ServerData.TryGetPath("familiars.txt", out _path))
		{
			return;
		}

		try
		{
			if (File.Exists(_path))
			{
				foreach (string line in File.ReadAllLines(_path))
				{
					// File format is one familiar per line, optionally followed by a tab and the
					// hotkey text written by Save.
					string[] parts = line.Split('\t');
					string name = FamiliarService.CleanName(parts[0]);
					// The duplicate guard covers hand-edited files; Remember()
					// already keeps the in-memory list unique.
					if (name.Length > 0 && IndexOf(name) < 0 && _entries.Count < MaxSaved)
					{
						Hotkey hotkey = parts.Length > 1 && Hotkey.TryParse(parts[1], out Hotkey parsed) ? parsed : Hotkey.None;
						// The earlier line keeps a hotkey both lines claim.
						if (!hotkey.IsNone && _entries.Any(entry => entry.Hotkey == hotkey))
						{
							hotkey = Hotkey.None; // hand-edited dupes can't both hold a key
						}

						_entries.Add(new Entry { Name = name, Hotkey = hotkey });
					}
				}
			}
		}
		catch (Exception ex)
		{
			Core.Log.LogWarning($"Couldn't read {_path}: {ex.Message}");
		}

		// Raised even after a read error so listeners see the partial or empty list.
		Changed?.Invoke();
	}

	private static void Save()
	{
		// No path means no server folder was resolved; changes then live only in memory.
		if (_path == null)
		{
			return;
		}

		try
		{
			// Creates the per-server folder on first save; the whole file is rewritten each time.
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			File.WriteAllLines(_path, _entries.Select(e => e.Hotkey.IsNone ? e.Name : $"{e.Name}\t{e.Hotkey}"));
		}
		catch (Exception ex)
		{
			Core.Log.LogWarning($"Couldn't save {_path}: {ex.Message}");
		}
	}

	public static void OnWorldTeardown()
	{
		_entries.Clear();
		_path = null;
	}
}
