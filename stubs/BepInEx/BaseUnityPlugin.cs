// Stand-in for the mod loader's plug-in base and attributes: a plug-in is a MonoBehaviour with its own log source.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // Without a BepInPlugin attribute this stub names the log source after the type, while
            // BepInEx throws from this constructor.
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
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
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string guid)
            : this(guid, DependencyFlags.HardDependency)
        {
        }

        public BepInDependency(string guid, string minimumVersion)
            : this(guid, DependencyFlags.HardDependency)
        {
            MinimumVersion = minimumVersion;
        }

        public BepInDependency(string guid, DependencyFlags flags)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }

        public string MinimumVersion { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source; every entry goes to standard output as one line.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogMessage(object data) => Write("Message", data);

        public void LogError(object data) => Write("Error  ", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            // This stub writes each entry straight to standard output; in BepInEx a log source
            // only raises its LogEvent, and registered listeners write it.
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
