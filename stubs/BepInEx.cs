/*
 * Stand-in for the host's BepInEx loader (not the real library): the plug-in base class, its
 * attribute, the config folder, a ConfigFile that reads and writes its .cfg file, the log sources
 * and listeners, and the list of loaded plug-ins. Only the members that src/ calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>Folder of the config files; the host sets it before it creates a plug-in.</summary>
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
    }

    /// <summary>Base of a plug-in: its config file is <c>GUID.cfg</c> in Paths.ConfigPath, its log source its name.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, object> PluginInfos = new Dictionary<string, object>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        internal abstract string Serialized { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T value, string description)
        {
            _file = file; Definition = def; DefaultValue = value; _value = value; Description = description;
        }
        public T Value
        {
            get => _value;
            // This stub stores and saves even when the new value equals the old one, and it raises
            // no change event. BepInEx skips an equal value and raises SettingChanged.
            set { _value = value; if (_file.SaveOnConfigSet) _file.Save(); }
        }
        internal override string Serialized
        {
            get => Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                // A value that fails to convert is dropped silently, and only FormatException is
                // caught here. BepInEx instead logs a warning for any conversion exception.
                try { _value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
        }
    }

    /// <summary>
    /// The .cfg file: "[Section]" lines, "## " description lines and "Key = value" lines. Values
    /// in the file for keys not bound yet are kept and given to the entry when it is bound.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => _entries.Values.Select(e => e.Definition).ToList();

        public ConfigFile(string path) { ConfigFilePath = path; Reload(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (_orphans.Remove((section, key), out var text)) e.Serialized = text;
            _entries[(section, key)] = e;
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out var e)) e.Serialized = value; else _orphans[id] = value;
            }
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.AddRange(e.Description.Split('\n').Select(d => "## " + d));
                    lines.Add("# Default value: " + Convert.ToString(e.DefaultValue, System.Globalization.CultureInfo.InvariantCulture));
                    lines.Add(e.Definition.Key + " = " + e.Serialized);
                    lines.Add("");
                }
            }
            foreach (var o in _orphans) lines.Add("[" + o.Key.Item1 + "]\n" + o.Key.Item2 + " = " + o.Value + "\n");
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels, numbered 0 to 2. BepInEx's LogLevel is a flags enum that also has Fatal,
    /// Error, Message and others, with different numeric values.
    /// </summary>
    public enum LogLevel { Debug, Info, Warning }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level + ": " + Source + "] " + Data;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Every log line of every source goes to each listener.</summary>
    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        internal static void Log(ManualLogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source.SourceName);
            ILogListener[] all;
            lock (Listeners) all = Listeners.ToArray();
            foreach (var l in all) l.LogEvent(source, args);
        }
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogDebug(object data) => Logger.Log(this, LogLevel.Debug, data);
        public void LogInfo(object data) => Logger.Log(this, LogLevel.Info, data);
        public void LogWarning(object data) => Logger.Log(this, LogLevel.Warning, data);
    }
}
