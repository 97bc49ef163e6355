// Stand-in for BepInEx, the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plugin
// attribute and base class, the config file under BepInEx/config, which users edit for real, and the
// console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx the setter also raises SettingChanged and,
        /// with SaveOnConfigSet on, saves the file. Here a new value reaches the file only when a
        /// later Bind saves.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, Func<object> value)> _bound = new List<(string, string, string, Func<object>)>();

        // Reads the file, if there is one, as "[Section]" headers and "Key = Value" lines.
        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // The value in the file wins over the default; the file is then written with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { Console.WriteLine($"[Warning:BepInEx] {key} = {text} is not a {typeof(T).Name}, using {defaultValue}"); }
            }
            _bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var group in _bound.GroupBy(b => b.section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var b in group)
                    sb.Append("## ").Append(b.description).Append('\n').Append(b.key).Append(" = ").Append(Convert.ToString(b.value(), CultureInfo.InvariantCulture)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        /// <summary>
        /// Log lines go only to the console, unlike BepInEx, which hands them to its log listeners,
        /// including the disk log.
        /// </summary>
        void Write(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
    }
}
