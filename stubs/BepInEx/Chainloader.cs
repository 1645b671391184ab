// Stand-in for the mod loader's chainloader: starts every [BepInPlugin] class of an assembly on its own GameObject.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// What the chainloader keeps for each plug-in it started.
    /// </summary>
    public sealed class LoadedPlugin
    {
        public LoadedPlugin(BepInPlugin metadata, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Instance = instance;
        }

        public BepInPlugin Metadata { get; }

        public BaseUnityPlugin Instance { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private static readonly List<LoadedPlugin> Loaded = new List<LoadedPlugin>();

        /// <summary>
        /// Starts every plug-in class of the assembly, in the assembly's type order.
        /// </summary>
        public static List<BaseUnityPlugin> Start(Assembly assembly)
        {
            List<BaseUnityPlugin> started = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }

                Log.LogMessage("Loading [" + info.Name + " " + info.Version + "]");
                GameObject host = new GameObject(info.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                BaseUnityPlugin plugin = (BaseUnityPlugin)host.AddComponent(type);
                Loaded.Add(new LoadedPlugin(info, plugin));
                started.Add(plugin);
            }

            return started;
        }

        /// <summary>
        /// Destroys every started plug-in's GameObject at once, so each OnDestroy runs.
        /// </summary>
        public static void Unload()
        {
            foreach (LoadedPlugin p in Loaded)
            {
                if (p.Instance)
                {
                    UnityEngine.Object.DestroyImmediate(p.Instance.gameObject);
                }
            }

            Loaded.Clear();
        }
    }
}
