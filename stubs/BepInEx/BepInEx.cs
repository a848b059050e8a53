// Stand-in for the BepInEx mod loader (assembly BepInEx): the plug-in attribute, the plug-in base
// class with its log and settings, and the game's folder. Settings live in memory, and the log
// goes to standard output as the loader's console shows it.
using System;
using System.Collections.Generic;
using System.IO;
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
        /// This stub keeps only Name and drops GUID and Version, while BepInEx's attribute exposes
        /// all three as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The game's folder: the current folder unless the host sets it.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        // Binding a setting again gives the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "/" + key;
            object entry;
            if (!m_entries.TryGetValue(id, out entry))
            {
                entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
                m_entries[id] = entry;
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub ignores the description text; BepInEx keeps it as
        /// ConfigDescription.Description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (m_min.CompareTo(value) > 0) return m_min;
            if (m_max.CompareTo(value) < 0) return m_max;
            return value;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase m_range;
        private T m_value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase range)
        {
            m_range = range;
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        // Clamped into the range, and SettingChanged is raised only when the value changes.
        public T Value
        {
            get { return m_value; }
            set
            {
                T clamped = m_range != null ? (T)m_range.Clamp(value) : value;
                if (Equals(m_value, clamped)) return;
                m_value = clamped;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName)
        {
            m_source = sourceName;
        }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + m_source + "] " + data);
        }
    }
}
