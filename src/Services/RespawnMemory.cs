using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DragUI.Data;

namespace DragUI.Services;

/// <summary>
/// Remembers how long each boss's <b>exact</b> respawn measurement was for this server.
///
/// Deliberately stores measurements only, never estimates. A file from an older version, which lacks
/// the expected header, is discarded in favour of the built-in times.
/// <para>
/// `respawn-times.txt` holds a header followed by `&lt;hash&gt;=&lt;seconds&gt;` lines.
/// </para>
/// </summary>
internal static class RespawnMemory
{
    /// <summary>How a boss's saved respawn time was arrived at.</summary>
    public enum Source { Learned, Default, Fallback }

    /// <summary>The respawn time to assume: the learned one, else the data's default, else the configured fallback.</summary>
    public static double EstimateSeconds(VBloodInfo info, out Source source)
    {
        // When learning is turned off, saved measurements are ignored here as well, and the
        // default or fallback is used instead.
        if (Settings.LearnRespawnTimes && _learned.TryGetValue(info.Guid.GuidHash, out var learned))
        {
            source = Source.Learned;
            return learned;
        }
        // A default of zero or less means the data has no time for this boss.
        if (info.DefaultRespawnSeconds > 0) { source = Source.Default; return info.DefaultRespawnSeconds; }
        source = Source.Fallback;
        return Settings.FallbackRespawnSeconds;
    }

    /// <summary>
    /// Save a precise measurement. Ignored when the number is implausible, and when it matches what is
    /// already saved.
    /// </summary>
    public static void RecordExact(VBloodInfo info, double seconds)
    {
        if (!Settings.LearnRespawnTimes) return;   // the player asked not to learn: measurements fall away too
        // Anything under 30 seconds or over 4 hours is discarded.
        if (seconds < 30 || seconds > 4 * 3600) return;
        int hash = info.Guid.GuidHash;
        double rounded = Math.Round(seconds);
        // A new value is only written when it differs from the saved one by 2 seconds or more, for
        // example 600 against a saved 601; this keeps the file from being rewritten on every kill.
        if (_learned.TryGetValue(hash, out double known) && Math.Abs(known - rounded) < 2) return;

        _learned[hash] = rounded;
        string baseline = info.DefaultRespawnSeconds > 0
            ? $" (default {info.DefaultRespawnSeconds}s)" : string.Empty;
        Core.Log.LogInfo($"Measured respawn time for {info.Name}: {rounded:0}s{baseline}.");
        Save();
    }

    public static void Load()
    {
        _learned.Clear();
        // If ServerData has no world yet, _path stays null and Save does nothing.
        if (!ServerData.TryGetPath("respawn-times.txt", out _path)) return;   // not in a world
        try
        {
            if (!File.Exists(_path)) return;
            string[] lines = File.ReadAllLines(_path);
            // Files written under the legacy header are also accepted, since the line format is
            // the same.
            if (lines.Length == 0 || (lines[0] != Header && lines[0] != LegacyHeader))
            {
                File.Delete(_path);
                Core.Log.LogInfo("Discarded respawn times learned by an older version (they could drift); using the built-in times.");
                return;
            }
            foreach (string line in lines.Skip(1))
            {
                // Lines that are malformed or refer to unknown bosses are skipped one at a time,
                // so a single bad line doesn't throw the file away.
                string[] kv = line.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[0].Trim(), out int hash)
                    && double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s)
                    && VBloodCatalog.TryGet(hash, out _))
                    _learned[hash] = s;
            }
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't read {_path}: {e.Message}"); }
    }

    private static void Save()
    {
        if (_path == null) return;   // not in a world
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The header is always written first, so the next Load accepts the file; values are
            // written as whole seconds in the invariant format.
            File.WriteAllLines(_path, _learned
                .Select(kv => $"{kv.Key}={kv.Value.ToString("0", CultureInfo.InvariantCulture)}")
                .Prepend(Header));
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't save {_path}: {e.Message}"); }
    }

    public static void OnWorldTeardown()
    {
        _learned.Clear();
        // Clearing the path also stops a measurement that arrives late from being saved into the
        // previous server's file.
        _path = null;   // never carry one world's exact measurements into another's
    }

    private static readonly Dictionary<int, double> _learned = new();
    private const string Header = "# DragUI respawn times v2 (exact measurements only)";
    private const string LegacyHeader = "# VBloodHunter respawn times v2 (exact measurements only)";
    private static string _path;
}
