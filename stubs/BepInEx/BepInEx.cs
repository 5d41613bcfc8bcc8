// Stand-in for BepInEx 5, the plug-in loader: the plug-in attributes, the plug-in base class and
// its configuration file, BepInEx/config/<guid>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // BepInEx puts this file under its own config folder, not under the working directory
            // as this stub does.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // The values the file held when it was read, by "section.key".
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    _fileValues[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A key bound twice gets a second entry in this stub, while BepInEx hands back the entry
        /// already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (_fileValues.TryGetValue(section + "." + key, out var text))
            {
                try
                {
                    entry.SetFromText(text);
                }
                catch (Exception)
                {
                    // A value that does not parse leaves the default.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// BepInEx sorts sections and keeps file values that no entry binds. This stub writes only
        /// bound entries, in bind order, so unbound values vanish and a section bound at separate
        /// times gets two headers.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            string section = null;
            foreach (var entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    lines.Add("[" + section + "]");
                    lines.Add("");
                }
                lines.Add("## " + entry.Description);
                lines.Add(entry.Key + " = " + entry.ValueText);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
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
        public abstract string ValueText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T defaultValue) : base(section, key, description)
        {
            _file = file;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx also raises a SettingChanged event on each set, which this stub lacks.
                _value = value;
                _file.Save();
            }
        }

        public override string ValueText => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value);

        internal void SetFromText(string text)
        {
            _value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
        }
    }
}
