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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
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
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + (data == null ? "" : data.ToString());
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One setting of a config file: its place, its description and its current value.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType,
            object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>The value as written in the file.</summary>
        public string GetSerializedValue()
        {
            return ConfigValues.Serialize(SettingType, BoxedValue);
        }

        /// <summary>Parses a value as written in the file and sets it; a value that does not parse
        /// is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (!ConfigValues.TryParse(SettingType, value, out parsed))
            {
                ConfigFile.Logger.LogWarning("Config value of setting \"" + Section + "." + Key
                    + "\" could not be parsed and will be ignored: " + value);
                return;
            }
            BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>Raised after Value changed (sender = this entry); the file is saved first.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        /// <summary>Sets the value read from the file, without saving or raising SettingChanged.</summary>
        internal void Load(T value) { _value = value; }
    }

    /// <summary>A BepInEx-style .cfg file: [Section], ## description, # Setting type, # Default value,
    /// Key = value. Values the file has but no plugin bound are kept and written back.</summary>
    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Logger = new Logging.ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly object _ioLock = new object();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry bound at section/key; KeyNotFoundException when none is.</summary>
        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                lock (_ioLock)
                {
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue((section, key), out entry)) return entry;
                }
                throw new KeyNotFoundException("No setting \"" + key + "\" in section \"" + section + "\" of " + ConfigFilePath);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrEmpty(section)) throw new ArgumentException("Section is empty", nameof(section));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key is empty", nameof(key));
            if (!ConfigValues.IsSupported(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");

            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue((section, key), out existing))
                {
                    var typed = existing as ConfigEntry<T>;
                    if (typed == null)
                        throw new ArgumentException("Setting \"" + section + "." + key + "\" is already bound with type " + existing.SettingType);
                    return typed;
                }

                entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                string saved;
                if (_orphans.TryGetValue((section, key), out saved))
                {
                    _orphans.Remove((section, key));
                    object parsed;
                    if (ConfigValues.TryParse(typeof(T), saved, out parsed)) entry.Load((T)parsed);
                    else Logger.LogWarning("Config value of setting \"" + section + "." + key
                        + "\" could not be parsed, the default is used: " + saved);
                }
                _entries[(section, key)] = entry;
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take the saved values (raising SettingChanged
        /// when they differ), others are kept for a later Bind.</summary>
        public void Reload()
        {
            var values = new Dictionary<(string, string), string>();
            lock (_ioLock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }

            foreach (var kv in values)
            {
                ConfigEntryBase entry;
                lock (_ioLock)
                {
                    if (!_entries.TryGetValue(kv.Key, out entry)) { _orphans[kv.Key] = kv.Value; continue; }
                }
                // A changed value is saved and raises SettingChanged, as setting Value does.
                entry.SetSerializedValue(kv.Value);
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name)
                      .Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                    sb.Append('\n');
                }

                var sections = _entries.Keys.Select(k => k.Item1)
                    .Concat(_orphans.Keys.Select(k => k.Item1))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in _entries.Values.Where(e => e.Section == section)
                                 .OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (string d in entry.Description.Replace("\r\n", "\n").Split('\n'))
                                sb.Append("## ").Append(d).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigValues.Serialize(entry.SettingType, entry.DefaultValue)).Append('\n');
                        sb.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Item1 == section)
                                 .OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                        sb.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
                }

                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = ConfigFilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                File.Move(tmp, ConfigFilePath, true);
            }
        }
    }

    /// <summary>Text form of the supported setting types (bool, int, float, string), invariant culture.</summary>
    internal static class ConfigValues
    {
        public static bool IsSupported(Type t)
        {
            return t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string);
        }

        public static string Serialize(Type t, object value)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            return Escape((string)value ?? "");
        }

        public static bool TryParse(Type t, string text, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            if (t == typeof(bool))
            {
                bool b;
                if (!bool.TryParse(text, out b)) return false;
                value = b;
                return true;
            }
            if (t == typeof(int))
            {
                int i;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
                value = i;
                return true;
            }
            if (t == typeof(float))
            {
                float f;
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
                value = f;
                return true;
            }
            if (t == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            return false;
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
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
        /// <summary>Environment variable naming the config folder; unset = BepInEx/config under
        /// the working directory.</summary>
        public const string ConfigDirVariable = "BWPL_CONFIG_DIR";

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute");

            Log = new ManualLogSource(meta.Name);
            string dir = Environment.GetEnvironmentVariable(ConfigDirVariable);
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            Config = new ConfigFile(Path.Combine(dir, meta.GUID + ".cfg"), false, meta);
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
