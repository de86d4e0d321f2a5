// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin with its Config and Logger, a config file kept on
// disk under Paths.ConfigPath, keyboard shortcuts, and the loader step (Chainloader.LoadPlugins) that adds each
// [BepInPlugin] class of an assembly as a component. Written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The root here is the working directory's BepInEx folder and can be set freely; in
        /// BepInEx the preloader fixes its paths from the game's folder.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            // A class without [BepInPlugin] leaves meta null, so this line throws a
            // NullReferenceException, where BepInEx throws an InvalidOperationException naming the
            // type.
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // Not written yet: the file appears with the plug-in's first bound setting.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>The loader's step: each [BepInPlugin] class of the assembly becomes a component of the
        /// manager object, which wakes it (Awake) at once.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type t in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                // A second class with the same GUID is still added and its info replaces the
                // first's entry; BepInEx skips plug-ins whose GUID is already loaded.
                PluginInfos[meta.GUID] = plugin.Info;
                BepInEx.Logging.Logger.CreateLogSource("BepInEx").LogInfo("Loaded " + meta.Name + " " + meta.Version);
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Every line written by any log source, as "[Level: Source] text"; tests read it.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;
        public static ManualLogSource CreateLogSource(string name) { return new ManualLogSource(name); }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Logger.Lines.Add(line);
            if (Logger.Echo) Console.WriteLine(line);
        }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here for characters the file cannot hold, such as '=',
        /// '[' or a line break, which BepInEx rejects with an ArgumentException.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum above the maximum is accepted here; BepInEx throws an ArgumentException when
        /// the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() { return Convert.Write(BoxedValue, SettingType); }
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, where BepInEx logs a warning
            // naming the setting and the value.
            try { BoxedValue = Convert.Read(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        private T Clamp(T v)
        {
            return Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        }
    }

    /// <summary>A plug-in's settings, kept in a text file: "[Section]" headers and "Key = Value" lines, each
    /// entry with its description as "## " comments above it.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        /// <summary>
        /// ownerMetadata is ignored, so Save writes no header naming the owning plug-in as BepInEx
        /// does.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out string stored))
            {
                OrphanedEntries.Remove(def);
                entry.SetSerializedValue(stored);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Only saves: unlike BepInEx, the file has no SettingChanged event of its own to raise.
        /// </summary>
        internal void Changed(ConfigEntryBase entry) { if (SaveOnConfigSet) Save(); }

        /// <summary>Reads the file again: bound entries take the stored values, the rest wait as orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
                SaveOnConfigSet = save;
            }
        }

        /// <summary>
        /// Each entry gets only its description and range lines; BepInEx also writes each setting's
        /// type and default value as comments.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            var all = _entries.Select(e => new { e.Key, Value = e.Value.GetSerializedValue(), Entry = e.Value })
                .Concat(OrphanedEntries.Select(o => new { o.Key, o.Value, Entry = (ConfigEntryBase)null }));
            foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var x in group)
                {
                    if (x.Entry?.Description != null && x.Entry.Description.Description.Length > 0)
                        foreach (string d in x.Entry.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    if (x.Entry?.Description?.AcceptableValues != null) sb.Append(x.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(x.Key.Key).Append(" = ").Append(x.Value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return _entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // Values to and from their text in the file.
    internal static class Convert
    {
        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return value.ToString();
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Other types go through ChangeType, so Unity types such as Vector3 or Color, which
            // BepInEx converts itself, throw here, and Write gives their ToString.
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        private bool ModifiersHeld() { return Modifiers.All(Input.GetKey); }
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }

        public string Serialize() { return MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }
        public override string ToString() { return Serialize(); }

        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            // An unknown key name throws here (caught by SetSerializedValue when read from the
            // file); BepInEx logs an error and returns Empty.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        }
        public override int GetHashCode() { return (int)MainKey; }
    }
}
