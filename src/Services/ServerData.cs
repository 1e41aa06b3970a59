using System;
using System.IO;
using System.Linq;
using ProjectM;

namespace DragUI.Services;

/// <summary>
/// DragUI stores server-specific data in a folder per server, named after the server's session id.
/// </summary>
internal static class ServerData
{
    public static string ServerName { get; private set; } = string.Empty;
    public static bool IsSolrotix => ServerName.Contains("Solrotix", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where a server-specific file lives. Null until a world is entered; then moves a file kept beside the config in on first use.</summary>
    public static bool TryGetPath(string fileName, out string path)
    {
        path = null;
        // Asking for a path is what triggers joining, and joining loads every store, so this can
        // run the Load methods again.
        if (!EnsureJoined()) return false;
        path = Path.Combine(_directory, fileName);
        // A legacy file is only moved when the server's own folder has none; an existing file
        // always takes priority.
        AdoptLegacyFile(fileName, path);
        return true;
    }

    /// <summary>Called from the main tick. Joining is otherwise lazy; this resolves it as soon as a world is there.</summary>
    public static void Tick() => EnsureJoined();

    /// <summary>The server's session id (falling back to its address) becomes this folder's name, and its name is written inside so the folder doesn't have to be guessed.</summary>
    private static bool EnsureJoined()
    {
        // Once a directory is set, it is kept until teardown, so the server key is read once per
        // world.
        if (_directory != null) return true;
        if (!Core.InGame) return false;   // not in a world yet - try again later

        string key = ReadServerKey(out string name);
        ServerName = name;
        _directory = Path.Combine(Plugin.DataDirectory, "servers", key);
        Core.Log.LogInfo($"Using the data for server '{name}' ({key}).");

        // The directory has to be set before the loads, since each of them calls TryGetPath.
        WriteServerName(name);
        FamiliarStore.Load();
        FamiliarCatalog.Load();
        HuntStore.Load();
        RespawnMemory.Load();
        return true;
    }

    /// <summary>
    /// A server's <b>session id</b>, or its address when it sends none. When neither can be read, the
    /// server is filed as unknown.
    /// </summary>
    private static string ReadServerKey(out string name)
    {
        name = string.Empty;
        try
        {
            var bootstrap = Core.Client.GetExistingSystemManaged<ClientBootstrapSystem>();
            var hail = bootstrap.HailMessageStruct;
            name = hail.Name.Value;

            // An empty GUID counts as no session id, because otherwise every server that sends
            // none would share one folder.
            if (Guid.TryParse(hail.SessionGuid.ToString(), out Guid sessionId) && sessionId != Guid.Empty)
                return sessionId.ToString();

            // The server sent no session id, so fall back to its address and say so.
            string endpoint = bootstrap._LastConnectData.ConnectAddress.ToString();
            Core.Log.LogWarning($"The server sent no session id; telling it apart by its address ({endpoint}).");

            // Made safe for use as a folder name.
            string folderName = string.Concat(endpoint.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            if (!string.IsNullOrWhiteSpace(folderName)) return folderName;
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't tell which server this is: {e.Message}"); }
        // Every server whose key can't be read ends up sharing this folder.
        return UnknownServer;
    }

    private static void WriteServerName(string name)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(Path.Combine(_directory, "server.txt"), name);
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't save the server's name in {_directory}: {e.Message}"); }
    }

    private const string UnknownServer = "unknown";
    private static string _directory;

    /// <summary>Files kept beside the config are moved into the server's folder the first time that server is seen.</summary>
    private static void AdoptLegacyFile(string fileName, string path)
    {
        string legacyPath = Path.Combine(Plugin.DataDirectory, fileName);
        try
        {
            if (File.Exists(path) || !File.Exists(legacyPath)) return;   // already here, or nothing to adopt
            File.Move(legacyPath, path);
            Core.Log.LogInfo($"Moved {fileName} to this server's data.");
        }
        catch (Exception e) { Core.Log.LogWarning($"Couldn't move {legacyPath} to {path}: {e.Message}"); }
    }

    public static void OnWorldTeardown()
    {
        _directory = null;
        ServerName = string.Empty;

        FamiliarStore.OnWorldTeardown();
        HuntStore.OnWorldTeardown();
        RespawnMemory.OnWorldTeardown();
    }
}
