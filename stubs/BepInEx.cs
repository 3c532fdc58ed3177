// Stand-in for BepInEx 6 (IL2CPP build): the [BepInPlugin] attribute, a console log source, the
// config file with bound entries, and BasePlugin, which gives a plugin its log, its config and
// kept components. Plain managed code; the host creates the plugin and calls Load() itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] text" lines to stdout, the level padded to 7 characters.</summary>
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One setting of a config file: its place, its description and its current value
    /// (bool or int).</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigFile Owner;
        internal string Section, Key, Description;
        internal object DefaultValue;

        internal abstract object BoxedValue { get; set; }

        /// <summary>Parses a value as written in the file and sets it; a value that does not parse
        /// is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed = Parse(DefaultValue.GetType(), value);
            if (parsed != null) BoxedValue = parsed;
            else ConfigFile.Logger.LogWarning("Config value of setting \"" + Section + "." + Key
                + "\" could not be parsed and will be ignored: " + value);
        }

        internal static string Text(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Parse(Type type, string text)
        {
            text = (text ?? "").Trim();
            if (type == typeof(bool)) return bool.TryParse(text, out bool b) ? b : null;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after Value changed (sender = this entry); the file is saved first.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                Owner.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object BoxedValue { get { return _value; } set { Value = (T)value; } }

        /// <summary>Sets the value read from the file, without saving or raising SettingChanged.</summary>
        internal void Load(T value) { _value = value; }
    }

    /// <summary>A BepInEx-style .cfg file: [Section], ## description, # Setting type, # Default value,
    /// Key = value. Values the file has but no plugin bound are kept and written back.</summary>
    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Logger = new Logging.ManualLogSource("BepInEx");

        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        internal ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            _path = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The entry bound at section/key; KeyNotFoundException when none is.</summary>
        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                return _entries.FirstOrDefault(e => e.Section == section && e.Key == key)
                    ?? throw new KeyNotFoundException("No setting \"" + key + "\" in section \"" + section + "\" of " + _path);
            }
        }

        /// <summary>An entry with the value the file has for it, else the default; saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Owner = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (_saved.TryGetValue((section, key), out string saved))
            {
                _saved.Remove((section, key));
                object parsed = ConfigEntryBase.Parse(typeof(T), saved);
                if (parsed != null) entry.Load((T)parsed);
                else Logger.LogWarning("Config value of setting \"" + section + "." + key + "\" could not be parsed, the default is used: " + saved);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n')
                  .Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var sections = _entries.Select(e => e.Section).Concat(_saved.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in _entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(entry.Description))
                        foreach (string d in entry.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Text(entry.DefaultValue)).Append('\n');
                    sb.Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Text(entry.BoxedValue)).Append("\n\n");
                }
                foreach (var kept in _saved.Where(o => o.Key.Item1 == section).OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                    sb.Append(kept.Key.Item2).Append(" = ").Append(kept.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path + ".tmp", sb.ToString());
            File.Move(_path + ".tmp", _path, true);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    /// <summary>Base of an IL2CPP plugin: the host constructs it and calls Load().</summary>
    public abstract class BasePlugin
    {
        /// <summary>The config folder is BWPL_CONFIG_DIR, else BepInEx/config under the working directory.</summary>
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            string dir = Environment.GetEnvironmentVariable("BWPL_CONFIG_DIR");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Config = new ConfigFile(Path.Combine(dir, meta.GUID + ".cfg"), meta);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() { return false; }

        /// <summary>Adds T to a new GameObject that survives scene loads.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            var go = new UnityEngine.GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}
