// Stand-in for the BepInEx loader, which runs only inside the game: its start (each plug-in class
// added to the manager object), the plug-in base class with its config file and log, and the one
// call of the loader's own Harmony build that the package Lib.Harmony names otherwise.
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path is relative to the working directory, unlike BepInEx's config folder under
            // the game root.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each [BepInPlugin] class of the assembly is added to the manager object, so its Awake runs.
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            // Every [BepInPlugin] class loads, in the order GetTypes gives. The real loader also
            // sorts plug-ins by declared dependencies and skips a repeated GUID.
            return assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    // Settings read from BepInEx/config/<guid>.cfg ("[Section]", "Key = value") and written back,
    // each with its description, as they are bound.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && eq > 0) read[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (read.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or OverflowException) { }
            }
            entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => new[] { "[" + g.Key + "]", "" }
                .Concat(g.SelectMany(e => new[] { "## " + e.Description.Description, e.Key + " = " + e.Text, "" }))));
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Setting Value here neither writes the file nor raises an event. In BepInEx the
            // setter raises SettingChanged and, by default, saves the file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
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

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source,10}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // The loader's Harmony build has UnpatchSelf; Lib.Harmony does the same by id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
