/*
 * Stand-in for the mod loader BepInEx (namespaces BepInEx, BepInEx.Configuration and
 * BepInEx.Logging), which cannot run here. A plug-in gets a logger that prints to the console and
 * a config file at BepInEx/config/<GUID>.cfg under the working directory, kept as plain text:
 * "[Section]", "## description" lines and "Key = Value". A value in the file wins over the default;
 * binding a new key, setting a value and Save write the whole file, keeping the entries that were
 * read but not bound in this run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// The version is ignored in this stub; BepInEx keeps it on the attribute as a Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, so no process check is made; BepInEx keeps it and
        /// loads the plug-in only in a matching process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console in this stub, unlike BepInEx, which passes log events to
        /// its listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _read = [];
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = [];

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && split > 0) _read[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase? bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string? text)) entry.Read(text);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in _read.Keys.Union(_entries.Keys).GroupBy(id => id.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                foreach (var id in section.OrderBy(id => id.Key, StringComparer.Ordinal))
                {
                    lines.Add("");
                    if (!_entries.TryGetValue(id, out ConfigEntryBase? entry))
                    {
                        lines.Add($"{id.Key} = {_read[id]}");
                        continue;
                    }
                    // Only the description is written in this stub; BepInEx also writes the
                    // setting type, default value and acceptable range as "#" lines.
                    lines.AddRange(entry.Description.Description.Split('\n').Select(text => "## " + text));
                    lines.Add($"{id.Key} = {entry.Text}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription? description) => Description = description ?? new ConfigDescription("");

        public ConfigDescription Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription? description) : base(description)
        {
            _file = file;
            _value = Hold(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Hold(value);
                _file.Save();
            }
        }

        internal override string Text => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value) ?? "";

        /// <summary>A value that does not convert leaves the default in place.</summary>
        internal void Read(string text)
        {
            try { _value = Hold((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)!); }
            catch (Exception) { }
        }

        private T Hold(T value) => Description.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value!) : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
