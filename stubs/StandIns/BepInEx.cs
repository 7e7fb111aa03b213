// Stand-in for the BepInEx 6 loader (IL2CPP): the plugin attribute, the config folder, the
// plugin base class, console logging, and a small working config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// Names a plugin class for the loader
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// The loader's folders; the start sets ConfigPath
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// A plugin: the loader creates it, which sets up Log and Config from its attribute, then calls Load
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Warning, Info }

    /// Writes "[Level: Source] text" to the console
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {_source}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    /// A setting's place: its section and key
    public sealed record ConfigDefinition(string Section, string Key);

    /// The settings file: "[Section]" headers, "## description" comments and "key = value" lines
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        /// Values the file holds that nothing has bound; Save writes them back as they are
        private readonly Dictionary<ConfigDefinition, string> _unbound = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is int eq and > 0)
                    _unbound[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// While true, binding and every changed value write the file
        public bool SaveOnConfigSet { get; set; } = true;

        /// The bound entry at this place, as the settings menu finds it
        public ConfigEntryBase this[ConfigDefinition definition] => _entries[definition];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            // The file's value wins over the default and stops being an unbound value.
            T value = _unbound.Remove(definition, out string text) ? (T)ConfigEntryBase.Parse(typeof(T), text) : defaultValue;
            var entry = new ConfigEntry<T>(this, definition, value, description);
            _entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition definition) => _entries.Remove(definition) | _unbound.Remove(definition);

        public void Save()
        {
            var lines = _entries.Values.Select(e => (e.Definition, About: $"## {e.Description}\n", Value: e.GetSerializedValue()))
                .Concat(_unbound.Select(u => (Definition: u.Key, About: "", u.Value)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Definition.Section))
            {
                text.Append($"[{section.Key}]\n");
                foreach (var line in section) text.Append($"\n{line.About}{line.Definition.Key} = {line.Value}\n");
                text.Append('\n');
            }
            File.WriteAllText(_path, text.ToString());
        }
    }

    /// A bound setting, whatever its type
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            var v => v.ToString(),
        };

        public void SetSerializedValue(string value) => BoxedValue = Parse(BoxedValue.GetType(), value);

        internal static object Parse(Type type, string text) =>
            type == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture)
            : type == typeof(bool) ? bool.Parse(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : text;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
            : base(file, definition, description) { _value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
