// Stand-in for BepInEx.Configuration: a .cfg file of [Section] / Key = Value entries, bound to typed ConfigEntry values.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>
        /// A null description becomes empty here, whereas BepInEx throws ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description) => Description = description ?? string.Empty;

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }

        internal abstract object BoxedValue { get; set; }

        /// <summary>Enums by name, numbers in the invariant culture, booleans as true/false.</summary>
        internal string Serialize() => Serialize(BoxedValue);

        internal static string Serialize(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        /// <summary>Sets the value from the file's text; text that doesn't parse leaves the value alone.</summary>
        internal void SetSerialized(string text)
        {
            if (TryParse(text.Trim(), SettingType, out var value)) BoxedValue = value;
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, ignoreCase: true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => _value = defaultValue;

        /// <summary>Raised when Value changes.</summary>
        public event EventHandler SettingChanged;

        /// <summary>Setting a different value raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // There is no AcceptableValues clamping before the compare, unlike BepInEx, which
                // clamps the value first.
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Saves on every change outside loading; BepInEx saves only while SaveOnConfigSet
                // is true, which is its default.
                ConfigFile.OnEntryChanged();
            }
        }

        internal override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        /// <summary>Every value in the file by (section, key), bound or not, so saving keeps entries bound later.</summary>
        private readonly Dictionary<(string Section, string Key), string> _fileValues = new();
        private readonly List<ConfigEntryBase> _entries = new();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The file's value when the key is there, else the default; the file is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (var existing in _entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var text))
            {
                _loading = true;
                try { entry.SetSerialized(text); }
                finally { _loading = false; }
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again into the bound entries (raising SettingChanged for those that change).</summary>
        public void Reload()
        {
            Read();
            _loading = true;
            try
            {
                foreach (var entry in _entries)
                    if (_fileValues.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerialized(text);
            }
            finally { _loading = false; }
        }

        public void Save()
        {
            foreach (var entry in _entries) _fileValues[(entry.Section, entry.Key)] = entry.Serialize();

            var text = new StringBuilder();
            foreach (var section in _fileValues.Keys.Select(k => k.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    text.Append('\n');
                    if (entry.Description.Description.Length > 0)
                        foreach (var line in entry.Description.Description.Split('\n'))
                            text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultValue)).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(_fileValues[(entry.Section, entry.Key)]).Append('\n');
                }
                foreach (var orphan in _fileValues.Where(kv => kv.Key.Section == section
                             && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Key)))
                {
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                }
                text.Append('\n');
            }

            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnEntryChanged()
        {
            if (!_loading) Save();
        }

        private void Read()
        {
            _fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }
    }
}
