// Stand-in for the LethalConfig mod: its plugin entry and the config menu component the shader fix looks up by name.
using BepInEx;
using UnityEngine;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.0.0")]
    public class LethalConfigPlugin : BaseUnityPlugin
    {
    }
}

namespace LethalConfig.MonoBehaviours
{
    public class ConfigMenu : MonoBehaviour
    {
    }
}
