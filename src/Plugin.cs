using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

namespace DragUI;

[BepInPlugin("beldelix.DragUI", "DragUI", "1.7.0")]
internal class Plugin : BasePlugin
{
    private Harmony _harmony;

    internal static Plugin Instance { get; private set; }
    internal static BepInEx.Logging.ManualLogSource LogInstance => Instance.Log;

    internal static string DataDirectory => Path.Combine(Paths.ConfigPath, "DragUI");

    public override void Load()
    {
        Instance = this;

        // DragUI is purely a client-side HUD overlay; nothing here has any effect on
        // the dedicated server, so don't waste the server's memory on it.
        if (Application.productName == "VRisingServer")
        {
            // Returns before Instance is used further, so on the server no settings, patches or
            // ticker are ever set up.
            Log.LogInfo("DragUI is a client mod; not loading on the server.");
            return;
        }

        // Has to run before Settings.Initialize, so the copied config is the one the typed
        // bindings read.
        MigrateFromVBloodHunter();
        Settings.Initialize(Config);
        Services.BossAlarm.Load();

        // Patches are applied only after settings and alarms have loaded, so patched code never
        // sees them uninitialised.
        _harmony = new Harmony("beldelix.DragUI");
        _harmony.PatchAll(typeof(Plugin).Assembly);

        Services.Ticker.Start();
        Log.LogInfo("DragUI[1.7.0] loaded; waiting for the client world.");
    }

    /// <summary>One-time carry-over of settings/data from the VBloodHunter ancestor, so the mod's
    /// rename doesn't reset a user's tuning. A no-op once DragUI's own files exist.</summary>
    private void MigrateFromVBloodHunter()
    {
        try
        {
            // Settings: copy the ancestor's file into place before the typed Settings binding reads ours.
            var oldCfg = Path.Combine(Paths.ConfigPath, "beldelix.VBloodHunter.cfg");
            // Copies only when no DragUI config exists, so an existing DragUI file is never
            // overwritten.
            if (File.Exists(oldCfg) && !File.Exists(Config.ConfigFilePath))
            {
                File.Copy(oldCfg, Config.ConfigFilePath);
                // Config was already opened at its own path, so it is reloaded to pick up the
                // copied contents.
                Config.Reload();
                Log.LogInfo("Settings carried over from VBloodHunter.");
            }
            // Data folder.
            var oldData = Path.Combine(Paths.ConfigPath, "VBloodHunter");
            if (Directory.Exists(oldData) && !Directory.Exists(DataDirectory))
            {
                // A move rather than a copy, so on later starts the old folder is gone and this
                // step does nothing.
                Directory.Move(oldData, DataDirectory);
                Log.LogInfo("Data folder carried over from VBloodHunter.");
            }
        }
        catch (Exception ex)
        {
            // A failed carry-over is logged and startup goes on with defaults.
            Log.LogWarning($"Couldn't carry over VBloodHunter's settings/data: {ex.Message}");
        }
    }

    public override bool Unload()
    {
        // Patches are removed first so no patched hook runs against services that are being
        // stopped.
        _harmony?.UnpatchAll(_harmony.Id);
        _harmony = null;
        Services.Ticker.Stop();
        Services.AlarmSound.Stop();
        UI.UIManager.Destroy();
        // Cleared last so nothing torn down above can reach a stale world.
        Core.Reset();
        return true;
    }
}
