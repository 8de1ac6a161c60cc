// Stand-in for BepInEx, the mod loader: only the members the plug-in calls. A plug-in gets a
// working config file at BepInEx/config/<GUID>.cfg under the working folder, and a logger that
// prints to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            Read();
        }

        // The value is the file's when it has one, else the default; the file is then written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key adds another entry here, and both are then
            // written to the file, while BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (read.TryGetValue((section, key), out string text))
            {
                try { entry.SetSerialized(text); } catch (Exception) { /* a bad value keeps the default */ }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again into every bound entry; a value that can't be read throws.
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries)
                if (read.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerialized(text);
        }

        private void Read()
        {
            read = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int at = line.IndexOf('=');
                    read[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but never bound are lost on
        /// the next save; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.SettingType.Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue));
                    lines.Add(e.Key + " = " + ConfigEntryBase.Serialize(e.BoxedValue));
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        internal abstract void SetSerialized(string text);

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => value;

        // Read from the file: the value changes and nothing is written.
        internal override void SetSerialized(string text)
        {
            value = typeof(T) == typeof(string) ? (T)(object)text
                : typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
