// Stand-in for the BepInEx 5 mod loader (BepInEx.dll), which hosts the plugin in the game: the plugin attribute
// and base class, its paths, log sources and config files, with only the members that the plugin and the
// Fair AI stand-in call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, while BepInEx keeps it on the attribute as
        /// its Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    // The game's folder is the current directory.
    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string CachePath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "cache");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes each entry straight to the console, whereas BepInEx hands log events to
        /// its registered listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string _path;
        // Bound entries by section and key, in the order they were bound.
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        // The values the file held when last read, by section and key.
        Dictionary<(string, string), string> _fileValues;

        public ConfigFile(string configPath)
        {
            _path = configPath;
            _fileValues = Read();
        }

        /// <summary>
        /// This stub raises it with EventArgs.Empty, while BepInEx passes SettingChangedEventArgs
        /// that name the changed entry.
        /// </summary>
        public event EventHandler? SettingChanged;
        public event EventHandler? ConfigReloaded;

        public int Count => _entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_fileValues.TryGetValue((section, key), out var text)) entry.SetSerialized(text);
            _entries.Add((section, key), entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _fileValues = Read();
            foreach (var e in _entries.Values)
                if (_fileValues.TryGetValue((e.Section, e.Key), out var text)) e.SetSerialized(text);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(_path)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using var w = new StreamWriter(_path);
            foreach (var section in _entries.Values.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var e in section) w.WriteLine($"\n# {e.Description}\n{e.Key} = {e.Serialized}");
                w.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section = "", Key = "", Description = "";
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file; Section = section; Key = key; Description = description; _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Every set saves the file and raises SettingChanged, even when the value is
            // unchanged; BepInEx returns early when the new value equals the current one.
            set { _value = value; _file.OnSettingChanged(); }
        }

        // bool, int, float and string values, written and read in the invariant culture.
        internal override string Serialized =>
            _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
        internal override void SetSerialized(string text) => _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}
