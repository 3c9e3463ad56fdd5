// Stand-in for Unity's XR settings and device nodes (plain values; the headset is the OpenXR stand-in).
namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftEye,
        RightEye,
        CenterEye,
        Head,
        LeftHand,
        RightHand,
        GameController,
        TrackingReference,
        HardwareTracker,
    }

    public static partial class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;

        // True while the OpenXR stand-in has an instance running.
        public static bool enabled { get; set; }
    }
}
