// Stand-in for the mod loader (BepInEx): plug-in attributes, the plug-in base class, its logger, and the loader that starts plug-ins.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            // The file lies in a config folder under the working directory, not in BepInEx's own
            // config folder.
            Config = new ConfigFile(Path.Combine("config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// Loads each [BepInPlugin] class onto a game object of its own, a plug-in only once everything it depends on is
    /// loaded; a plug-in whose dependency never loads is skipped.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, BaseUnityPlugin> Plugins { get; } = new Dictionary<string, BaseUnityPlugin>();

        public static void LoadPlugins(params Assembly[] assemblies)
        {
            List<Type> waiting = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                waiting.AddRange(Array.FindAll(assembly.GetTypes(), type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null));
            }
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (Type type in waiting.ToArray())
                {
                    if (type.GetCustomAttributes<BepInDependency>().All(dependency => Plugins.ContainsKey(dependency.DependencyGUID)))
                    {
                        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>()!;
                        // Every plug-in gets its own object named by its GUID, where BepInEx adds
                        // all plug-ins to one shared manager object. Dependencies are checked only
                        // for presence, with no version, soft-dependency or incompatibility rules.
                        GameObject holder = new GameObject(metadata.GUID);
                        UnityEngine.Object.DontDestroyOnLoad(holder);
                        Plugins[metadata.GUID] = (BaseUnityPlugin)holder.AddComponent(type);
                        waiting.Remove(type);
                        progress = true;
                    }
                }
            }
            foreach (Type type in waiting)
            {
                Log.LogWarning("Skipping " + type.GetCustomAttribute<BepInPlugin>()!.Name + ": a dependency is not loaded.");
            }
        }

        /// <summary>Destroys every loaded plug-in's object at once, which runs their OnDestroy.</summary>
        public static void UnloadPlugins()
        {
            // BepInEx itself offers no way to unload plug-ins; here all of them are destroyed
            // together.
            foreach (BaseUnityPlugin plugin in Plugins.Values)
            {
                UnityEngine.Object.Destroy(plugin.gameObject);
            }
            Plugins.Clear();
            Engine.ProcessDestroys();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        /// <summary>
        /// Messages go straight to standard output, not through BepInEx's log listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}
