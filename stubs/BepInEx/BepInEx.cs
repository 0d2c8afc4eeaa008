// Stand-in for the BepInEx plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// Config and Logger, and the config file. Loading is the host's part (see the example).
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each line to the console as "[Level  : Source] text".
    /// </summary>
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}: {m_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> m_entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// Returns the entry already bound for that section and key, else a new one holding the
        /// default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (m_entries.TryGetValue((section, key), out object existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
            m_entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }
    }
}
