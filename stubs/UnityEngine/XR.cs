// Stand-in for Unity's XR settings and device nodes (plain values; the headset is the OpenXR stand-in).
namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftHand,
        RightHand,
    }

    public static partial class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
