// Stand-in for BepInEx's plug-in base and attributes (mod loader not available here). The host sets
// NextLocation / NextConfigPath before AddComponent<Plugin>(); the plug-in keeps them from then on.
using System;
using System.IO;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Read once by the next plug-in constructed: the DLL path and the .cfg path
        // (null: the plug-in type's assembly file, and BepInEx/config/<GUID>.cfg under the working directory).
        public static string NextLocation;
        public static string NextConfigPath;

        private readonly string location;
        private readonly string configPath;
        private PluginInfo info;
        private ConfigFile config;
        private ManualLogSource logger;

        protected BaseUnityPlugin()
        {
            location = NextLocation;
            configPath = NextConfigPath;
        }

        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                    if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
                    info = new PluginInfo { Metadata = meta, Location = location ?? GetType().Assembly.Location };
                }
                return info;
            }
        }

        public ConfigFile Config
        {
            get
            {
                if (config == null)
                {
                    string path = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Info.Metadata.GUID + ".cfg");
                    config = new ConfigFile(path, true, Info.Metadata);
                }
                return config;
            }
        }

        protected ManualLogSource Logger => logger ?? (logger = new ManualLogSource(Info.Metadata.Name));
    }
}
