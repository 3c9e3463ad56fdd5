/*
 * Copies values from two older standalone config files into the combined config, changing only
 * entries the combined config has already bound. FromOldPlugins runs Copy once per old file with a
 * section/key mapping, and Copy passes each line parsed by Read through that mapping into the
 * config. The old files are left in place, so each call copies their values over the current ones
 * again, and the config is saved only when something was set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace LCVRFixes
{
    // Import of settings from the older separate mods, so nobody has to
    // retype their settings after moving to the combined version.
    internal static class ConfigMigration
    {
        public static void FromOldPlugins(ConfigFile config)
        {
            int copied = 0;
            copied += Copy(config, "landelia.lcvrfixes.cfg", (section, key) => (section, key));
            // Every section of the old shader file maps to "Shaders", so Enabled under any section
            // becomes Shaders.Enabled; this file is read second, so it overrides a matching key
            // set from the first file.
            copied += Copy(config, "landelia.vrshaderfix.cfg", (section, key) => ("Shaders", key));
            if (copied > 0)
            {
                config.Save();
                Plugin.Log.LogInfo($"Copied {copied} setting(s) from the old LCVRFixes / VRShaderFix configs");
            }
        }

        private static int Copy(ConfigFile config, string oldFile, Func<string, string, (string, string)> map)
        {
            var path = Path.Combine(Paths.ConfigPath, oldFile);
            if (!File.Exists(path))
                return 0;
            int moved = 0;
            try
            {
                // Read is lazy, so file and parse errors surface inside this try; values set
                // before a failure stay set and are still counted.
                foreach (var (section, key, value) in Read(path))
                {
                    var (newSection, newKey) = map(section, key);
                    var definition = new ConfigDefinition(newSection, newKey);
                    if (config.ContainsKey(definition))
                    {
                        config[definition].SetSerializedValue(value);
                        moved++;
                    }
                }
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning($"Couldn't read old settings from {oldFile}: {exc.Message}");
            }
            return moved;
        }

        // Minimal parser for BepInEx cfg files: [Section] headers and key = value lines.
        private static IEnumerable<(string section, string key, string value)> Read(string path)
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                // Lines with no '=' or an empty key are skipped, and the value is everything after
                // the first '='.
                if (equals <= 0)
                    continue;
                yield return (section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }
    }
}
