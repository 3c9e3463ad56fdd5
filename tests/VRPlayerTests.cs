/*
 * Drives LCVR's local VR player in the shared world through simulated controller values and single
 * World.Frame steps, checking what the plugin adds or changes. Tests cover finger curl latching,
 * the right index following the trigger while holding, the pause menu's scene and render scale,
 * and blocked cruiser input. They also cover eased far reach and left wrist twist, putting the
 * controller back when LCVR's update throws, and the learned arm reach with its periodic saving.
 * Settings are read live from the plugin's "Arms" section, and each test restores input, settings
 * and transforms in finally so later tests see the default player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LCVR.Input;
using LCVR.Managers;
using LCVR.Player;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace LCVRFixes.Tests;

[Collection("World")]
public class VRPlayerTests
{
    /// <summary>
    /// Both properties re-read the singletons on every access, so they follow whatever session and
    /// player are current.
    /// </summary>
    static VRPlayer Player => VRSession.Instance.LocalPlayer;
    static QuickMenuManager Menu => StartOfRound.Instance.localPlayerController.quickMenuManager;

    static ConfigEntry<T> Entry<T>(string key) => (ConfigEntry<T>)Chainloader.PluginInfos["jalviria.lcvrfixes"].Instance
        .Config[new ConfigDefinition("Arms", key)];

    // LCVR's controller objects (its input), kept in private fields.
    static Transform Controller(string side) =>
        ((GameObject)typeof(VRPlayer).GetField(side + "Controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Player)).transform;

    /// <summary>
    /// Passes when actual lies within tolerance of expected on either side; the default tolerance
    /// is 1e-3.
    /// </summary>
    static void Near(float expected, float actual, float tolerance = 1e-3f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

    // One frame per value on the left trigger and grip; the left index curl after each.
    static float[] Feed(params float[] values)
    {
        var curls = new float[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            // Trigger and grip are set to the same value, so the index finger (trigger) and middle
            // finger (grip) see identical input.
            Controllers.Left.Trigger = Controllers.Left.Grip = values[i];
            World.Frame();
            // The curl is read after the frame, so each entry shows the result of that frame's
            // input.
            curls[i] = Player.LeftFingerCurler.indexFinger.curl;
        }
        return curls;
    }

    [Fact]
    public void FingerCurlsStayOnTheirLatchedSideOfTheThreshold()
    {
        try
        {
            Feed(0f);
            // Starting from 0, an input of 0.9 crosses high and is passed through. While high, 0.7
            // is held at 0.76, and 0.6 drops low. While low, 0.8 is held at 0.74, and 0.9 crosses
            // back up.
            Assert.Equal(new[] { 0.9f, 0.8f, 0.76f, 0.6f }, Feed(0.9f, 0.8f, 0.7f, 0.6f));
            Assert.Equal(new[] { 0.7f, 0.74f, 0.9f }, Feed(0.7f, 0.8f, 0.9f));
        }
        finally { Controllers.Reset(); World.Frame(); }
    }

    [Fact]
    public void FingerLatchChangesOnlyBeyondItsBoundsAndCoversIndexAndMiddleOnly()
    {
        try
        {
            Feed(0f);
            // From low: 0.85 is held at 0.74, but 0.86 switches to high. From high: 0.65 is held
            // at 0.76, but 0.64 switches to low. So only input above 0.85 or below 0.65 flips the
            // latch.
            Assert.Equal(new[] { 0.74f, 0.86f, 0.76f, 0.64f, 0.74f }, Feed(0.85f, 0.86f, 0.65f, 0.64f, 0.8f));
            var curler = Player.LeftFingerCurler;
            Assert.Equal(0.74f, curler.middleFinger.curl);
            // Ring and pinky get the raw grip of 0.8 unclamped, which shows the latch applies only
            // to index and middle.
            Assert.Equal(0.8f, curler.ringFinger.curl);
            Assert.Equal(0.8f, curler.pinkyFinger.curl);
        }
        finally { Controllers.Reset(); World.Frame(); }
    }

    [Fact]
    public void RightIndexFollowsTheTriggerInTheSameFrameWhileHolding()
    {
        var player = Player.PlayerController;
        bool wasHolding = player.isHoldingObject;
        try
        {
            player.isHoldingObject = true;
            foreach (float trigger in new[] { 0.2f, 0.5f })
            {
                Controllers.Right.Trigger = trigger;
                World.Frame();
                // An exact match after a single frame shows that the curl is not smoothed over
                // several frames while an object is held.
                Assert.Equal(trigger, Player.RightFingerCurler.indexFinger.curl);
            }
        }
        finally { player.isHoldingObject = wasHolding; Controllers.Reset(); World.Frame(); }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original OpenQuickMenu, which simulates
    /// another patch cancelling the menu.
    /// </summary>
    static bool CancelOpening() => false;

    [Fact]
    public void CancelledPauseMenuDoesNotEnterThePauseSceneButANormalOneDoes()
    {
        var open = AccessTools.Method(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu));
        var harmony = new Harmony("tests.cancelpausemenu");
        try
        {
            harmony.Patch(open, prefix: new HarmonyMethod(typeof(VRPlayerTests), nameof(CancelOpening)));
            Menu.OpenQuickMenu();
            Assert.False(Menu.isMenuOpen);
            // The pause scene must follow the menu actually opening, not the call being made.
            Assert.False(VRSession.Instance.InPauseScene);

            harmony.Unpatch(open, HarmonyPatchType.Prefix, harmony.Id);
            Menu.OpenQuickMenu();
            Assert.True(Menu.isMenuOpen);
            Assert.True(VRSession.Instance.InPauseScene);
        }
        finally { harmony.Unpatch(open, HarmonyPatchType.Prefix, harmony.Id); Menu.CloseQuickMenu(); }
    }

    [Fact]
    public void PauseMenuKeepsLcvrsConfiguredRenderScale()
    {
        // LCVR's camera resolution setting is set to 0.8, and the pause menu must leave the eye
        // texture scale at that value.
        var resolution = LCVR.Plugin.Config.CameraResolution;
        float old = resolution.Value, oldScale = XRSettings.eyeTextureResolutionScale;
        try
        {
            resolution.Value = 0.8f;
            Menu.OpenQuickMenu();
            Assert.True(VRSession.Instance.InPauseScene);
            Assert.Equal(0.8f, XRSettings.eyeTextureResolutionScale);
        }
        finally { Menu.CloseQuickMenu(); resolution.Value = old; XRSettings.eyeTextureResolutionScale = oldScale; }
    }

    [Fact]
    public void CruiserGetsNoDriverInputWhileThePauseMenuOrChatIsOpen()
    {
        var player = StartOfRound.Instance.localPlayerController;
        // This is a bare VehicleController with no car model; only its input fields are read.
        var car = new GameObject("Cruiser").AddComponent<VehicleController>();
        // Runs one frame so the car picks up the game input, then checks that the move vector and
        // both pedals are all either passed through or all zeroed.
        void Expect(bool pressed)
        {
            World.Frame();
            Assert.Equal(pressed ? new Vector2(0f, 1f) : Vector2.zero, car.moveInputVector);
            Assert.Equal(pressed, car.drivePedalPressed);
            Assert.Equal(pressed, car.brakePedalPressed);
        }
        try
        {
            car.localPlayerInControl = true;
            (GameInput.Move, GameInput.Gas, GameInput.Brake) = (new Vector2(0f, 1f), true, true);
            Expect(true);
            Menu.OpenQuickMenu();
            Expect(false);
            Menu.CloseQuickMenu();
            Expect(true);
            player.isTypingChat = true;
            Expect(false);
        }
        finally
        {
            player.isTypingChat = false;
            Menu.CloseQuickMenu();
            (GameInput.Move, GameInput.Gas, GameInput.Brake) = (Vector2.zero, false, false);
            // DestroyImmediate removes the car at once, so no frame runs with a leftover vehicle.
            UnityEngine.Object.DestroyImmediate(car.gameObject);
        }
    }

    [Fact]
    public void FarReachIsEasedIntoTheArmAndTheLeftWristTwists()
    {
        var (left, target, bones) = (Controller("left"), Player.LeftHandVRTarget, Player.Bones);
        var (reach, twist) = (Entry<float>("ArmReach"), Entry<float>("LeftWristTwist"));
        var (oldReach, pos, rot, handOffset) = (reach.Value, left.localPosition, left.localRotation, target.localRotation);
        // The direction (0, -0.6, 0.8) has length 1, because 0.36 + 0.64 = 1, so "dir * d" places
        // the controller exactly d from the shoulder.
        Vector3 shoulder = bones.LeftUpperArm.position, dir = Player.transform.TransformDirection(new Vector3(0f, -0.6f, 0.8f));
        try
        {
            // The model's upper and lower arm together measure about 0.6, the length the easing is
            // tested against.
            Near(0.6f, Vector3.Distance(shoulder, bones.LeftLowerArm.position) + Vector3.Distance(bones.LeftLowerArm.position, bones.LeftHand.position));
            reach.Value = 0.7f;
            left.position = shoulder + dir * 0.56f;
            Vector3 placed = left.localPosition;
            World.Frame();
            // With reach set to 0.7 and the controller 0.56 away, the hand is expected to land
            // 0.501 from the shoulder, on the same line, while the controller's own local position
            // stays unchanged.
            Near(0.501f, Vector3.Distance(bones.LocalLeftUpperArm.position, bones.LocalLeftHand.position));
            Near(0.501f, Vector3.Distance(shoulder, target.position));
            Near(0f, Vector3.Angle(dir, target.position - shoulder), 0.1f);
            Near(0f, Vector3.Distance(bones.LeftHand.position, target.position));
            Assert.Equal(placed, left.localPosition);

            left.position = shoulder + dir * 0.4f;
            World.Frame();
            // At 0.4 the controller is close enough that the target follows it exactly.
            Near(0f, Vector3.Distance(left.position, target.position), 1e-4f);

            twist.Value = 30f;
            left.localRotation = Quaternion.Euler(20f, 40f, 10f);
            target.localRotation = Quaternion.Euler(0f, 0f, 90f); // a hand offset under the controller's pose
            World.Frame();
            // The expected rotation is the controller rotation, then the hand offset, then a 30
            // degree turn about local Y.
            Near(0f, Quaternion.Angle(left.rotation * target.localRotation * Quaternion.Euler(0f, 30f, 0f), target.rotation), 0.1f);
        }
        finally
        {
            (twist.Value, reach.Value) = (0f, oldReach);
            (left.localPosition, left.localRotation, target.localRotation) = (pos, rot, handOffset);
            // One frame applies the restored settings and transforms before the next test.
            World.Frame();
        }
    }

    [Fact]
    public void ControllerIsPutBackWhenLcvrsUpdateThrows()
    {
        var (left, target, reach) = (Controller("left"), Player.LeftHandVRTarget, Entry<float>("ArmReach"));
        var (oldReach, pos, anchor) = (reach.Value, left.localPosition, target.parent);
        try
        {
            reach.Value = 0.7f;
            left.position = Player.Bones.LeftUpperArm.position + Player.transform.forward * 0.56f;
            Vector3 placed = left.localPosition;
            // The existing comment notes that LCVR's Update throws here, and the log check below
            // confirms it.
            target.SetParent(null); // LCVR's Update now throws on the missing anchor
            int mark = World.Mark();
            World.Frame();
            Assert.Contains("NullReferenceException", World.LogSince(mark));
            // Even though LCVR's Update threw, the controller must still sit where the test placed
            // it.
            Assert.Equal(placed, left.localPosition);
        }
        finally
        {
            // The target is reattached without keeping its world pose, and its local position is
            // then zeroed.
            target.SetParent(anchor, false);
            (target.localPosition, reach.Value, left.localPosition) = (Vector3.zero, oldReach, pos);
            World.Frame();
        }
    }

    [Fact]
    public void LearnedReachGrowsSlowlyStopsAtTheCapSavesEvery30SecondsAndIsOnlyLoweredFromTheConfig()
    {
        var (left, right, bones) = (Controller("left"), Controller("right"), Player.Bones);
        var learned = Entry<float>("LearnedArmReach");
        var (oldLearned, leftPos, rightPos) = (learned.Value, left.localPosition, right.localPosition);
        // Each SettingChanged records when and at what value the learned reach was written, which
        // stands in for a save.
        var saves = new List<(float time, float value)>();
        EventHandler saved = (_, _) => saves.Add((Time.unscaledTime, learned.Value));
        // The right controller is a probe: 0.5 from its shoulder it lands at 0.42 + 0.162 * 0.08 / (reach - 0.42).
        float Probe() => Vector3.Distance(Player.RightHandVRTarget.position, bones.RightUpperArm.position);
        // Runs up to count frames and stops early once the condition holds, so a wait can end on
        // the first save.
        void Frames(int count, Func<bool> until = null)
        {
            for (int i = 0; i < count && (until == null || !until()); i++)
                World.Frame();
        }
        try
        {
            // The test requires ArmReach to be 0 so that only the learned reach is in play.
            Assert.Equal(0f, Entry<float>("ArmReach").Value);
            right.position = bones.RightUpperArm.position - Player.transform.up * 0.5f;
            learned.Value = 0.5f;
            learned.Value = 0f; // the learned reach is back at its 0.5 floor
            learned.Value = 0.85f; // higher: not adopted, the arm length 0.6 stays the reach
            World.Frame();
            // With reach 0.6 the probe formula gives 0.42 + 0.01296 / 0.18 = 0.492.
            Near(0.492f, Probe());

            learned.Value = 0f;
            learned.SettingChanged += saved;
            Frames(2710, () => saves.Count > 0);
            // The first save writes the 0.5 floor.
            Assert.Equal(0.5f, Assert.Single(saves).value);

            left.position = bones.LeftUpperArm.position + Player.transform.forward; // 1.0 from the head-based shoulder
            Frames(180);
            // With reach 0.7 the formula gives 0.42 + 0.01296 / 0.28 ≈ 0.4663.
            Near(0.4663f, Probe()); // 0.7 after two seconds
            Frames(450);
            // With reach 0.9 it gives 0.42 + 0.01296 / 0.48 = 0.447.
            Near(0.447f, Probe()); // held at 0.9
            // Growing toward the cap does not trigger a save by itself; saves come only on the
            // periodic timer.
            Assert.Single(saves);
            Frames(2710, () => saves.Count > 1);
            Assert.Equal(2, saves.Count);
            Near(0.9f, saves[1].value, 1e-4f);
            // The second save comes 30 seconds after the first and holds the capped 0.9.
            Assert.InRange(saves[1].time - saves[0].time, 30f, 30.05f);

            left.localPosition = leftPos;
            // Unlike 0.85 earlier, a value below the current learned reach is taken over at once.
            learned.Value = 0.7f; // lower: adopted
            World.Frame();
            Near(0.4663f, Probe());
        }
        finally
        {
            // The handler is removed first, so the restoring writes below are not recorded.
            learned.SettingChanged -= saved;
            (left.localPosition, right.localPosition) = (leftPos, rightPos);
            // The learned reach is set back to 0 before the saved config value is written back.
            learned.Value = 0f;
            learned.Value = oldLearned;
            World.Frame();
        }
    }
}
