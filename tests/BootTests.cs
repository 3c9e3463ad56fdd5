/*
 * Checks that booting the shared world leaves the expected config files and log. The plugin's
 * config file must contain every listed section, and the finger-tracking patcher's file must
 * contain General and Tuning. The log must show LCVR hooked, the OpenXR hand-tracking feature
 * registered and every default fix applied, with no failures.
 */
using System.IO;
using Xunit;

namespace LCVRFixes.Tests;

/// <summary>
/// Sharing the "World" xUnit collection keeps these tests from running in parallel with the other
/// classes that read the same booted world and its log.
/// </summary>
[Collection("World")]
public class BootTests
{
    [Fact]
    public void BootWritesBothConfigFilesAndAppliesEveryDefaultFix()
    {
        string config = Path.Combine(World.Root, "config");
        string plugin = File.ReadAllText(Path.Combine(config, "jalviria.lcvrfixes.cfg"));
        foreach (string section in new[] { "Rendering", "Wrist inventory", "VR player", "Arms", "Everyone", "Remote hands", "Interactions", "Shaders" })
            Assert.Contains($"[{section}]", plugin);
        string patcher = File.ReadAllText(Path.Combine(config, "jalviria.lcvrfixes.fingertracking.cfg"));
        Assert.Contains("[General]", patcher);
        Assert.Contains("[Tuning]", patcher);

        // These checks read the whole log since boot, so they pass however many tests ran before.
        Assert.Contains("Hooked LCVR", World.Log);
        Assert.Contains("Registered hand tracking OpenXR feature", World.Log);
        foreach (string fix in new[] { "terrain as mesh", "finger hysteresis", "right-hand fingers while holding", "pause menu stranding",
                     "pause render scale", "Cruiser input while paused", "VR announce", "arm reach and wrist correction", "item errors",
                     "player ID mix-up", "stuck lever and gear stick", "muffle fixes", "late-join hands", "smooth remote hands",
                     "pushing players", "being pushed" })
            Assert.Contains("Applied " + fix, World.Log);
        // One "Couldn't apply" line anywhere fails the test, even if every listed fix was also
        // reported as applied.
        Assert.DoesNotContain("Couldn't apply", World.Log);
    }
}
