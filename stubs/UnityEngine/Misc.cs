// Stand-in for the Unity engine's camera and animator (plain: nothing is rendered or animated).
namespace UnityEngine
{
    public partial class Camera : Behaviour { }

    // Nothing plays, and parameters are not read back.
    public partial class Animator : Behaviour
    {
        public void SetBool(string name, bool value) { }
    }
}
