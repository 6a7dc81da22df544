// Stand-in for the plug-in loader (BepInEx), so that the plug-in runs here: the plug-in attribute,
// the plug-in base class with its logger and config file, and the loading of the plug-in classes
// of an assembly as components of a manager object, as the loader does at game start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working directory.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject _manager;
        private static Assembly _assembly;

        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>Adds every BepInPlugin class of the assembly to a manager object; each gets Awake.</summary>
        public static void Load(Assembly assembly)
        {
            _assembly = assembly;
            _manager = new GameObject("BepInEx_Manager");
            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
            foreach (Type type in types)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                Plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
            }
        }

        /// <summary>Destroys the manager object, so each plug-in gets OnDestroy.</summary>
        public static void Unload()
        {
            if (_manager != null) UnityEngine.Object.Destroy(_manager);
            _manager = null;
            Plugins.Clear();
        }

        /// <summary>Unloads and loads the same assembly again, as a restarted game would.</summary>
        public static void Reload()
        {
            Unload();
            if (_assembly != null) Load(_assembly);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
