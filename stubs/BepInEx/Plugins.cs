// Stand-in for BepInEx's paths, plugin attributes and plugin base class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        static Paths() => Assign(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));

        public static string ConfigPath { get; private set; }

        // Stand-in only: points the loader at a BepInEx folder and creates its config folder.
        public static void SetRoot(string bepInExRoot)
        {
            Assign(Path.GetFullPath(bepInExRoot));
            Directory.CreateDirectory(ConfigPath);
        }

        private static void Assign(string root) => ConfigPath = Path.Combine(root, "config");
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
        /// <summary>
        /// Version stays the raw string here, where BepInEx parses it into a System.Version.
        /// </summary>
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

        /// <summary>
        /// Flags has no default here, unlike BepInEx, where it defaults to HardDependency; a
        /// minimum dependency version isn't supported either.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        internal static PluginInfo For(Type type)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
                return null;
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            };
        }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var fresh = PluginInfo.For(GetType())
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
            // The chainloader records the info before adding the plugin; otherwise a new one is made.
            if (!Chainloader.PluginInfos.TryGetValue(fresh.Metadata.GUID, out var info) || info.Instance != null)
                info = fresh;
            info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
