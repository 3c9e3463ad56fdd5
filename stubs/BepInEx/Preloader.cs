// Stand-in for BepInEx's preloader (plain: runs patcher classes; assemblies are read with Mono.Cecil but not rewritten).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Preloader");

        // Stand-in only: the start of the patcher phase.
        public static void Run(IEnumerable<string> patcherAssemblyPaths, string managedFolder)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            foreach (string path in patcherAssemblyPaths)
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(path); }
                catch (Exception e) { Log.LogError($"Couldn't load patcher assembly {path}: {e.Message}"); continue; }

                foreach (Type type in Chainloader.LoadableTypes(assembly))
                {
                    if (!type.IsPublic || !type.IsAbstract || !type.IsSealed)
                        continue;
                    PropertyInfo targets = type.GetProperty("TargetDLLs", flags);
                    MethodInfo patch = type.GetMethod("Patch", flags, null, new[] { typeof(AssemblyDefinition) }, null);
                    if (targets == null || patch == null || !typeof(IEnumerable<string>).IsAssignableFrom(targets.PropertyType))
                        continue;

                    Log.LogInfo($"Loaded patcher [{type.FullName}]");
                    try
                    {
                        // Each patcher here runs Initialize, its patches and Finish before the
                        // next patcher starts, whereas BepInEx 5 initializes every patcher first,
                        // patches, and only then calls Finish on them all.
                        type.GetMethod("Initialize", flags, null, Type.EmptyTypes, null)?.Invoke(null, null);
                        foreach (string name in (IEnumerable<string>)targets.GetValue(null) ?? Array.Empty<string>())
                        {
                            string file = Path.Combine(managedFolder, name);
                            if (!File.Exists(file))
                                continue;
                            using (var definition = AssemblyDefinition.ReadAssembly(file))
                                patch.Invoke(null, new object[] { definition });
                        }
                        type.GetMethod("Finish", flags, null, Type.EmptyTypes, null)?.Invoke(null, null);
                    }
                    catch (Exception e)
                    {
                        if (e is TargetInvocationException && e.InnerException != null)
                            e = e.InnerException;
                        Log.LogError($"Patcher [{type.FullName}] failed: {e}");
                    }
                }
            }
        }
    }
}
