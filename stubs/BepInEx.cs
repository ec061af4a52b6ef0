// Stand-in for BepInEx, the mod loader: the plugin base class and attributes, the log and the
// settings file (kept in memory; the host sets entries as a settings manager would).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string name = GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name;
            Logger = new ManualLogSource(name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => System.Console.WriteLine($"[{level}: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again replaces the entry here with a new one at its
            // default; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            _entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>Sets the value from its text, as the settings file holds it.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T>(T defaultValue, ConfigDescription description) : ConfigEntryBase
    {
        private T _value = defaultValue;

        public T Value
        {
            get => _value;
            // No SettingChanged event is raised here; BepInEx raises one when the value changes.
            set => _value = description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : value;
        }

        /// <summary>
        /// Text that cannot be converted throws here; BepInEx logs a warning and keeps the old
        /// value.
        /// </summary>
        public override void SetSerializedValue(string value) =>
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => ((T)value).CompareTo(minValue) < 0 ? minValue : ((T)value).CompareTo(maxValue) > 0 ? maxValue : value;
    }
}
