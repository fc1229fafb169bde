// Stand-in for the BepInEx loader's plug-in API: the plug-in attributes, the paths the game stand-in
// sets, a log source that writes to standard output, and a config file of [Section] and
// "Key = value" lines that is written again on every change.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The arguments are dropped, so no dependency is checked or used to order loading, unlike
        /// the BepInEx loader.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) => _sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Trim('[', ']');
                else if (!text.StartsWith("#") && text.Contains('='))
                    _stored[(section, text.Substring(0, text.IndexOf('=')).Trim())] = text.Substring(text.IndexOf('=') + 1).Trim();
            }
        }

        // The value stored in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, configDescription);
            _entries.Add(entry);
            // A second Bind of the same section and key adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            entry.Value = _stored.TryGetValue((section, key), out string stored)
                ? (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entry;
        }

        internal void Save()
        {
            // Only bound entries are written, so values read from the file under keys that were
            // never bound are lost on the next save; BepInEx writes those orphaned entries back
            // too.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Section).SelectMany(section =>
                new[] { $"[{section.Key}]" }.Concat(section.SelectMany(e => new[]
                {
                    "", $"## {e.Description?.Description}",
                    $"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}"
                })).Append("")));
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description) =>
            (_file, Section, Key, Description) = (file, section, key, description);

        public override object BoxedValue => _value;

        // A set value is kept within the acceptable values and saved at once.
        public T Value
        {
            get => _value;
            set
            {
                // Every set saves, even of an equal value, whereas BepInEx returns early when the
                // clamped value is unchanged and raises SettingChanged, which this entry lacks.
                _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                _file.Save();
            }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
