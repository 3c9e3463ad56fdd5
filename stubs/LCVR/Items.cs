// Stand-in for the LCVR mod: its VR item behaviours (the shovel) and its loaded assets.
using UnityEngine;

namespace LCVR.Items
{
    public class VRShovelItem : MonoBehaviour
    {
    }
}

namespace LCVR.Assets
{
    public static class AssetManager
    {
        // LCVR's text shader that draws on top in both eyes.
        public static Shader TMPAlwaysOnTop;

        public static void LoadAssets()
        {
            TMPAlwaysOnTop = new Shader("TextMeshPro/Mobile/Distance Field Overlay");
        }
    }
}
