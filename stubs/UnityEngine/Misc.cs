// Stand-in for the Unity engine's camera and animator (plain: nothing is rendered or animated).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour { }

    // Parameters are stored by name; nothing plays.
    public partial class Animator : Behaviour
    {
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var value) && value;

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Animator)base.CloneForInstantiate();
            copy.bools = new Dictionary<string, bool>(bools);
            return copy;
        }
    }
}
