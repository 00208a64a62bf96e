/*
 * Stand-in for the BepInEx plug-in loader, for running the plug-in outside the host game: the
 * plug-in base class and attribute, config files read from <Paths.ConfigPath>/<GUID>.cfg, a
 * console logger and the chainloader's plug-in table. Only the members the project calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored in this stub; BepInEx parses it and keeps it as the
        /// plug-in's Version.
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
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // Stand-in only: the host sets the config folder before loading plug-ins.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without the attribute fails here with a null reference on metadata;
            // BepInEx instead throws an error that names the missing attribute.
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: loads plug-in types as the loader does, each on its own object, in the
        // given order; Awake runs as the component is added.
        public static void LoadPlugins(IEnumerable<Type> pluginTypes)
        {
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                BaseUnityPlugin plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                PluginInfos[metadata.GUID] = plugin.Info;
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minimum, maximum;

        /// <summary>
        /// There is no check in this stub that minValue is below maxValue; BepInEx throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            minimum = minValue;
            maximum = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (minimum.CompareTo(value) > 0) return minimum;
            return maximum.CompareTo(value) < 0 ? maximum : value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; internal set; }
        public object BoxedValue { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value
        {
            get { return (T)BoxedValue; }
            // Setting a value in this stub neither raises SettingChanged nor saves the file,
            // unlike BepInEx.
            set { BoxedValue = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value; }
        }
    }

    // Reads "[Section]" headers and "Key = Value" lines; '#' starts a comment line. Keys missing
    // from the file keep their default value.
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call makes a new entry in this stub and nothing is ever written to disk;
            // BepInEx returns the entry already bound to the same section and key, and saves bound
            // entries to the file.
            ConfigEntry<T> entry = new ConfigEntry<T> { Description = configDescription, BoxedValue = defaultValue };
            if (values.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { Debug.LogWarning("Config " + key + " = " + text + " is not a " + typeof(T).Name + "; the default is kept."); }
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
        }
    }
}
