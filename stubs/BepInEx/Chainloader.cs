// Stand-in for BepInEx's chainloader (plain: loads plugin assemblies in dependency order onto one manager object).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Stand-in only: the start of the plugin phase.
        public static void Start(IEnumerable<string> pluginAssemblyPaths)
        {
            // BepInEx's Start takes no arguments and finds plugins in its own plugins folder; here
            // the caller names the assemblies.
            var found = new Dictionary<string, (Type Type, PluginInfo Info)>();
            foreach (string path in pluginAssemblyPaths)
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(path); }
                catch (Exception e) { Log.LogError($"Couldn't load assembly {path}: {e.Message}"); continue; }

                foreach (Type type in LoadableTypes(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                        continue;
                    var info = PluginInfo.For(type);
                    if (info == null)
                        continue;
                    string guid = info.Metadata.GUID;
                    // A duplicate GUID keeps whichever type came first, unlike BepInEx, which
                    // keeps the highest version and skips the rest.
                    if (found.ContainsKey(guid) || PluginInfos.ContainsKey(guid))
                    {
                        Log.LogWarning($"Skipping [{info}] because a plugin with GUID {guid} is already loaded");
                        continue;
                    }
                    found.Add(guid, (type, info));
                }
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            foreach (string guid in Sort(found.ToDictionary(p => p.Key, p => p.Value.Info)))
            {
                var (type, info) = found[guid];
                var missing = info.Dependencies
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    if (e is TargetInvocationException && e.InnerException != null)
                        e = e.InnerException;
                    // The entry stays if the constructor already set Instance; BepInEx removes a
                    // plugin that failed to load from PluginInfos either way.
                    if (info.Instance == null)
                        PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
        }

        // Each plugin after the plugins it depends on (hard or soft) that are being loaded; otherwise by GUID.
        private static List<string> Sort(Dictionary<string, PluginInfo> plugins)
        {
            var waitingOn = plugins.ToDictionary(p => p.Key,
                p => new HashSet<string>(p.Value.Dependencies.Select(d => d.DependencyGUID).Where(g => g != p.Key && plugins.ContainsKey(g))));
            var ready = new SortedSet<string>(waitingOn.Where(p => p.Value.Count == 0).Select(p => p.Key), StringComparer.Ordinal);
            var result = new List<string>();
            while (ready.Count > 0)
            {
                string next = ready.Min;
                ready.Remove(next);
                waitingOn.Remove(next);
                result.Add(next);
                foreach (var p in waitingOn)
                    if (p.Value.Remove(next) && p.Value.Count == 0)
                        ready.Add(p.Key);
            }
            foreach (string guid in waitingOn.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Log.LogError($"Could not load [{plugins[guid]}] because of a circular dependency");
            return result;
        }

        internal static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
