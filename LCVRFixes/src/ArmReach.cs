/*
 * Temporarily rewrites the poses of the VR controller transforms while LCVR's VRPlayer.Update and
 * RigTracker.LateUpdate run, and puts them back afterwards. Apply must run first: it resolves the
 * private controller fields, seeds the learned reach and installs a prefix and a shared finalizer
 * on each method. Each prefix refreshes the per-player cache of controllers and arm bones, may
 * update the learned reach, and calls Correct. Correct stores the local poses in Harmony's
 * __state, then stretches the controllers with Reach and rotates them with Twist. Restore, the
 * finalizer, writes the stored local poses back.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Player;
using UnityEngine;

namespace LCVRFixes
{
    // Moves the VR controllers toward a fuller arm reach and applies wrist twist/bend just before
    // LCVR reads them (VRPlayer.Update and RigTracker.LateUpdate), then puts them back afterwards.
    // Beyond the knee (70% of the arm's length) the distance to the shoulder is stretched so the
    // configured or learned reach maps onto 97% of the arm's length.
    internal static class ArmReach
    {
        const float Knee = 0.7f;
        const float FullReach = 0.97f;
        const float MinRealReach = 0.5f;
        const float MaxRealReach = 0.9f;
        const float LearnRate = 0.1f;

        // LCVR keeps the controllers in private fields
        static FieldInfo leftControllerField;
        static FieldInfo rightControllerField;

        public static void Apply()
        {
            leftControllerField = AccessTools.Field(typeof(VRPlayer), "leftController");
            rightControllerField = AccessTools.Field(typeof(VRPlayer), "rightController");
            if (leftControllerField == null || rightControllerField == null)
            {
                throw new MissingFieldException("VRPlayer.leftController / rightController");
            }
            // The seed is clamped to 0.5–0.9 whatever the config holds.
            learned = Mathf.Clamp(Plugin.LearnedArmReach.Value, MinRealReach, MaxRealReach);
            // The handler lowers learned only when the config value drops below it. SaveLearned
            // writes learned itself, so its own writes never re-trigger a change here.
            Plugin.LearnedArmReach.SettingChanged += (_, _) =>
            {
                if (Plugin.LearnedArmReach.Value < learned)
                {
                    learned = Mathf.Clamp(Plugin.LearnedArmReach.Value, MinRealReach, MaxRealReach);
                }
            };

            // One finalizer serves both patches. Harmony runs a finalizer even when the original
            // method throws, and passes it the prefix's __state, so the controllers are put back
            // either way.
            var restore = new HarmonyMethod(typeof(ArmReach), nameof(Restore));
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(VRPlayer), "Update"),
                prefix: new HarmonyMethod(typeof(ArmReach), nameof(SendPrefix)), finalizer: restore);

            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(LCVR.Player.RigTracker), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(ArmReach), nameof(RigPrefix)), finalizer: restore);
        }

        // Controller poses to put back once the patched method has run
        struct Saved
        {
            public Transform left, right;
            public Vector3 leftPos, rightPos;
            public Quaternion leftRot, rightRot;
        }

        class Arm
        {
            public Transform upper, lower, hand;
            public bool Valid => upper != null && lower != null && hand != null;
        }

        static bool Enabled => VRSession.InVR
            && (Plugin.ArmReachEnabled.Value || Plugin.LeftWristTwist.Value != 0f || Plugin.RightWristTwist.Value != 0f || Plugin.WristBend.Value != 0f);

        // Controllers and arm chains, cached per player
        static VRPlayer cachedFor;
        static Transform leftController, rightController;
        static Arm bodyLeft, bodyRight, localLeft, localRight;

        static void SendPrefix(VRPlayer __instance, out Saved __state)
        {
            // A default Saved has null transforms, so Restore does nothing when the prefix returns
            // early or throws.
            __state = default;
            try
            {
                // Cache must succeed before Learn, because Learn reads the cached leftController.
                if (!Enabled || !Cache(__instance)) return;
                // An ArmReach of zero or less selects the learned reach instead of a fixed one.
                if (Plugin.ArmReachEnabled.Value && Plugin.ArmReach.Value <= 0f) Learn();
                Correct(__instance, bodyLeft, bodyRight, Vector3.zero, out __state);
            }
            catch (Exception ex) { Plugin.ReportOnce("arm reach (send)", ex); }
        }

        static void RigPrefix(LCVR.Player.RigTracker __instance, out Saved __state)
        {
            __state = default;
            try
            {
                if (!Enabled) return;
                var player = VRSession.Instance != null ? VRSession.Instance.LocalPlayer : null;
                if (player == null || !Cache(player)) return;
                if (__instance == player.RigTrackerLocal)
                {
                    // For the local rig, the shoulders are shifted by the head position plus
                    // headBodyPositionOffset, minus the tracker's own position.
                    var shift = __instance.head != null
                        ? __instance.head.position + __instance.headBodyPositionOffset - __instance.transform.position
                        : Vector3.zero;
                    Correct(player, localLeft, localRight, shift, out __state);
                }
                else if (__instance == player.RigTracker)
                {
                    Correct(player, bodyLeft, bodyRight, Vector3.zero, out __state);
                }
            }
            catch (Exception ex) { Plugin.ReportOnce("arm reach (arms)", ex); }
        }

        static bool Cache(VRPlayer player)
        {
            // On the first call cachedFor is null, so the Valid checks on still-null Arm fields
            // are never reached. Later hits also need every cached transform to be non-null in
            // Unity's sense.
            if (cachedFor == player && leftController != null && rightController != null
                && bodyLeft.Valid && bodyRight.Valid && localLeft.Valid && localRight.Valid)
            {
                return true;
            }
            // The cache is cleared before rebuilding, so a failed rebuild cannot leave a stale
            // cache hit behind.
            cachedFor = null;
            var leftGo = leftControllerField.GetValue(player) as GameObject;
            var rightGo = rightControllerField.GetValue(player) as GameObject;
            if (leftGo == null || rightGo == null) return false;

            var bones = player.Bones;
            leftController = leftGo.transform;
            rightController = rightGo.transform;
            bodyLeft = new Arm { upper = bones.LeftUpperArm, lower = bones.LeftLowerArm, hand = bones.LeftHand };
            bodyRight = new Arm { upper = bones.RightUpperArm, lower = bones.RightLowerArm, hand = bones.RightHand };
            localLeft = new Arm { upper = bones.LocalLeftUpperArm, lower = bones.LocalLeftLowerArm, hand = bones.LocalLeftHand };
            localRight = new Arm { upper = bones.LocalRightUpperArm, lower = bones.LocalRightLowerArm, hand = bones.LocalRightHand };
            if (!bodyLeft.Valid || !bodyRight.Valid || !localLeft.Valid || !localRight.Valid) return false;
            cachedFor = player;
            return true;
        }

        static void Correct(VRPlayer player, Arm left, Arm right, Vector3 shoulderShift, out Saved saved)
        {
            // The local poses are captured before Reach or Twist changes anything.
            saved = new Saved
            {
                left = leftController, right = rightController,
                leftPos = leftController.localPosition, rightPos = rightController.localPosition,
                leftRot = leftController.localRotation, rightRot = rightController.localRotation,
            };
            if (Plugin.ArmReachEnabled.Value)
            {
                Reach(leftController, left, shoulderShift);
                Reach(rightController, right, shoulderShift);
            }
            Twist(leftController, player.LeftHandVRTarget, Plugin.LeftWristTwist.Value);
            Twist(rightController, player.RightHandVRTarget, Plugin.RightWristTwist.Value);
        }

        // Used when no fixed reach is configured: grows slowly toward the longest controller
        // distance from the shoulders seen, capped at MaxRealReach.
        static float learned;
        static float lastSaved;

        static void Learn()
        {
            var cam = VRSession.Instance.MainCamera;
            var parent = leftController.parent;
            if (cam == null || parent == null) return;

            // The head is expressed in the controllers' parent space, with only its yaw kept. The
            // shoulders are estimated 0.18 to each side and 0.20 below the head.
            var localHead = parent.InverseTransformPoint(cam.transform.position);
            var flat = Quaternion.Euler(0f,
                (Quaternion.Inverse(parent.rotation) * cam.transform.rotation).eulerAngles.y, 0f);
            // An untracked controller contributes 0, so one lost controller doesn't lower the
            // reading.
            float reach = Mathf.Max(
                Tracked(leftController) ? Vector3.Distance(leftController.localPosition, localHead + flat * new Vector3(-0.18f, -0.20f, 0f)) : 0f,
                Tracked(rightController) ? Vector3.Distance(rightController.localPosition, localHead + flat * new Vector3(0.18f, -0.20f, 0f)) : 0f);

            SaveLearned();
            // A reading above 1.05 (MaxRealReach + 0.15) is discarded. Otherwise learned moves
            // toward the reading by at most 0.1 per second, about 0.0017 per frame at 60 fps.
            if (reach <= learned || reach > MaxRealReach + 0.15f) return;
            learned = Mathf.Min(MaxRealReach, Mathf.MoveTowards(learned, reach, LearnRate * Time.unscaledDeltaTime));
        }

        /// <summary>
        /// A local position within 1 cm of the parent origin counts as untracked.
        /// </summary>
        static bool Tracked(Transform controller) => controller.localPosition.sqrMagnitude > 0.0001f;

        static void Reach(Transform controller, Arm arm, Vector3 shoulderShift)
        {
            // The parent's lossyScale.x converts the reach, measured in parent-local units, into
            // world units. A missing parent or a non-positive scale skips the stretch.
            float liveScale = controller.parent != null ? controller.parent.lossyScale.x : 0f;
            if (liveScale <= 0f || !Tracked(controller))
            {
                return;
            }
            var shoulder = arm.upper.position + shoulderShift;
            float length = Vector3.Distance(arm.upper.position, arm.lower.position)
                         + Vector3.Distance(arm.lower.position, arm.hand.position);
            var toHand = controller.position - shoulder;
            float distance = toHand.magnitude;
            if (length <= 0.01f || distance <= 0.0001f) return;
            float knee = length * Knee;
            if (distance <= knee) return;

            // far is never below the arm length, so the denominator below stays positive whenever
            // length exceeds the knee.
            float far = Mathf.Max(
                (Plugin.ArmReach.Value > 0f ? Plugin.ArmReach.Value : learned) * liveScale,
                length);
            // Worked example: length 0.6, knee 0.42, learned 0.7 at scale 1, so far is 0.7. A
            // distance of 0.56 gives t = 0.14/0.28 = 0.5. The target distance is then 0.42 +
            // 0.5·(0.582 − 0.42) ≈ 0.501. Distances of 0.7 and beyond settle at 0.582.
            float t = Mathf.Clamp01((distance - knee) / Mathf.Max(far - knee, 0.0001f));
            var target = shoulder + toHand * ((knee + t * (length * FullReach - knee)) / distance);
            // NaN or infinite targets leave the controller where it is.
            if (!Finite(target)) return;
            controller.position = target;
        }

        static void Twist(Transform controller, Transform handTarget, float twist)
        {
            float bend = Plugin.WristBend.Value;
            // The && binds first, so this returns when both angles are zero or when there is no
            // hand target.
            if (twist == 0f && bend == 0f || handTarget == null) return;
            // Bend and twist are applied in the hand target's local frame
            var handFrame = handTarget.localRotation;
            // Bend pitches about the frame's X axis and twist yaws about its Y axis, then the
            // result is composed onto the controller's own local rotation.
            controller.localRotation =
                controller.localRotation * handFrame * Quaternion.Euler(bend, twist, 0f) * Quaternion.Inverse(handFrame);
        }

        static void Restore(Saved __state)
        {
            // Each side is checked separately, although Correct always fills both together.
            if (__state.left != null)
            {
                __state.left.localPosition = __state.leftPos;
                __state.left.localRotation = __state.leftRot;
            }
            if (__state.right != null)
            {
                __state.right.localPosition = __state.rightPos;
                __state.right.localRotation = __state.rightRot;
            }
        }

        static void SaveLearned()
        {
            // Write the learned reach to the config once it has grown, at most every 30 seconds
            if (learned - Plugin.LearnedArmReach.Value < 0.01f) return;
            // lastSaved starts at 0, so the first save waits until 30 seconds of unscaled time
            // have passed.
            if (Time.unscaledTime - lastSaved < 30f) return;
            lastSaved = Time.unscaledTime;
            Plugin.LearnedArmReach.Value = learned;
        }

        /// <summary>
        /// Any NaN or infinite component makes the vector non-finite.
        /// </summary>
        static bool Finite(Vector3 v) => !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
            || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z));
    }
}
