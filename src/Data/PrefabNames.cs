/*
 * Maps prefab GUID hashes to names and turns them into display text. The first lookup loads a
 * gzipped tab-separated table from an embedded resource. Pretty prefers the V Blood catalog's
 * name, falls back to "#guid" for unknown hashes, and otherwise cleans the raw name. Every result
 * is cached per guid. If loading fails, it logs a warning and leaves the table empty or partly
 * filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace DragUI.Data;

// Maps a PrefabGUID hash to the game's prefab name, read from a gzipped TSV embedded in
// the assembly.
static class PrefabNames
{
    const string ResourceName = "DragUI.prefab-names.tsv.gz";

    /// <summary>
    /// Stays null until Names is first read. The dictionary Load returns is kept even when empty,
    /// so a failed load is not retried.
    /// </summary>
    static Dictionary<int, string>? _names;

    // Readable names, computed once per guid.
    static readonly Dictionary<int, string> _pretty = new();
    // Type-code tokens that carry no meaning in the underscore-joined raw names.
    static readonly HashSet<string> _noise = new(StringComparer.OrdinalIgnoreCase)
        { "AB", "CHAR", "EquipBuff", "Item", "Buff", "Vampire", "AbilityGroup",
          "Group", "Cast", "Hit", "Projectile", "Trigger", "Object", "Area", "Spawn",
          "Effect", "Shared", "Server", "Base", "Standard" };
    /// <summary>
    /// Zero-width match between a lowercase and an uppercase letter, so Replace splits "BloodBolt"
    /// into "Blood Bolt".
    /// </summary>
    static readonly Regex _camel = new(@"(?<=[a-z])(?=[A-Z])", RegexOptions.Compiled);

    static Dictionary<int, string> Names => _names ??= Load();

    public static bool TryGet(int guid, out string name) => Names.TryGetValue(guid, out name!);

    public static string Pretty(int guid)
    {
        // Fallback text such as "#123" is cached too, so a guid is resolved only once.
        if (_pretty.TryGetValue(guid, out var cached)) return cached;
        string pretty;
        if (VBloodCatalog.TryGet(guid, out var vb))
            pretty = vb.Name;
        else if (!TryGet(guid, out var raw))
            pretty = $"#{guid}";
        else
        {
            // Example: "AB_Vampire_Dracula_BloodBolt" leaves "Dracula" and "BloodBolt", joined and
            // split into "Dracula Blood Bolt". The noise check ignores case.
            var tokens = raw.Split('_', StringSplitOptions.RemoveEmptyEntries);
            var kept = tokens.Where(p => !_noise.Contains(p)).ToList();
            // If every token is noise, as in "Item_Buff", the raw name is kept unchanged.
            pretty = kept.Count == 0 ? raw : _camel.Replace(string.Join(" ", kept), " ");
        }
        _pretty[guid] = pretty;
        return pretty;
    }

    static Dictionary<int, string> Load()
    {
        var names = new Dictionary<int, string>();
        try
        {
            using var stream = typeof(PrefabNames).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                Core.Log.LogWarning($"Prefab name table '{ResourceName}' is missing; names show as numbers.");
                return names;
            }
            using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var tab = line.IndexOf('\t');
                // Requires a non-empty numeric key before the first tab. Other lines are skipped,
                // a repeated guid overwrites the earlier row, and further tabs stay in the name.
                if (tab > 0 && int.TryParse(line.AsSpan(0, tab), out var guid))
                    names[guid] = line[(tab + 1)..];
            }
        }
        catch (Exception ex)
        {
            // Rows read before the failure are kept and returned.
            Core.Log.LogWarning($"Couldn't load the prefab name table: {ex.Message}");
        }
        return names;
    }
}
