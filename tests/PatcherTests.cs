/*
 * Tests the finger-tracking patcher in two ways: by booting fresh hosts over prepared config
 * folders, and by stepping the shared world frame by frame with simulated OpenXR hand joints and
 * controller buttons. Boot tests read back the host log and the resulting settings file. Tracking
 * tests run inside Tracking, which zeroes smoothing and swaps in fresh buttons; they then pose
 * joints with Hand and read the left hand's curls after World.Frame. Tests that break the runtime,
 * such as dropping trackers or removing the extension, call RestartVR in finally so later tests
 * find a working hand tracker.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using IndexFingerTracking;
using LCVR.Input;
using LCVR.Managers;
using UnityEngine;
using UnityEngine.XR.OpenXR;
using Xunit;

namespace LCVRFixes.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which these need because they all change
/// the same World, VR session and settings.
/// </summary>
[Collection("World")]
public class PatcherTests
{
    /// <summary>
    /// BootHost always reads this file back after the host runs, so the host must create it when it
    /// is absent.
    /// </summary>
    const string NewFile = "jalviria.lcvrfixes.fingertracking.cfg";
    const string LegacyFile = "landelia.indexfingertracking.cfg";

    [Fact]
    public void LegacySettingsAreCopiedInAndWithTrackingAndPerEyeOffLcvrIsNeverHooked()
    {
        // With no new file, the legacy values are expected to be copied in, and keys the legacy
        // file lacks get defaults such as ThumbCurlAngle 110 and Smoothing 0.5.
        var (log, settings) = BootHost(newCfg: null,
            legacyCfg: "[General]\nEnabled = false\n[Tuning]\nFingerCurlAngle = 180\n",
            pluginCfg: "[Rendering]\nRenderEyesSeparately = false\n");

        Assert.Contains("Enabled = false", settings);
        Assert.Contains("FingerCurlAngle = 180", settings);
        Assert.Contains("ThumbCurlAngle = 110", settings);
        Assert.Contains("Smoothing = 0.5", settings);
        Assert.Contains("Finger tracking disabled by config", log);
        // With tracking off and per-eye rendering off, none of the three hook messages may appear.
        Assert.DoesNotContain("Hooked LCVR", log);
        Assert.DoesNotContain("OpenXR set to one image per eye", log);
        Assert.DoesNotContain("Registered hand tracking OpenXR feature", log);
    }

    [Fact]
    public void ExistingSettingsFileIsNotOverwrittenByLegacyFileAndTrackingOffHooksRenderModeOnly()
    {
        // The existing new file wins: the legacy FingerCurlAngle 180 is ignored and the default
        // 220 stays. No plugin config means per-eye rendering is on, so only the render-mode hook
        // goes in.
        var (log, settings) = BootHost(newCfg: "[General]\nEnabled = false\n",
            legacyCfg: "[General]\nEnabled = true\n[Tuning]\nFingerCurlAngle = 180\n",
            pluginCfg: null);

        Assert.Contains("Enabled = false", settings);
        Assert.Contains("FingerCurlAngle = 220", settings);
        Assert.Contains("Hooked LCVR (render mode only)", log);
        Assert.Contains("OpenXR set to one image per eye", log);
        Assert.DoesNotContain("Registered hand tracking OpenXR feature", log);
    }

    [Fact]
    public void UnparsableRenderEyesSeparatelyFallsBackToPerEyeRendering()
    {
        // An unreadable bool falls back to true, the per-eye default, so the render-mode hook is
        // still installed.
        var (log, _) = BootHost(newCfg: "[General]\nEnabled = false\n", legacyCfg: null,
            pluginCfg: "[Rendering]\nRenderEyesSeparately = maybe\n");

        Assert.Contains("Hooked LCVR (render mode only)", log);
        Assert.Contains("OpenXR set to one image per eye", log);
    }

    [Fact]
    public void StartingVrRendersOneImagePerEye()
    {
        int mark = World.Mark();
        RestartVR();

        Assert.Equal(OpenXRSettings.RenderMode.MultiPass, OpenXRSettings.Instance.renderMode);
        Assert.Contains("OpenXR set to one image per eye", World.LogSince(mark));
    }

    [Fact]
    public void TrackedLeftFingersReplaceButtonCurlsWithSmoothing()
    {
        // Exactly one feature in each list, so restarts in other tests must never register it
        // twice.
        Assert.Single(LCVR.OpenXR.Loader.s_Features.OfType<HandTrackingFeature>());
        Assert.Single(OpenXRSettings.Instance.features.OfType<HandTrackingFeature>());
        Tracking(() =>
        {
            // Grip 1 would fully curl the middle finger from buttons; the 0 expected below shows
            // that tracked joints replace button curls.
            Controllers.Left.Grip = 1f;
            // 110 degrees over the index's three segments against the 220 default angle gives 0.5,
            // and 55 thumb degrees against 110 gives 0.5 too.
            OpenXRRuntime.SetHandJoints(0, Hand(index: 110f, thumb: 55f));
            World.Frame();
            var curler = Left;
            Assert.Equal(0.5f, curler.indexFinger.curl, 3);
            Assert.Equal(0.5f, curler.thumbFinger.curl, 3);
            Assert.Equal(0f, curler.middleFinger.curl, 3);

            // With smoothing 0.5 each frame keeps half the old curl. The index target of 0 from
            // 0.5 gives 0.25 and then 0.125, while the thumb's target is unchanged.
            Smoothing.Value = 0.5f;
            OpenXRRuntime.SetHandJoints(0, Hand(index: 0f, thumb: 55f));
            World.Frame();
            Assert.Equal(0.25f, curler.indexFinger.curl, 3);
            World.Frame();
            Assert.Equal(0.125f, curler.indexFinger.curl, 3);
            Assert.Equal(0.5f, curler.thumbFinger.curl, 3);
        });
    }

    [Fact]
    public void ForcedFistUntrackedHandAndFailedLocateKeepButtonCurls()
    {
        Tracking(() =>
        {
            // Trigger 0.2 and grip 0.3 are the button curls AssertButtonCurls expects whenever
            // tracking does not apply.
            Controllers.Left.Trigger = 0.2f;
            Controllers.Left.Grip = 0.3f;
            OpenXRRuntime.SetHandJoints(0, Hand(index: 110f, thumb: 55f));
            World.Frame();
            Assert.Equal(0.5f, Left.indexFinger.curl, 3);

            // A forced fist overrides tracked joints and curls every finger to 1; it is reset in
            // finally so a failed assertion can't leave later steps fisted.
            Left.forceFist = true;
            try
            {
                World.Frame();
                Assert.Equal(1f, Left.indexFinger.curl, 3);
                Assert.Equal(1f, Left.thumbFinger.curl, 3);
            }
            finally { Left.forceFist = false; }

            // Without joints, hand 0 is untracked, so the curls fall back to trigger and grip.
            OpenXRRuntime.ClearHand(0);
            World.Frame();
            AssertButtonCurls();

            OpenXRRuntime.SetHandJoints(0, Hand(index: 110f, thumb: 55f));
            World.Frame();
            Assert.Equal(0.5f, Left.indexFinger.curl, 3);

            int mark = World.Mark();
            try
            {
                // With the trackers gone, the joint lookup fails each frame; the failure is logged
                // and button curls are kept. RestartVR recreates the trackers.
                OpenXRRuntime.DropHandTrackers();
                World.Frame();
                AssertButtonCurls();
                Assert.Contains("xrLocateHandJointsEXT failed", World.LogSince(mark));
            }
            finally { RestartVR(); }
        });
    }

    [Fact]
    public void RuntimeWithoutHandTrackingKeepsButtonCurlsAndRestartRestoresTracking()
    {
        const string ext = "XR_EXT_hand_tracking";
        Tracking(() =>
        {
            Controllers.Left.Trigger = 0.2f;
            Controllers.Left.Grip = 0.3f;
            OpenXRRuntime.SetHandJoints(0, Hand(index: 110f, thumb: 55f));
            int mark = World.Mark();
            try
            {
                // After the restart, the runtime lacks the extension and cannot track hands.
                OpenXRRuntime.AvailableExtensions.Remove(ext);
                RestartVR();
                AssertButtonCurls();
                Assert.Contains("doesn't offer hand tracking", World.LogSince(mark));
            }
            finally
            {
                // The extension is put back only if it is still missing, so the list never holds a
                // duplicate; the restart then brings tracking back.
                if (!OpenXRRuntime.AvailableExtensions.Contains(ext))
                    OpenXRRuntime.AvailableExtensions.Insert(0, ext);
                RestartVR();
            }

            // The joints set before the restarts are read again, and neither restart may have
            // added a second feature.
            Assert.Equal(0.5f, Left.indexFinger.curl, 3);
            Assert.Single(LCVR.OpenXR.Loader.s_Features.OfType<HandTrackingFeature>());
            Assert.Single(OpenXRSettings.Instance.features.OfType<HandTrackingFeature>());
        });
    }

    static VRFingerCurler Left => VRSession.Instance.LocalPlayer.LeftFingerCurler;

    /// <summary>
    /// This is the patcher's private static field; changing its Value alters smoothing from the
    /// next frame on.
    /// </summary>
    static ConfigEntry<float> Smoothing => (ConfigEntry<float>)typeof(Patcher)
        .GetField("Smoothing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    static void AssertButtonCurls()
    {
        Assert.Equal(0.2f, Left.indexFinger.curl, 3);
        Assert.Equal(0.3f, Left.middleFinger.curl, 3);
        Assert.Equal(0f, Left.thumbFinger.curl, 3);
    }

    // Smoothing 0 and fresh buttons for the body; settings, buttons and the left hand are put back after.
    static void Tracking(System.Action body)
    {
        float smoothing = Smoothing.Value;
        ControllerButtons left = Controllers.Left;
        Controllers.Left = new ControllerButtons();
        try
        {
            Smoothing.Value = 0f;
            body();
        }
        finally
        {
            OpenXRRuntime.ClearHand(0);
            Controllers.Left = left;
            Smoothing.Value = smoothing;
            // This frame applies the restored buttons and cleared hand before the next test reads
            // curls.
            World.Frame();
        }
    }

    static void RestartVR()
    {
        // Each step gets a frame, so the stop and the start are both processed before the caller
        // reads state.
        VRSession.StopVR();
        World.Frame();
        VRSession.StartVR(StartOfRound.Instance);
        World.Frame();
    }

    // 26 joints at rest, with the thumb bent `thumb` degrees over its two segments and the index `index` over its three.
    static Quaternion[] Hand(float index, float thumb)
    {
        var joints = Enumerable.Repeat(Quaternion.identity, OpenXRRuntime.JointCount).ToArray();
        // Each joint holds an absolute rotation, so joint 3 at half and joint 4 at the full angle
        // bend each thumb segment by thumb / 2.
        joints[3] = Quaternion.Euler(thumb / 2f, 0f, 0f);
        joints[4] = Quaternion.Euler(thumb, 0f, 0f);
        for (int i = 1; i <= 3; i++)
            joints[6 + i] = Quaternion.Euler(index * i / 3f, 0f, 0f);
        return joints;
    }

    static (string log, string settings) BootHost(string newCfg, string legacyCfg, string pluginCfg)
    {
        // A fresh root per boot keeps files from earlier boots out; only the configs passed
        // non-null are written.
        string root = World.NewFolder();
        string config = Path.Combine(root, "config");
        if (newCfg != null) File.WriteAllText(Path.Combine(config, NewFile), newCfg);
        if (legacyCfg != null) File.WriteAllText(Path.Combine(config, LegacyFile), legacyCfg);
        if (pluginCfg != null) File.WriteAllText(Path.Combine(config, "jalviria.lcvrfixes.cfg"), pluginCfg);
        string log = World.RunHost(root);
        return (log, File.ReadAllText(Path.Combine(config, NewFile)));
    }
}
