/*
 * Copies settings from two older config files into the current one and saves it only if at least
 * one value was copied. Copy reads an old file through Read, maps each section and key to a new
 * location and sets only entries the new config already defines. A missing old file adds nothing,
 * and a read error logs a warning while keeping any values already copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace LCVRFixes;

/// <summary>
/// Copies the settings over from VRShaderFix's and LCVRFixes's own config files.
/// </summary>
internal static class ConfigMigration
{
    public static void FromOldPlugins(ConfigFile config)
    {
        int copied = 0;

        copied += Copy(config, "jdoe.lcvrfixes.cfg",
            static (section, key) => (section, key));
        // Every key from this file goes to the "Shaders" section, whatever section it had before.
        copied += Copy(config, "jdoe.vrshaderfix.cfg",
            static (section, key) => ("Shaders", key));

        if (copied > 0)
        {
            config.Save();
            Plugin.Log.LogInfo($"Copied {copied} setting(s) from the old LCVRFixes / VRShaderFix configs");
        }
    }

    static int Copy(ConfigFile config, string oldFile, Func<string, string, (string, string)> map)
    {
        string path = Path.Combine(Paths.ConfigPath, oldFile);

        if (!File.Exists(path))
            return 0;

        int copied = 0;

        try
        {
            foreach (var (section, key, value) in Read(path))
            {
                var (newSection, newKey) = map(section, key);
                var definition = new ConfigDefinition(newSection, newKey);

                if (config.ContainsKey(definition))
                {
                    // Keys the new config doesn't define are skipped.
                    config[definition].SetSerializedValue(value);
                    copied++;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't read old settings from {oldFile}: {e.Message}");
        }

        return copied;
    }

    static IEnumerable<(string Section, string Key, string Value)> Read(string path)
    {
        string section = "";

        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();

            if (line.Length == 0 || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Later keys use this section until the next header. Keys before any header get an
                // empty section.
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }

            int eq = line.IndexOf('=');

            // The line is split at its first '='. For example, "Enabled = true" gives key
            // "Enabled" and value "true". Lines with no '=' or a leading '=' are skipped.
            if (eq > 0)
                yield return (section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
        }
    }
}
