/*
 * Smooths remote VR players by hooking two LCVR methods on each network player. After a rig packet
 * is applied, a postfix stores the received controller poses, head angles and finger curls as
 * targets and puts the previous smoothed values back. Before each Update, a prefix eases the
 * smoothed values toward those targets and writes them into the same fields. When a packet sharply
 * shrinks the body offset, the removed part is kept as a pending offset, which is eased away as
 * the player walks or within one second.
 */
using HarmonyLib;
using LCVR.Networking;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LCVRFixes
{
    // Other VR players' hands, head and fingers usually jump to each new network packet. This smooths
    // them between packets, and counteracts LCVR's handling of the remote player's transform (which
    // treats their roomscale walking as a body turn on your screen and swings them around in an arc).
    internal static class RemoteHands
    {
        /// <summary>
        /// Keyed weakly by the VRNetPlayer, so a player's state is released along with the player
        /// object without explicit cleanup when they leave.
        /// </summary>
        static readonly ConditionalWeakTable<VRNetPlayer, State> states = new ConditionalWeakTable<VRNetPlayer, State>();
        /// <summary>
        /// Looked up by name in Apply, which has to run before either patch can fire.
        /// </summary>
        static FieldInfo leftController, rightController, cameraEulers, modelOffset;

        sealed class State
        {
            /// <summary>
            /// False until the first packet arrives; until then UpdatePrefix leaves the player to
            /// LCVR.
            /// </summary>
            public bool initialized;
            public Vector3 leftPos, rightPos, leftPosTarget, rightPosTarget;
            public Quaternion leftRot, rightRot, leftRotTarget, rightRotTarget;
            public Quaternion head, headTarget;
            /// <summary>
            /// The model offset LCVR wrote from the last packet, without the pending part added.
            /// </summary>
            public Vector3 rawOffset;
            // Body offset that was removed in one step and is now being eased out.
            public Vector3 pending;
            /// <summary>
            /// Player position and time at the moment of the burst; PendingOffset measures the
            /// walked distance and the age from these.
            /// </summary>
            public Vector3 pendingRoot;
            public float pendingTime;
            public readonly float[] fingers = new float[10]; // Left thumb..pinky, then right thumb..pinky
            public readonly float[] fingersTarget = new float[10];
        }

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
        /// Runs as a postfix, so LCVR has already written the new packet into the transforms and
        /// fields that are read here as targets.
        /// </summary>
        static void RigReceivedPostfix(VRNetPlayer __instance)
        {
            try
            {
                var state = states.GetOrCreateValue(__instance);
                var left = (Transform)leftController.GetValue(__instance);
                var right = (Transform)rightController.GetValue(__instance);
                state.leftPosTarget = left.localPosition;
                state.leftRotTarget = left.localRotation;
                state.rightPosTarget = right.localPosition;
                state.rightRotTarget = right.localRotation;
                state.headTarget = Quaternion.Euler((Vector3)cameraEulers.GetValue(__instance));

                ReadFingers(__instance, state.fingersTarget);

                var newOffset = (Vector3)modelOffset.GetValue(__instance);
                // For example, if the offset was 0.5 long and the packet brings it to 0.1, then
                // 0.1 < 0.5 × 0.4 = 0.2, so this counts as a burst; a first packet never does,
                // because rawOffset starts at zero.
                if (state.rawOffset.magnitude > 0.25f && newOffset.magnitude < state.rawOffset.magnitude * 0.4f)
                {
                    // A step down of the body offset was just applied in one frame, i.e. a burst: the distance moved since the previous packet.
                    state.pending = PendingOffset(__instance, state) + state.rawOffset - newOffset;
                    state.pendingRoot = __instance.transform.position;
                    state.pendingTime = Time.time;
                }
                state.rawOffset = newOffset;

                // On the first packet the smoothed values start at the targets, and returning
                // before the write-back leaves LCVR's values exactly as received.
                if (!state.initialized)
                {
                    state.initialized = true;
                    state.leftPos = state.leftPosTarget;
                    state.leftRot = state.leftRotTarget;
                    state.rightPos = state.rightPosTarget;
                    state.rightRot = state.rightRotTarget;
                    state.head = state.headTarget;
                    state.fingersTarget.CopyTo(state.fingers, 0);
                    return;
                }

                // Put the smoothed values back so the new packet doesn't show as a jump.
                left.localPosition = state.leftPos;
                left.localRotation = state.leftRot;
                right.localPosition = state.rightPos;
                right.localRotation = state.rightRot;
                // The head is kept as a quaternion and converted back to Euler angles for LCVR's
                // field.
                cameraEulers.SetValue(__instance, state.head.eulerAngles);
                WriteFingers(__instance, state.fingers);
            }
            catch (Exception ex)
            {
                Plugin.ReportOnce("remote hand smoothing (receive)", ex);
            }
        }

        static void UpdatePrefix(VRNetPlayer __instance)
        {
            try
            {
                // Players with no state yet, or not yet initialized, are left entirely to LCVR's
                // own Update.
                if (!states.TryGetValue(__instance, out var state) || !state.initialized) return;

                float dt = Time.deltaTime;
                // Exponential easing makes the result independent of frame rate; for example, at
                // rate 18 and 90 fps, dt ≈ 0.0111, so posT = 1 − e^−0.2 ≈ 0.18 of the remaining
                // gap per frame.
                float posT = 1f - Mathf.Exp(-Mathf.Max(1f, Plugin.RemoteHandSmoothing.Value) * dt);
                float fingerT = 1f - Mathf.Exp(-Mathf.Max(1f, Plugin.RemoteFingerSmoothing.Value) * dt);

                state.leftPos = Follow(state.leftPos, state.leftPosTarget, posT);
                state.rightPos = Follow(state.rightPos, state.rightPosTarget, posT);
                // Rotations are slerped as quaternions, so a head turn from 359° to 1° takes the
                // short way; unlike positions, they have no snap for large jumps.
                state.leftRot = Quaternion.Slerp(state.leftRot, state.leftRotTarget, posT);
                state.rightRot = Quaternion.Slerp(state.rightRot, state.rightRotTarget, posT);
                state.head = Quaternion.Slerp(state.head, state.headTarget, posT);
                for (int i = 0; i < state.fingers.Length; i++)
                    state.fingers[i] = Mathf.Lerp(state.fingers[i], state.fingersTarget[i], fingerT);

                var left = (Transform)leftController.GetValue(__instance);
                var right = (Transform)rightController.GetValue(__instance);
                left.localPosition = state.leftPos;
                left.localRotation = state.leftRot;
                right.localPosition = state.rightPos;
                right.localRotation = state.rightRot;
                cameraEulers.SetValue(__instance, state.head.eulerAngles);
                WriteFingers(__instance, state.fingers);

                // Adding the pending offset keeps the body displaced by the part of the burst not
                // yet walked, and because this is a prefix, LCVR's Update then runs with that
                // value.
                modelOffset.SetValue(__instance, state.rawOffset + PendingOffset(__instance, state));
            }
            catch (Exception ex)
            {
                Plugin.ReportOnce("remote hand smoothing (update)", ex);
            }
        }

        static Vector3 Follow(Vector3 current, Vector3 target, float t)
        {
            // Teleport-sized jumps aren't walking; follow them directly instead of lerping across the gap.
            return (target - current).sqrMagnitude > 1.5f * 1.5f ? target : Vector3.Lerp(current, target, t);
        }

        static Vector3 PendingOffset(VRNetPlayer player, State state)
        {
            if (state.pending == Vector3.zero) return Vector3.zero;

            float age = Time.time - state.pendingTime;
            // After one second any leftover pending offset is dropped, and the field is cleared so
            // later calls return at once.
            if (age > 1f)
            {
                state.pending = Vector3.zero;
                return Vector3.zero;
            }

            float distance = state.pending.magnitude;
            var dir = state.pending / distance;
            // How far they've walked since the burst was received (capped at the burst size) along the
            // direction the burst moved them.
            float walked = Mathf.Clamp(Vector3.Dot(player.transform.position - state.pendingRoot, dir), 0f, distance);
            var offset = state.pending - dir * walked;

            // Fade out whatever is left over the last part of the second.
            if (age > 0.6f) offset *= Mathf.Clamp01((1f - age) / 0.4f);
            return offset;
        }

        /// <summary>
        /// Slots 0–4 hold the left hand and slots 5–9 the right, matching the layout of State's
        /// finger arrays.
        /// </summary>
        static void ReadFingers(VRNetPlayer player, float[] into)
        {
            Read(player.LeftFingerCurler, into, 0);
            Read(player.RightFingerCurler, into, 5);
        }

        static void WriteFingers(VRNetPlayer player, float[] from)
        {
            Write(player.LeftFingerCurler, from, 0);
            Write(player.RightFingerCurler, from, 5);
        }

        static void Read(LCVR.Input.FingerCurler curler, float[] into, int offset)
        {
            // A missing curler leaves its five slots unchanged, so in the target array they keep
            // whatever values were read before.
            if (curler == null) return;
            into[offset] = curler.thumbFinger.curl;
            into[offset + 1] = curler.indexFinger.curl;
            into[offset + 2] = curler.middleFinger.curl;
            into[offset + 3] = curler.ringFinger.curl;
            into[offset + 4] = curler.pinkyFinger.curl;
        }

        static void Write(LCVR.Input.FingerCurler curler, float[] from, int offset)
        {
            if (curler == null) return;
            curler.thumbFinger.curl = from[offset];
            curler.indexFinger.curl = from[offset + 1];
            curler.middleFinger.curl = from[offset + 2];
            curler.ringFinger.curl = from[offset + 3];
            curler.pinkyFinger.curl = from[offset + 4];
        }
    }
}
