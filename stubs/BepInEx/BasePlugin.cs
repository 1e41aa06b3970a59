// Stand-in for BepInEx's plug-in base (BasePlugin), its [BepInPlugin] attribute and Paths.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx's config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Reads the plug-in's [BepInPlugin]: the log is named after it, the config file after its GUID.</summary>
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute.");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}
