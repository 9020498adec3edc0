// Stand-in for BepInEx: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string Name;

        /// <summary>
        /// Only the name is kept here; BepInEx's attribute also keeps the GUID and version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) => Name = name;
    }

    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        protected readonly ConfigFile Config = new ConfigFile();

        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// Entries live only in memory here, while BepInEx's ConfigFile reads and saves a .cfg
        /// file.
        /// </summary>
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (!entries.TryGetValue((section, key), out object entry))
            {
                entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, description);
            }
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigEntry<T>
    {
        private T value;
        public readonly T DefaultValue;
        public readonly ConfigDescription Description;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            (DefaultValue, Description) = (defaultValue, description);
            Value = defaultValue;
        }

        public T Value
        {
            get => value;
            // No SettingChanged event is raised here, unlike BepInEx, which fires one when a value
            // changes.
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;

        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public readonly string SourceName;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes to the console; BepInEx passes log events to its listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}
