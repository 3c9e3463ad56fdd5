// Stand-in for the LCVR mod: its OpenXR loader (the features it starts the runtime with).
using System.Runtime.CompilerServices;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;

namespace LCVR
{
    public class OpenXR
    {
        public class Loader
        {
            public static OpenXRFeature[] s_Features = new OpenXRFeature[0];

            // Runs before the OpenXR instance is made: LCVR renders both eyes in one pass.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void InitializeScripts()
            {
                OpenXRSettings.Instance.renderMode = OpenXRSettings.RenderMode.SinglePassInstanced;
            }
        }
    }
}
