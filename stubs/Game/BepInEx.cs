// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the chainloader that loads the
// game's BepInEx/plugins into the game, the plug-in base class, the config file and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "";
    }

    internal static class Chainloader
    {
        /// <summary>Loads every plug-in in the game's BepInEx/plugins into this game's load context.</summary>
        internal static void Start(string gameFolder)
        {
            string root = Path.Combine(gameFolder, "BepInEx");
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            ManualLogSource log = new("BepInEx");
            GameObject manager = new("BepInEx_Manager");
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly)!;
            // This stub loads only DLLs directly in the plugins folder, in file order, with no
            // dependency checks. BepInEx also searches subfolders and sorts plug-ins by their
            // declared dependencies.
            foreach (string path in Directory.GetFiles(Path.Combine(root, "plugins"), "*.dll"))
                foreach (Type type in context.LoadFromAssemblyPath(path).GetTypes().Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin))))
                    if (type.GetCustomAttribute<BepInPlugin>() is { } info)
                    {
                        log.LogInfo($"Loading [{info.Name} {info.Version}]");
                        manager.AddComponent(type);
                    }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object? value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase
    {
        public override bool IsValid(object? value) => value is T item && acceptableValues.Contains(item);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", acceptableValues);
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public sealed class ConfigEntry<T>(T value)
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx it also raises SettingChanged and, when
        /// SaveOnConfigSet is on, saves the file.
        /// </summary>
        public T Value { get; set; } = value;
    }

    /// <summary>A BepInEx .cfg file: [Section] headers and "Key = Value" lines, each entry with its description above it.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> saved = [];
        private readonly SortedDictionary<string, List<string>> entries = [];

        /// <summary>
        /// saveOnInit is ignored here, and the file is first written by Bind. BepInEx saves at once
        /// when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1];
                else if (!text.StartsWith('#') && text.Split('=', 2) is [string key, string value])
                    saved[(section, key.Trim())] = value.Trim();
            }
        }

        /// <summary>The saved value when the file holds an acceptable one, else the default; the entry is then written back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            T value = defaultValue;
            if (saved.TryGetValue((section, key), out string? text))
            {
                try
                {
                    T read = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                    if (configDescription?.AcceptableValues?.IsValid(read) != false) value = read;
                }
                catch (FormatException) { }
            }
            // Binding a section and key a second time adds another entry and another written block
            // here. BepInEx returns the entry already bound.
            if (!entries.TryGetValue(section, out List<string>? lines)) entries[section] = lines = [];
            lines.Add(string.Join(Environment.NewLine, new[]
            {
                "## " + configDescription?.Description,
                "# Setting type: " + typeof(T).Name,
                "# Default value: " + defaultValue,
                configDescription?.AcceptableValues?.ToDescriptionString(),
                $"{key} = {value}",
            }.Where(line => line != null)));
            File.WriteAllLines(path, entries.Select(entry => $"[{entry.Key}]{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine + Environment.NewLine, entry.Value)}{Environment.NewLine}"));
            return new ConfigEntry<T>(value);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Every level goes through Debug.Log here. BepInEx instead hands the message to its log
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Debug.Log($"[{level}:{sourceName}] {data}");
    }
}
