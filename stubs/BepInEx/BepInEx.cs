// Stand-in for BepInEx, the game's plug-in loader: plug-in base class, attribute, logging and
// config file. It renders nothing; log lines go to ManualLogSource.Listeners.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>Folder that holds the plug-in config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
            if (meta != null) Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host adds optional mods here.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        /// <summary>Every line logged by any source; the host prints them.</summary>
        public static event Action<ManualLogSource, LogLevel, object> Listeners;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Listeners?.Invoke(this, level, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped here, unlike BepInEx, which keeps the tags on the
        /// description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal abstract void SetSerialized(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        public T DefaultValue { get; internal set; }
        public ConfigFile ConfigFile { get; internal set; }

        public T Value
        {
            get => _value;
            set
            {
                object clamped = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped)) return;
                _value = (T)clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>
        /// A value that fails to parse is ignored without a word, and SettingChanged is not raised.
        /// BepInEx logs a warning for a value it cannot parse.
        /// </summary>
        internal override void SetSerialized(string text)
        {
            try
            {
                Type t = typeof(T);
                object parsed = t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture);
                _value = (T)(Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(parsed) : parsed);
            }
            catch (Exception) { }
        }
    }

    /// <summary>A plain "[Section]" / "Key = Value" file, read at creation and written on change.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string id = section + "\n" + line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out var entry)) entry.SetSerialized(value);
                else _orphans[id] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.SetSerialized(Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture));
            if (_orphans.TryGetValue(id, out string stored)) { entry.SetSerialized(stored); _orphans.Remove(id); }
            _entries[id] = entry;
            entry.ConfigFile = this;
            Save();
            return entry;
        }

        /// <summary>
        /// When SaveOnConfigSet is false, even an explicit Save writes nothing. In BepInEx that
        /// flag only governs the automatic saves, so a direct Save still writes the file.
        /// </summary>
        public void Save()
        {
            if (!SaveOnConfigSet || string.IsNullOrEmpty(ConfigFilePath)) return;
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            string last = null;
            foreach (var e in _entries.Values)
            {
                if (e.Section != last) { lines.Add(""); lines.Add("[" + e.Section + "]"); last = e.Section; }
                if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("# " + e.Description.Description.Replace("\n", "\n# "));
                lines.Add(e.Key + " = " + Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture));
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
