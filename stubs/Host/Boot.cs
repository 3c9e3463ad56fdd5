// The start: plays BepInEx and the game. Runs the preloader (patcher), loads LCVR, the optional mods and the
// plugin through the chainloader, then starts a round. The Host and the tests boot through here.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using UnityEngine;

namespace Host
{
    public static class Boot
    {
        public const float FrameTime = 1f / 90f;

        public static readonly string[] Plugins = { "LCVR", "TerraMesh", "LethalConfig", "LCVRFixes" };

        public static void Start(string bepInExRoot, int players = 4)
        {
            string dir = AppContext.BaseDirectory;
            Paths.SetRoot(bepInExRoot);
            Preloader.Run(new[] { Path.Combine(dir, "IndexFingerTracking.dll") }, dir);
            Chainloader.Start(Plugins.Select(name => Path.Combine(dir, name + ".dll")));
            GameHost.StartRound(players);
            Engine.Step(FrameTime);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            Boot.Start(Path.GetFullPath(args.Length > 0 ? args[0] : "BepInEx"));
            Engine.Run(10f, Boot.FrameTime);
            return 0;
        }
    }
}
