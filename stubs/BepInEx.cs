/*
 * Stand-in for BepInEx, the plug-in loader (it can't be had here): the plug-in attribute, its
 * base class with Logger and Config, the plug-ins folder, settings kept in memory and a log that
 * writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        // The plug-ins folder; the caller sets it, as the loader would.
        public static string PluginPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> entradas = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string clave = section + "." + key;
            if (!entradas.TryGetValue(clave, out object e)) entradas[clave] = e = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)e;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Escribir("Info", data);
        public void LogWarning(object data) => Escribir("Warning", data);
        public void LogError(object data) => Escribir("Error", data);
        void Escribir(string nivel, object data) => Console.WriteLine("[" + nivel + ":" + SourceName + "] " + data);
    }
}
