/*
 * Reads OpenXR hand-tracking joint poses on Windows and turns them into per-finger curl values
 * from 0 to 1. As an OpenXRFeature it first receives OnInstanceCreate, which resolves the
 * extension functions through the runtime's lookup pointer. It then receives OnSessionCreate,
 * which creates one tracker per hand and allocates a native joint buffer for each. TryGetCurls is
 * the entry point: it runs Locate at most once per Unity frame for each hand, copying the native
 * joint array into a shared managed buffer that Bend and TryOrientation then parse. Session and
 * instance teardown clear trackers and delegates, so later calls return false instead of calling
 * the runtime.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;

namespace IndexFingerTracking
{
    /// <summary>
    /// OpenXR feature exposing XR_EXT_hand_tracking on top of LCVR's OpenXR instance.
    /// Registered into LCVR's loader and OpenXRSettings by LcvrHooks.
    /// </summary>
    public class HandTrackingFeature : OpenXRFeature
    {
        /// <summary>
        /// Create requests both extension names, and hand tracking is used only when the runtime
        /// enabled both of them.
        /// </summary>
        private const string HandTrackingExtension = "XR_EXT_hand_tracking";
        private const string TimeExtension = "XR_KHR_win32_convert_performance_counter_time";

        /// <summary>
        /// These are the structure-type tags the runtime checks in the type field of each struct
        /// passed to it.
        /// </summary>
        private const int XR_TYPE_HAND_TRACKER_CREATE_INFO_EXT = 1000051001;
        private const int XR_TYPE_HAND_JOINTS_LOCATE_INFO_EXT = 1000051002;
        private const int XR_TYPE_HAND_JOINT_LOCATIONS_EXT = 1000051003;

        /// <summary>
        /// This must equal the size of the default joint set requested in OnSessionCreate, because
        /// the runtime fills exactly jointCount records.
        /// </summary>
        private const int JointCount = 26;
        /// <summary>
        /// TryOrientation relies on the flags sitting at offset 0 of each 40-byte record and the
        /// quaternion floats at offsets 8, 12, 16 and 20.
        /// </summary>
        private const int JointStride = 40; // XrHandJointLocationEXT: u64 + XrPosef (28 bytes) + radius
        /// <summary>
        /// This is bit 0 of a joint's location flags; when it is clear, TryOrientation reports the
        /// joint as unusable.
        /// </summary>
        private const ulong OrientationValid = 1;

        /// <summary>
        /// Sequential layout mirrors the C struct so it can be passed by ref. In a 64-bit process,
        /// the marshaller pads after the int type so that next lands on an 8-byte boundary.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XrHandTrackerCreateInfoEXT
        {
            public int type;
            public IntPtr next;
            public int hand;         // 1 = left, 2 = right
            public int handJointSet; // 0 = XR_HAND_JOINT_SET_DEFAULT_EXT
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XrHandJointsLocateInfoEXT
        {
            public int type;
            public IntPtr next;
            /// <summary>
            /// This holds the XrSpace handle the poses are expressed in, and Locate fills it from
            /// GetCurrentAppSpace.
            /// </summary>
            public ulong baseSpace;
            public long time;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XrHandJointLocationsEXT
        {
            public int type;
            public IntPtr next;
            /// <summary>
            /// The runtime writes this back; zero means the hand is not tracked, and Locate then
            /// reports no data.
            /// </summary>
            public uint isActive;
            public uint jointCount;
            /// <summary>
            /// This points at the unmanaged buffer of JointCount records held in jointBuffers for
            /// that hand.
            /// </summary>
            public IntPtr jointLocations;
        }

        /// <summary>
        /// OpenXR entry points use stdcall on Windows, and these delegate types declare it so that
        /// Marshal.GetDelegateForFunctionPointer can call them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetInstanceProcAddrFn(ulong instance, [MarshalAs(UnmanagedType.LPStr)] string name, out IntPtr function);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateHandTrackerFn(ulong session, ref XrHandTrackerCreateInfoEXT info, out ulong tracker);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DestroyHandTrackerFn(ulong tracker);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int LocateHandJointsFn(ulong tracker, ref XrHandJointsLocateInfoEXT info, ref XrHandJointLocationsEXT locations);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ConvertPerformanceCounterFn(ulong instance, ref long counter, out long time);

        /// <summary>
        /// This supplies the current Windows performance counter, which convertTime turns into an
        /// OpenXR time so joints are located for the present moment.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long count);

        /// <summary>
        /// These stay null when an extension is missing or loading failed, and OnSessionCreate
        /// checks createHandTracker to decide whether to create trackers.
        /// </summary>
        private CreateHandTrackerFn createHandTracker;
        private DestroyHandTrackerFn destroyHandTracker;
        private LocateHandJointsFn locateHandJoints;
        private ConvertPerformanceCounterFn convertTime;

        /// <summary>
        /// Index 0 is the left hand and 1 the right. A zero handle means no tracker, which Locate
        /// checks before calling the runtime.
        /// </summary>
        private readonly ulong[] trackers = new ulong[2];
        /// <summary>
        /// Each hand gets one unmanaged joint array, allocated on its first successful tracker
        /// creation and reused by later sessions.
        /// </summary>
        private readonly IntPtr[] jointBuffers = new IntPtr[2];
        /// <summary>
        /// One managed copy is shared by both hands and holds whichever hand Locate read last, so
        /// Bend must run right after Marshal.Copy.
        /// </summary>
        private readonly byte[] jointBytes = new byte[JointCount * JointStride];
        /// <summary>
        /// TryGetCurls hands out these arrays, and Locate overwrites them in place, so callers see
        /// later updates through the same reference.
        /// </summary>
        private readonly float[][] curls = new float[2][] { new float[5], new float[5] };
        /// <summary>
        /// Each entry starts at -1, so the first TryGetCurls call for a hand always runs Locate.
        /// </summary>
        private readonly int[] lastFrame = new int[] { -1, -1 };
        private readonly bool[] lastResult = new bool[2];

        private ulong xrInstance;
        private bool loggedLocateError;

        /// <summary>
        /// Builds the feature at runtime by writing OpenXRFeature's private metadata fields through
        /// Harmony's Traverse. openxrExtensionStrings is a space-separated list of the extensions
        /// to request. HideAndDontSave keeps the scriptable object out of scene saving and
        /// unloading.
        /// </summary>
        internal static HandTrackingFeature Create()
        {
            HandTrackingFeature f = CreateInstance<HandTrackingFeature>();
            f.hideFlags = HideFlags.HideAndDontSave;
            _ = HarmonyLib.Traverse.Create(f).Field("nameUi").SetValue("Index Finger Tracking");
            _ = HarmonyLib.Traverse.Create(f).Field("version").SetValue("1.0.0");
            _ = HarmonyLib.Traverse.Create(f).Field("company").SetValue("landelia");
            _ = HarmonyLib.Traverse.Create(f).Field("featureIdInternal").SetValue("landelia.indexfingertracking");
            _ = HarmonyLib.Traverse.Create(f).Field("openxrExtensionStrings").SetValue(
                HandTrackingExtension + " " + TimeExtension);
            f.enabled = true;
            return f;
        }

        /// <summary>
        /// This always returns true, so a missing extension never blocks instance creation; the
        /// fingers then stay button-driven because createHandTracker stays null.
        /// </summary>
        protected override bool OnInstanceCreate(ulong instance)
        {
            xrInstance = instance;

            if (!OpenXRRuntime.IsExtensionEnabled(HandTrackingExtension))
            {
                Patcher.Log.LogWarning("The OpenXR runtime doesn't offer hand tracking (" + HandTrackingExtension + "); fingers stay button-driven");
                return true;
            }
            if (!OpenXRRuntime.IsExtensionEnabled(TimeExtension))
            {
                Patcher.Log.LogWarning("The OpenXR runtime doesn't offer " + TimeExtension + "; fingers stay button-driven");
                return true;
            }

            try
            {
                // xrGetInstanceProcAddr is the inherited pointer to the runtime's function lookup.
                GetInstanceProcAddrFn getProcAddr = Marshal.GetDelegateForFunctionPointer<GetInstanceProcAddrFn>(xrGetInstanceProcAddr);
                createHandTracker = Load<CreateHandTrackerFn>(getProcAddr, "xrCreateHandTrackerEXT");
                destroyHandTracker = Load<DestroyHandTrackerFn>(getProcAddr, "xrDestroyHandTrackerEXT");
                locateHandJoints = Load<LocateHandJointsFn>(getProcAddr, "xrLocateHandJointsEXT");
                convertTime = Load<ConvertPerformanceCounterFn>(getProcAddr, "xrConvertWin32PerformanceCounterToTimeKHR");
                Patcher.Log.LogInfo("Hand tracking extension enabled");
            }
            catch (Exception e)
            {
                Patcher.Log.LogError("Failed to load hand tracking functions: " + e.Message);
                // Clearing only this delegate is enough, because without trackers Locate returns
                // before it touches the other delegates.
                createHandTracker = null;
            }
            return true;
        }

        /// <summary>
        /// In OpenXR a negative XrResult means failure. Either a failure or a null pointer throws
        /// here, and OnInstanceCreate catches it around all four loads, so one missing function
        /// disables them all.
        /// </summary>
        private T Load<T>(GetInstanceProcAddrFn getProcAddr, string name) where T : Delegate
        {
            int result = getProcAddr(xrInstance, name, out IntPtr function);
            if (result < 0 || function == IntPtr.Zero)
            {
                throw new Exception(name + " unavailable (XrResult " + result + ")");
            }
            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }

        protected override void OnSessionCreate(ulong session)
        {
            if (createHandTracker == null)
            {
                return;
            }

            // hand + 1 maps index 0 to the left-hand value 1 and index 1 to the right-hand value
            // 2.
            for (int hand = 0; hand < 2; hand++)
            {
                XrHandTrackerCreateInfoEXT info = new XrHandTrackerCreateInfoEXT
                {
                    type = XR_TYPE_HAND_TRACKER_CREATE_INFO_EXT,
                    hand = hand + 1,
                    handJointSet = 0,
                };
                int result = createHandTracker(session, ref info, out trackers[hand]);
                if (result < 0)
                {
                    Patcher.Log.LogError("xrCreateHandTrackerEXT failed for " + (hand == 0 ? "left" : "right") + " hand (XrResult " + result + ")");
                    // A failed hand keeps a zero handle so that Locate skips it, while the other
                    // hand can still succeed.
                    trackers[hand] = 0;
                    continue;
                }

                if (jointBuffers[hand] == IntPtr.Zero)
                {
                    jointBuffers[hand] = Marshal.AllocHGlobal(JointCount * JointStride);
                }
            }
        }

        protected override void OnSessionDestroy(ulong session)
        {
            // Handles are zeroed even when no destroy delegate exists, so Locate stops using
            // trackers that belonged to the ended session.
            for (int hand = 0; hand < 2; hand++)
            {
                if (trackers[hand] != 0)
                {
                    destroyHandTracker?.Invoke(trackers[hand]);
                }
                trackers[hand] = 0;
            }
        }

        protected override void OnInstanceDestroy(ulong instance)
        {
            // With these two delegates null, OnSessionCreate and Locate both return early if they
            // run after the instance is gone.
            createHandTracker = null;
            locateHandJoints = null;
        }

        /// <summary>
        /// Curl per finger for hand 0 (left) / 1 (right): 0 = straight, 1 = fully curled.
        /// Order: thumb, index, middle, ring, pinky. Returns false when tracking isn't available.
        /// </summary>
        internal bool TryGetCurls(int hand, out float[] result)
        {
            // The hand index must be 0 or 1. result is assigned before the cache check, so a false
            // return still yields the array, holding its last values or zeros. For example, two
            // calls during frame 500 run Locate only once.
            result = curls[hand];
            if (lastFrame[hand] == Time.frameCount)
            {
                return lastResult[hand];
            }
            lastFrame[hand] = Time.frameCount;
            lastResult[hand] = Locate(hand);
            return lastResult[hand];
        }

        private bool Locate(int hand)
        {
            if (locateHandJoints == null || trackers[hand] == 0)
            {
                return false;
            }

            // OpenXR expects its own time format, so the counter is converted through the
            // extension function; a failed conversion reports no data for this frame.
            QueryPerformanceCounter(out long qpc);
            int converted = convertTime(xrInstance, ref qpc, out long time);
            if (converted < 0)
            {
                return false;
            }

            // Curl uses only the angles between joints, so the base space chosen here does not
            // change the result.
            XrHandJointsLocateInfoEXT info = new XrHandJointsLocateInfoEXT
            {
                type = XR_TYPE_HAND_JOINTS_LOCATE_INFO_EXT,
                baseSpace = GetCurrentAppSpace(),
                time = time,
            };
            // jointCount tells the runtime how many records the buffer at jointLocations can hold.
            XrHandJointLocationsEXT locations = new XrHandJointLocationsEXT
            {
                type = XR_TYPE_HAND_JOINT_LOCATIONS_EXT,
                jointCount = JointCount,
                jointLocations = jointBuffers[hand],
            };

            int result = locateHandJoints(trackers[hand], ref info, ref locations);
            if (result < 0)
            {
                // Only the first failure is logged, because this runs every frame for each hand.
                if (!loggedLocateError)
                {
                    loggedLocateError = true;
                    Patcher.Log.LogWarning("xrLocateHandJointsEXT failed (XrResult " + result + ")");
                }
                return false;
            }
            if (locations.isActive == 0)
            {
                return false;
            }

            // The native records are copied once, so every joint read below is a managed
            // BitConverter read from jointBytes.
            Marshal.Copy(jointBuffers[hand], jointBytes, 0, jointBytes.Length);

            // Thumb and fingers: metacarpal..distal.
            if (!Bend(2, 2, out float thumb))
            {
                return false;
            }
            // Entries written here stay in place even if a later finger fails, so a false return
            // can leave the array partly updated.
            float[] c = curls[hand];
            // Mathf.Max(1, ...) keeps the divisor at least 1 when the setting is zero or negative.
            // With the default 110, a 55-degree thumb bend gives 0.5, and anything past 110 clamps
            // to 1.
            c[0] = Mathf.Clamp01(thumb / Mathf.Max(1f, Patcher.ThumbCurlAngle.Value));

            // In the default joint set these are the metacarpal indices, and three segments from
            // each reach the distal joint, for example 6→7, 7→8 and 8→9 for the index finger. The
            // thumb's two segments run 2→3 and 3→4.
            int[] fingers = { 6, 11, 16, 21 }; // index, middle, ring, pinky first joints
            for (int i = 0; i < fingers.Length; i++)
            {
                if (!Bend(fingers[i], 3, out float angle))
                {
                    return false;
                }
                // With the default 220, segment bends of 80, 60 and 40 degrees sum to 180 and give
                // 180 / 220 ≈ 0.82.
                c[i + 1] = Mathf.Clamp01(angle / Mathf.Max(1f, Patcher.FingerCurlAngle.Value));
            }
            return true;
        }

        // Total bend accumulated over the given number of segments starting at firstJoint.
        private bool Bend(int firstJoint, int segments, out float degrees)
        {
            // Quaternion.Angle gives the unsigned angle between neighbouring orientations, so the
            // total grows with bend in any direction. A single joint without a valid orientation
            // makes the whole finger fail.
            degrees = 0;
            for (int joint = firstJoint; joint < firstJoint + segments; joint++)
            {
                if (!TryOrientation(joint, out Quaternion a) || !TryOrientation(joint + 1, out Quaternion b))
                {
                    return false;
                }
                degrees += Quaternion.Angle(a, b);
            }
            return true;
        }

        /// <summary>
        /// Reads one 40-byte record from jointBytes: the flags first, then the quaternion as x, y,
        /// z, w, which matches Unity's constructor order. The rotation is filled even when the
        /// valid bit is clear, but Bend discards it when this returns false.
        /// </summary>
        private bool TryOrientation(int joint, out Quaternion rotation)
        {
            int offset = joint * JointStride;
            ulong flags = BitConverter.ToUInt64(jointBytes, offset);
            rotation = new Quaternion(
                BitConverter.ToSingle(jointBytes, offset + 8),
                BitConverter.ToSingle(jointBytes, offset + 12),
                BitConverter.ToSingle(jointBytes, offset + 16),
                BitConverter.ToSingle(jointBytes, offset + 20));
            return (flags & OrientationValid) != 0;
        }
    }
}
