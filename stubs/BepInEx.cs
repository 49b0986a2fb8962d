// Stand-in for the BepInEx loader: the plug-in attribute and base class, its paths, config files
// (BepInEx/config/<plugin id>.cfg with sections and key = value lines), log sources, and the
// UnpatchSelf call of the Harmony that the loader ships.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        private static string configPath;
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get { return configPath ?? Path.Combine(BepInExRootPath, "config"); } set { configPath = value; } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get { return value; }
            // Every set saves the file here, even when the value is unchanged; BepInEx's entry
            // returns early on an equal value and saves only when the file's SaveOnConfigSet is
            // on.
            set
            {
                this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File.Save();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>A config file of sections and key = value lines; the values of keys that are not
    /// bound yet are kept as they were read.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private bool binding;

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written at the first Bind;
        /// BepInEx's ConfigFile writes it at construction when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int at = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entries.Add(entry);
            T value = defaultValue;
            if (read.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            binding = true;
            entry.Value = value;
            binding = false;
            Save();
            return entry;
        }

        internal void Save()
        {
            if (binding) return;
            foreach (ConfigEntryBase e in entries) read[e.Section + "\n" + e.Key] = Text(e.BoxedValue);
            var lines = new List<string>();
            foreach (IGrouping<string, string> section in read.Keys.GroupBy(k => k.Split('\n')[0]))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (string id in section)
                {
                    ConfigEntryBase e = entries.FirstOrDefault(x => x.Section + "\n" + x.Key == id);
                    if (e != null)
                    {
                        lines.Add("## " + e.Description.Description);
                        lines.Add("# Default value: " + Text(e.DefaultValue));
                    }
                    lines.Add(id.Split('\n')[1] + " = " + read[id]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllLines(path, lines);
        }

        private static string Text(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info }

    /// <summary>Writes "[Level:Source] text" to the console and to every listener.</summary>
    public sealed class ManualLogSource
    {
        public static event Action<string> Listeners;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Listeners?.Invoke(line);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
