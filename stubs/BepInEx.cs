/*
 * Stand-in for the BepInEx mod loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging),
 * which cannot be had here. It holds only what the plug-in calls: the plug-in attribute, the base
 * plug-in class with its config file and log source, config entries of bool, float, string and
 * enum values, and a log source that writes to the console. The config file lives at
 * BepInEx/config/<guid>.cfg under the working directory: Bind returns the value the user wrote there
 * and writes every entry back with its description and default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // The config file sits under the working directory here, whereas BepInEx places it
            // under its own config path (Paths.ConfigPath), so starting the program from another
            // directory reads and writes a different file.
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg");
            Config = new ConfigFile(path, true, info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath))
                Read(File.ReadAllLines(configPath));
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase bound in m_entries)
                if (bound.Section == section && bound.Key == key)
                    return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_fileValues.TryGetValue((section, key), out string written))
                entry.SetSerializedValue(written);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Read(string[] lines)
        {
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            var text = new StringBuilder();
            if (m_owner != null)
                text.Append($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}\n## Plugin GUID: {m_owner.GUID}\n");

            // Only bound entries are written, so a value read from disk whose key has not been
            // bound yet drops out of the file at the first save. That includes the save the
            // constructor makes with saveOnInit. The value still waits in m_fileValues for a later
            // Bind. BepInEx instead keeps such orphaned entries and writes them back.
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in m_entries)
                if (!sections.Contains(entry.Section))
                    sections.Add(entry.Section);

            foreach (string section in sections)
            {
                text.Append($"\n[{section}]\n");
                foreach (ConfigEntryBase entry in m_entries)
                {
                    if (entry.Section != section)
                        continue;
                    text.Append($"\n## {entry.Description}\n# Setting type: {entry.SettingType.Name}\n");
                    text.Append($"# Default value: {entry.DefaultText}\n{entry.Key} = {entry.ValueText}\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }

        protected static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private readonly T m_default;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            m_file = file;
            m_default = defaultValue;
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value))
                    return;
                m_value = value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => ToText(m_default);
        internal override string ValueText => ToText(m_value);

        // A value that does not parse as T leaves the default in place.
        internal void SetSerializedValue(string text)
        {
            try
            {
                m_value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// The message goes straight to the console, whereas in BepInEx it goes to the registered
        /// log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}
