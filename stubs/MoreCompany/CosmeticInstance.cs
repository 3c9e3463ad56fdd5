// Stand-in for the MoreCompany mod: the cosmetic component the shader fix looks up by name.
using UnityEngine;

namespace MoreCompany.Cosmetics
{
    public class CosmeticInstance : MonoBehaviour
    {
    }
}
