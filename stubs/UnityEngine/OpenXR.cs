// Stand-in for Unity's OpenXR plugin and the headset's OpenXR runtime (plain: hand joints come from SetHandJoints).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.XR.OpenXR.Features;

namespace UnityEngine.XR.OpenXR
{
    public partial class OpenXRSettings : ScriptableObject
    {
        public enum RenderMode
        {
            MultiPass,
            SinglePassInstanced,
        }

        /// <summary>
        /// One object created in code and shared for the whole run, unlike Unity, which loads the
        /// project's OpenXR settings asset.
        /// </summary>
        public static OpenXRSettings Instance { get; } = new OpenXRSettings { name = "OpenXRSettings" };

        public RenderMode renderMode = RenderMode.SinglePassInstanced;

        public OpenXRFeature[] features = new OpenXRFeature[0];
    }

    public static partial class OpenXRRuntime
    {
        const int XR_SUCCESS = 0;
        const int XR_ERROR_VALIDATION_FAILURE = -1;
        const int XR_ERROR_FUNCTION_UNSUPPORTED = -7;
        const int XR_ERROR_HANDLE_INVALID = -12;
        const int XR_ERROR_TIME_INVALID = -30;

        const int XR_TYPE_HAND_TRACKER_CREATE_INFO_EXT = 1000051001;
        const int XR_TYPE_HAND_JOINTS_LOCATE_INFO_EXT = 1000051002;
        const int XR_TYPE_HAND_JOINT_LOCATIONS_EXT = 1000051003;

        const string HandTracking = "XR_EXT_hand_tracking";
        const string ConvertTime = "XR_KHR_win32_convert_performance_counter_time";

        public const int JointCount = 26;
        const int JointStride = 40;
        const ulong OrientationValidAndTracked = 0x1 | 0x4;

        // What the runtime offers; a test may remove entries before an instance is created.
        public static List<string> AvailableExtensions { get; } = new List<string> { HandTracking, ConvertTime };

        public static ulong InstanceHandle { get; private set; }
        public static ulong SessionHandle { get; private set; }
        public static ulong AppSpaceHandle { get; private set; }

        static ulong nextHandle = 1;
        static readonly HashSet<string> enabledExtensions = new HashSet<string>();
        static readonly List<OpenXRFeature> activeFeatures = new List<OpenXRFeature>();
        static readonly Dictionary<ulong, int> trackers = new Dictionary<ulong, int>(); // tracker -> hand 0/1
        static readonly Quaternion[][] handJoints = new Quaternion[2][];

        public static bool IsExtensionEnabled(string extensionName) => enabledExtensions.Contains(extensionName);

        // Instance then session, the way the OpenXR plugin starts them for the enabled features.
        public static void CreateInstance(IEnumerable<OpenXRFeature> features)
        {
            if (InstanceHandle != 0)
            {
                DestroyInstance();
            }
            List<OpenXRFeature> enabled = (features ?? Enumerable.Empty<OpenXRFeature>()).Where(f => f != null && f.enabled).ToList();
            foreach (OpenXRFeature f in enabled)
            {
                foreach (string ext in (f.openxrExtensionStrings ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (AvailableExtensions.Contains(ext))
                    {
                        enabledExtensions.Add(ext);
                    }
                }
            }

            InstanceHandle = nextHandle++;
            Debug.Log("OpenXR instance created; extensions: " + string.Join(" ", enabledExtensions));
            foreach (OpenXRFeature f in enabled)
            {
                bool ok;
                try
                {
                    ok = f.InvokeInstanceCreate(InstanceHandle);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    ok = false;
                }
                if (ok)
                {
                    activeFeatures.Add(f);
                }
            }

            SessionHandle = nextHandle++;
            AppSpaceHandle = nextHandle++;
            foreach (OpenXRFeature f in activeFeatures)
            {
                try
                {
                    f.InvokeSessionCreate(SessionHandle);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        public static void DestroyInstance()
        {
            if (InstanceHandle == 0)
            {
                return;
            }
            foreach (OpenXRFeature f in activeFeatures)
            {
                try
                {
                    f.InvokeSessionDestroy(SessionHandle);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            trackers.Clear();
            SessionHandle = 0;
            AppSpaceHandle = 0;
            foreach (OpenXRFeature f in activeFeatures)
            {
                try
                {
                    f.InvokeInstanceDestroy(InstanceHandle);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            activeFeatures.Clear();
            enabledExtensions.Clear();
            InstanceHandle = 0;
            Debug.Log("OpenXR instance destroyed");
        }

        // hand: 0 left, 1 right; 26 rotations in XR_EXT_hand_tracking joint order. The hand is tracked from then on.
        public static void SetHandJoints(int hand, Quaternion[] jointRotations)
        {
            if (jointRotations == null || jointRotations.Length != JointCount)
            {
                throw new ArgumentException("Expected " + JointCount + " joint rotations", nameof(jointRotations));
            }
            handJoints[hand] = (Quaternion[])jointRotations.Clone();
        }

        public static void ClearHand(int hand)
        {
            handJoints[hand] = null;
        }

        // Stand-in only: the runtime forgets its hand trackers, so later locate calls fail with XR_ERROR_HANDLE_INVALID.
        public static void DropHandTrackers()
        {
            trackers.Clear();
        }

        // ---- native entry points handed out through xrGetInstanceProcAddr ----
        // Real unmanaged entry points ([UnmanagedCallersOnly]); a pointer made from a delegate would be
        // turned back into that delegate by Marshal.GetDelegateForFunctionPointer and fail the caller's cast.

        [StructLayout(LayoutKind.Sequential)]
        struct XrHandTrackerCreateInfoEXT
        {
            public int type;
            public IntPtr next;
            public int hand;
            public int handJointSet;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XrHandJointsLocateInfoEXT
        {
            public int type;
            public IntPtr next;
            public ulong baseSpace;
            public long time;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XrHandJointLocationsEXT
        {
            public int type;
            public IntPtr next;
            public uint isActive;
            public uint jointCount;
            public IntPtr jointLocations;
        }

        internal static readonly IntPtr GetInstanceProcAddrPointer = EntryPoint(nameof(GetInstanceProcAddr));

        static readonly Dictionary<string, (string extension, IntPtr pointer)> functions = new Dictionary<string, (string, IntPtr)>
        {
            ["xrCreateHandTrackerEXT"] = (HandTracking, EntryPoint(nameof(CreateHandTracker))),
            ["xrDestroyHandTrackerEXT"] = (HandTracking, EntryPoint(nameof(DestroyHandTracker))),
            ["xrLocateHandJointsEXT"] = (HandTracking, EntryPoint(nameof(LocateHandJoints))),
            ["xrConvertWin32PerformanceCounterToTimeKHR"] = (ConvertTime, EntryPoint(nameof(ConvertPerformanceCounterToTime))),
        };

        static IntPtr EntryPoint(string method) =>
            typeof(OpenXRRuntime).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).MethodHandle.GetFunctionPointer();

        // int (ulong instance, const char* name, void** function)
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int GetInstanceProcAddr(ulong instance, IntPtr name, IntPtr function)
        {
            if (function == IntPtr.Zero || name == IntPtr.Zero)
            {
                return XR_ERROR_VALIDATION_FAILURE;
            }
            Marshal.WriteIntPtr(function, IntPtr.Zero);
            if (instance == 0 || instance != InstanceHandle)
            {
                return XR_ERROR_HANDLE_INVALID;
            }
            // Only the four hand-tracking and time-conversion functions in the table resolve here,
            // and only while their extension is enabled. Any other name, core OpenXR functions
            // included, gives XR_ERROR_FUNCTION_UNSUPPORTED, unlike a real runtime, which resolves
            // every core function.
            if (!functions.TryGetValue(Marshal.PtrToStringAnsi(name), out var entry) || !enabledExtensions.Contains(entry.extension))
            {
                return XR_ERROR_FUNCTION_UNSUPPORTED;
            }
            Marshal.WriteIntPtr(function, entry.pointer);
            return XR_SUCCESS;
        }

        // int (ulong session, const XrHandTrackerCreateInfoEXT* info, ulong* tracker)
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int CreateHandTracker(ulong session, IntPtr infoPtr, IntPtr trackerPtr)
        {
            if (infoPtr == IntPtr.Zero || trackerPtr == IntPtr.Zero)
            {
                return XR_ERROR_VALIDATION_FAILURE;
            }
            Marshal.WriteInt64(trackerPtr, 0);
            if (session == 0 || session != SessionHandle)
            {
                return XR_ERROR_HANDLE_INVALID;
            }
            var info = Marshal.PtrToStructure<XrHandTrackerCreateInfoEXT>(infoPtr);
            if (info.type != XR_TYPE_HAND_TRACKER_CREATE_INFO_EXT || (info.hand != 1 && info.hand != 2) || info.handJointSet != 0)
            {
                return XR_ERROR_VALIDATION_FAILURE;
            }
            ulong tracker = nextHandle++;
            trackers[tracker] = info.hand - 1;
            Marshal.WriteInt64(trackerPtr, (long)tracker);
            return XR_SUCCESS;
        }

        // int (ulong tracker)
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int DestroyHandTracker(ulong tracker)
        {
            return trackers.Remove(tracker) ? XR_SUCCESS : XR_ERROR_HANDLE_INVALID;
        }

        // int (ulong tracker, const XrHandJointsLocateInfoEXT* info, XrHandJointLocationsEXT* locations)
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int LocateHandJoints(ulong tracker, IntPtr infoPtr, IntPtr locationsPtr)
        {
            if (!trackers.TryGetValue(tracker, out int hand))
            {
                return XR_ERROR_HANDLE_INVALID;
            }
            if (infoPtr == IntPtr.Zero || locationsPtr == IntPtr.Zero)
            {
                return XR_ERROR_VALIDATION_FAILURE;
            }
            var info = Marshal.PtrToStructure<XrHandJointsLocateInfoEXT>(infoPtr);
            var locations = Marshal.PtrToStructure<XrHandJointLocationsEXT>(locationsPtr);
            if (info.baseSpace != AppSpaceHandle)
            {
                return XR_ERROR_HANDLE_INVALID;
            }
            if (info.type != XR_TYPE_HAND_JOINTS_LOCATE_INFO_EXT || locations.type != XR_TYPE_HAND_JOINT_LOCATIONS_EXT
                || locations.jointCount != JointCount || locations.jointLocations == IntPtr.Zero)
            {
                return XR_ERROR_VALIDATION_FAILURE;
            }
            if (info.time <= 0)
            {
                return XR_ERROR_TIME_INVALID;
            }

            Quaternion[] joints = handJoints[hand];
            byte[] bytes = new byte[JointCount * JointStride];
            for (int j = 0; j < JointCount && joints != null; j++)
            {
                int o = j * JointStride;
                Quaternion q = joints[j];
                // Each 40-byte XrHandJointLocationEXT gets only the orientation-valid and
                // orientation-tracked flags and its rotation at bytes 8 to 24. Position bytes 24
                // to 36 stay zero, unlike a real runtime, which also reports joint positions.
                BitConverter.GetBytes(OrientationValidAndTracked).CopyTo(bytes, o);
                BitConverter.GetBytes(q.x).CopyTo(bytes, o + 8);
                BitConverter.GetBytes(q.y).CopyTo(bytes, o + 12);
                BitConverter.GetBytes(q.z).CopyTo(bytes, o + 16);
                BitConverter.GetBytes(q.w).CopyTo(bytes, o + 20);
                BitConverter.GetBytes(0.01f).CopyTo(bytes, o + 36); // radius; positions are not tracked
            }
            Marshal.Copy(bytes, 0, locations.jointLocations, bytes.Length);
            locations.isActive = joints != null ? 1u : 0u;
            Marshal.StructureToPtr(locations, locationsPtr, false);
            return XR_SUCCESS;
        }

        // int (ulong instance, const long* counter, long* time); the counter is in ns (stubs/kernel32), like XrTime.
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int ConvertPerformanceCounterToTime(ulong instance, IntPtr counterPtr, IntPtr timePtr)
        {
            if (counterPtr == IntPtr.Zero || timePtr == IntPtr.Zero)
            {
                return XR_ERROR_VALIDATION_FAILURE;
            }
            Marshal.WriteInt64(timePtr, 0);
            if (instance == 0 || instance != InstanceHandle)
            {
                return XR_ERROR_HANDLE_INVALID;
            }
            long counter = Marshal.ReadInt64(counterPtr);
            if (counter <= 0)
            {
                return XR_ERROR_TIME_INVALID;
            }
            // The time returned is the counter value unchanged, so a counter of 5000 gives an
            // XrTime of 5000; a real runtime converts performance-counter ticks into its own
            // XrTime clock.
            Marshal.WriteInt64(timePtr, counter);
            return XR_SUCCESS;
        }
    }
}

namespace System.Runtime.InteropServices
{
    // Not in netstandard2.1; the runtime recognises the attribute by its name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class UnmanagedCallersOnlyAttribute : Attribute
    {
        public Type[] CallConvs;
    }
}

namespace UnityEngine.XR.OpenXR.Features
{
    public abstract partial class OpenXRFeature : ScriptableObject
    {
        public bool enabled;

        internal string nameUi;
        internal string version;
        internal string company;
        internal string featureIdInternal;
        internal string openxrExtensionStrings;

        protected static IntPtr xrGetInstanceProcAddr => OpenXRRuntime.GetInstanceProcAddrPointer;

        protected static ulong GetCurrentAppSpace() => OpenXRRuntime.AppSpaceHandle;

        protected virtual bool OnInstanceCreate(ulong xrInstance) => true;
        protected virtual void OnSessionCreate(ulong xrSession) { }
        protected virtual void OnSessionDestroy(ulong xrSession) { }
        protected virtual void OnInstanceDestroy(ulong xrInstance) { }

        internal bool InvokeInstanceCreate(ulong xrInstance) => OnInstanceCreate(xrInstance);
        internal void InvokeSessionCreate(ulong xrSession) => OnSessionCreate(xrSession);
        internal void InvokeSessionDestroy(ulong xrSession) => OnSessionDestroy(xrSession);
        internal void InvokeInstanceDestroy(ulong xrInstance) => OnInstanceDestroy(xrInstance);
    }
}
