// Stand-in for BepInEx: the plug-in attribute, the base class that hands a plug-in its Info, Logger
// and Config, a console logger, and a config file kept beside the plug-in's DLL as <GUID>.cfg.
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
        /// <summary>
        /// The version argument is dropped here, unlike BepInEx, whose attribute keeps it as
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        // Path of the DLL that was loaded.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            // This stub keeps the config file beside the plugin DLL, unlike BepInEx, which keeps
            // it in its own config folder.
            Config = new ConfigFile(Path.Combine(Path.GetDirectoryName(Info.Location), meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        // Values the file held at start, by [section] and key.
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, ConfigEntryBase Entry)> _bound =
            new List<(string, string, string, ConfigEntryBase)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var known = _bound.FirstOrDefault(b => b.Section == section && b.Key == key);
            if (known.Entry != null)
                return (ConfigEntry<T>)known.Entry;

            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_saved.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _bound.Add((section, key, description, entry));
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in _bound.GroupBy(b => b.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var b in group)
                {
                    lines.Add("");
                    lines.Add("## " + b.Description);
                    lines.Add($"{b.Key} = {Convert.ToString(b.Entry.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
