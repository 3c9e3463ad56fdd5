/*
 * Runs as a BepInEx preloader patcher that loads its own settings and reads one value by hand from
 * a companion plugin's config. It then waits for the target assembly to load and passes it to
 * LcvrHooks.Apply. No assembly is rewritten at patch time, because TargetDLLs is empty and Patch
 * has no body; all changes are Harmony patches applied at runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;

namespace IndexFingerTracking
{
    public static class Patcher
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> FingerCurlAngle;
        internal static ConfigEntry<float> ThumbCurlAngle;
        internal static ConfigEntry<float> Smoothing;
        /// <summary>
        /// Initialize sets this once, and SetRenderMode reads it later when scripts initialize.
        /// </summary>
        internal static bool EyesSeparately;

        public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

        public static void Initialize()
        {
            Log = Logger.CreateLogSource("Jalviria's LCVR Fixes (patcher)");

            // Settings live with the rest of the fixes. Older versions had their own file.
            string configPath = Path.Combine(Paths.ConfigPath, "jalviria.lcvrfixes.fingertracking.cfg");
            string legacyConfig = Path.Combine(Paths.ConfigPath, "landelia.indexfingertracking.cfg");
            // The old file is copied only when the new one is missing, so later edits to the old
            // file are ignored; if the copy fails, the defaults are used.
            if (!File.Exists(configPath) && File.Exists(legacyConfig))
            {
                try { File.Copy(legacyConfig, configPath); }
                catch (Exception e) { Log.LogWarning("Couldn't copy old finger tracking settings: " + e.Message); }
            }

            // Passing true saves on creation, so any missing keys are written out with their
            // defaults.
            ConfigFile config = new ConfigFile(configPath, true);
            Enabled = config.Bind("General", "Enabled", true, "Drive LCVR's fingers from real finger tracking (Valve Index controllers via SteamVR) instead of buttons.");
            FingerCurlAngle = config.Bind("Tuning", "FingerCurlAngle", 220f, "Total joint bend (degrees) that counts as a fully curled finger. Lower = fingers curl sooner.");
            ThumbCurlAngle = config.Bind("Tuning", "ThumbCurlAngle", 110f, "Total joint bend (degrees) that counts as a fully curled thumb.");
            Smoothing = config.Bind("Tuning", "Smoothing", 0.5f, "0 = raw tracking, closer to 1 = smoother but laggier fingers.");

            // This falls back to true when the file, the section or the key is missing or cannot
            // be read.
            EyesSeparately = ReadPluginBool("Rendering", "RenderEyesSeparately", true);

            if (!Enabled.Value)
            {
                Log.LogInfo("Finger tracking disabled by config");
            }

            // With finger tracking and per-eye rendering both off, no hook is installed at all.
            if (!Enabled.Value && !EyesSeparately)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        // Needed before LCVR's scripts initialize, i.e. exactly when we're running.
        private static bool ReadPluginBool(string section, string key, bool fallback)
        {
            // A bracketed line sets the current section, and the first line in that section that
            // starts with the key and contains '=' decides the result. For example,
            // "RenderEyesSeparately = false" under "[Rendering]" yields false, while a value that
            // bool.TryParse rejects yields the fallback.
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "jalviria.lcvrfixes.cfg");
                if (!File.Exists(path))
                {
                    return fallback;
                }

                string current = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (current == section && line.StartsWith(key) && line.Contains("="))
                    {
                        return bool.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), out bool value) ? value : fallback;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't read " + key + " from jalviria.lcvrfixes.cfg: " + e.Message);
            }
            return fallback;
        }

        // Nothing to do at patch-compile time.
        public static void Patch(AssemblyDefinition assembly)
        {
        }

        /// <summary>
        /// This fires for every assembly loaded after Initialize. It unsubscribes on the first
        /// matching name, so the hooks are applied only once. Any error, including a missing
        /// LcvrHooks type, is logged and leaves the fingers button-driven.
        /// </summary>
        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            try
            {
                if (args.LoadedAssembly.GetName().Name != "LCVR")
                {
                    return;
                }

                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
                // LcvrHooks is located by name and invoked through reflection, and passing true
                // makes GetType throw into the catch below if it is absent.
                Type hooks = typeof(Patcher).Assembly.GetType("IndexFingerTracking.LcvrHooks", true);
                hooks.GetMethod("Apply", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .Invoke(null, new object[] { args.LoadedAssembly });
            }
            catch (Exception e)
            {
                Log.LogError("Failed to hook LCVR, finger tracking disabled: " + e);
            }
        }
    }
}
