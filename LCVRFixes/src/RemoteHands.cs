using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LCVR.Input;
using LCVR.Networking;
using UnityEngine;

namespace LCVRFixes;

/// <summary>
/// Smooths other players' hands.
///
/// Each rig sample received for a remote VR player becomes a target. The rendered hands,
/// head and fingers then ease toward that target every frame instead of jumping to it.
/// Only the remote avatar's display is affected.
///
/// When the model offset suddenly collapses, the avatar would jump. The gap it leaves is
/// carried instead and shrinks as the player's root moves across it, or fades out after a
/// short time.
/// </summary>
internal static class RemoteHands
{
    private class State
    {
        public bool initialized;
        public Vector3 leftPos, rightPos, leftPosTarget, rightPosTarget;
        public Quaternion leftRot, rightRot, leftRotTarget, rightRotTarget;
        public Quaternion head, headTarget;
        public readonly float[] fingers = new float[10];
        public readonly float[] fingersTarget = new float[10];
        public Vector3 rawOffset;
        public Vector3 pending;
        public Vector3 pendingRoot;
        public float pendingTime;
    }

    /// <summary>
    /// The weak table lets a state go away together with its VRNetPlayer.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VRNetPlayer, State> states =
        new System.Runtime.CompilerServices.ConditionalWeakTable<VRNetPlayer, State>();
    private static FieldInfo leftController, rightController, cameraEulers, modelOffset;

    public static void Apply()
    {
        leftController = AccessTools.Field(typeof(VRNetPlayer), "leftController");
        rightController = AccessTools.Field(typeof(VRNetPlayer), "rightController");
        cameraEulers = AccessTools.Field(typeof(VRNetPlayer), "cameraEulers");
        modelOffset = AccessTools.Field(typeof(VRNetPlayer), "modelOffset");
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(VRNetPlayer), "OnRigDataReceived"),
            postfix: new HarmonyMethod(typeof(RemoteHands), nameof(RigReceivedPostfix)));
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(VRNetPlayer), "Update"),
            prefix: new HarmonyMethod(typeof(RemoteHands), nameof(UpdatePrefix)));
    }

    /// <summary>
    /// Records where the sample wants to be. It does not disturb where the avatar is on its
    /// way to, so the glide survives whatever arrives next.
    /// </summary>
    private static void RigReceivedPostfix(VRNetPlayer __instance)
    {
        try
        {
            // LCVR has already written the new sample onto the transforms, so they are read here
            // as the target.
            var state = states.GetOrCreateValue(__instance);
            var left = (Transform)leftController.GetValue(__instance);
            var right = (Transform)rightController.GetValue(__instance);
            state.leftPosTarget = left.localPosition;
            state.leftRotTarget = left.localRotation;
            state.rightPosTarget = right.localPosition;
            state.rightRotTarget = right.localRotation;
            state.headTarget = Quaternion.Euler((Vector3)cameraEulers.GetValue(__instance));
            ReadFingers(__instance, state.fingersTarget);

            var offset = (Vector3)modelOffset.GetValue(__instance);
            // A collapse means the old offset was over 0.25 m and the new one is under 40% of it.
            // Example: 0.5 m falling to 0.1 m carries a 0.4 m gap. What is left of an earlier gap
            // adds to it, and the start point and timer restart.
            if (state.rawOffset.magnitude > 0.25f && offset.magnitude < state.rawOffset.magnitude * 0.4f)
            {
                // The offset collapsed. Instead of jumping in a single frame, carry the gap
                // and let PendingOffset shrink it.
                state.pending = PendingOffset(__instance, state) + state.rawOffset - offset;
                state.pendingRoot = __instance.transform.localPosition;
                state.pendingTime = Time.time;
            }
            state.rawOffset = offset;

            if (!state.initialized)
            {
                // The first sample has nothing to smooth from. Gliding in from the origin
                // would show both hands on the floor for a moment.
                state.initialized = true;
                state.leftPos = state.leftPosTarget;
                state.leftRot = state.leftRotTarget;
                state.rightPos = state.rightPosTarget;
                state.rightRot = state.rightRotTarget;
                state.head = state.headTarget;
                state.fingersTarget.CopyTo(state.fingers, 0);
                return;
            }

            // The smoothed pose is written back over the raw sample, so the avatar shows no
            // one-frame jump.
            left.localPosition = state.leftPos;
            left.localRotation = state.leftRot;
            right.localPosition = state.rightPos;
            right.localRotation = state.rightRot;
            cameraEulers.SetValue(__instance, state.head.eulerAngles);
            WriteFingers(__instance, state.fingers);
        }
        catch (Exception ex)
        {
            Plugin.ReportOnce("remote hand smoothing (receive)", ex);
        }
    }

    /// <summary>
    /// Runs before VRNetPlayer.Update. The original therefore sees the smoothed values
    /// rather than the raw target.
    /// </summary>
    private static void UpdatePrefix(VRNetPlayer __instance)
    {
        try
        {
            if (!states.TryGetValue(__instance, out var state) || !state.initialized)
            {
                return;
            }
            float dt = Time.deltaTime;
            // Frame-rate independent easing. Example: a setting of 10 at 90 fps gives t ≈ 0.105
            // per frame. Settings below 1 are raised to 1 so the hands never stall.
            float handT = 1f - Mathf.Exp(-Mathf.Max(1f, Plugin.RemoteHandSmoothing.Value) * dt);
            float fingerT = 1f - Mathf.Exp(-Mathf.Max(1f, Plugin.RemoteFingerSmoothing.Value) * dt);

            state.leftPos = Follow(state.leftPos, state.leftPosTarget, handT);
            state.rightPos = Follow(state.rightPos, state.rightPosTarget, handT);
            state.leftRot = Quaternion.Slerp(state.leftRot, state.leftRotTarget, handT);
            state.rightRot = Quaternion.Slerp(state.rightRot, state.rightRotTarget, handT);
            state.head = Quaternion.Slerp(state.head, state.headTarget, handT);
            for (int i = 0; i < state.fingers.Length; i++)
            {
                state.fingers[i] = Mathf.Lerp(state.fingers[i], state.fingersTarget[i], fingerT);
            }

            var left = (Transform)leftController.GetValue(__instance);
            var right = (Transform)rightController.GetValue(__instance);
            left.localPosition = state.leftPos;
            left.localRotation = state.leftRot;
            right.localPosition = state.rightPos;
            right.localRotation = state.rightRot;
            cameraEulers.SetValue(__instance, state.head.eulerAngles);
            WriteFingers(__instance, state.fingers);
            // The raw offset is kept apart from what is written here, so the collapse test always
            // compares samples with samples.
            modelOffset.SetValue(__instance, state.rawOffset + PendingOffset(__instance, state));
        }
        catch (Exception ex)
        {
            Plugin.ReportOnce("remote hand smoothing (update)", ex);
        }
    }

    /// <summary>
    /// Eases toward the target. A jump of more than 1.5m snaps straight to it.
    /// </summary>
    private static Vector3 Follow(Vector3 current, Vector3 target, float t)
    {
        // Jumps above 1.5 m, such as a teleport, snap instead of gliding across the map.
        return (target - current).sqrMagnitude > 1.5f * 1.5f
            ? target
            : Vector3.Lerp(current, target, t);
    }

    /// <summary>
    /// What is left of the carried gap this frame.
    ///
    /// The gap shrinks by how far the player's root has moved in the gap's direction since
    /// the gap opened. After 0.6 seconds it fades out, and after a second it is dropped.
    /// </summary>
    private static Vector3 PendingOffset(VRNetPlayer player, State state)
    {
        // Checking for exactly zero also protects the division below.
        if (state.pending == Vector3.zero)
        {
            return Vector3.zero;
        }
        float age = Time.time - state.pendingTime;
        if (age > 1f)
        {
            state.pending = Vector3.zero;
            return Vector3.zero;
        }
        float magnitude = state.pending.magnitude;
        var direction = state.pending / magnitude;
        // The gap shrinks by two thirds of the root's travel along it. Example: 0.3 m of travel
        // removes 0.2 m.
        float travelled = Vector3.Dot(player.transform.localPosition - state.pendingRoot, direction) / 1.5f;
        var result = state.pending - direction * Mathf.Clamp(travelled, 0f, magnitude);
        if (age > 0.6f)
        {
            // A linear fade from 0.6 s to 1 s. At 0.8 s half of what is left remains.
            result *= Mathf.Clamp01(1f - (age - 0.6f) / 0.4f);
        }
        return result;
    }

    private static void ReadFingers(VRNetPlayer player, float[] into)
    {
        // Slots 0 to 4 are the left hand and 5 to 9 the right, each ordered thumb to pinky.
        Read(player.LeftFingerCurler, into, 0);
        Read(player.RightFingerCurler, into, 5);
    }

    private static void WriteFingers(VRNetPlayer player, float[] from)
    {
        Write(player.LeftFingerCurler, from, 0);
        Write(player.RightFingerCurler, from, 5);
    }

    private static void Read(FingerCurler curler, float[] into, int offset)
    {
        // A missing curler leaves its five slots as they were.
        if (curler == null)
        {
            return;
        }
        into[offset] = curler.thumbFinger.curl;
        into[offset + 1] = curler.indexFinger.curl;
        into[offset + 2] = curler.middleFinger.curl;
        into[offset + 3] = curler.ringFinger.curl;
        into[offset + 4] = curler.pinkyFinger.curl;
    }

    private static void Write(FingerCurler curler, float[] from, int offset)
    {
        if (curler == null)
        {
            return;
        }
        curler.thumbFinger.curl = from[offset];
        curler.indexFinger.curl = from[offset + 1];
        curler.middleFinger.curl = from[offset + 2];
        curler.ringFinger.curl = from[offset + 3];
        curler.pinkyFinger.curl = from[offset + 4];
    }
}
