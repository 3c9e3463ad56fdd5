// Boots the patcher, LCVR and the plugin once per test process exactly as the Host does, and keeps the log.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LCVRFixes.Tests;

public sealed class World
{
    private static readonly StringWriter log = new StringWriter();

    public static string Root { get; private set; }

    public static string Log => log.ToString();

    public World()
    {
        Root = NewFolder();
        // Body grab points is off by default and applies only at Awake; the shared world boots with it on.
        File.WriteAllText(Path.Combine(Root, "config", "jalviria.lcvrfixes.cfg"), "[Interactions]\nBodyGrabPoints = true\n");
        // A test type with an LCVR value-type field (a lambda's closure too) loads LCVR while xunit scans the tests, before
        // the preloader runs, and the patcher then never sees LCVR load.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "LCVR");
        Console.SetOut(TextWriter.Synchronized(log));
        Boot.Start(Root);
    }

    public static string NewFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), "lcvrfixes-" + Guid.NewGuid().ToString("N"), "BepInEx");
        Directory.CreateDirectory(Path.Combine(root, "config"));
        return root;
    }

    public static void Seconds(float seconds) => Engine.Run(seconds, Boot.FrameTime);

    public static void Frame() => Engine.Step(Boot.FrameTime);

    // Log lines written since the mark, so a test sees only what its own steps logged.
    public static int Mark() => log.GetStringBuilder().Length;

    public static string LogSince(int mark) => log.GetStringBuilder().ToString(mark, log.GetStringBuilder().Length - mark);

    // Settings that differ per boot: the Host in its own process on a folder the test prepared.
    public static string RunHost(string root)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{root}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }
}

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<World>
{
}
