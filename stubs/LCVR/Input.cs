// Stand-in for the LCVR mod: finger curlers and the controller buttons that drive them.
using System.Runtime.CompilerServices;

namespace LCVR.Input
{
    public class FingerCurler
    {
        public class Finger
        {
            public float curl;
        }

        public Finger thumbFinger = new Finger();
        public Finger indexFinger = new Finger();
        public Finger middleFinger = new Finger();
        public Finger ringFinger = new Finger();
        public Finger pinkyFinger = new Finger();
        public bool forceFist;
        public bool Enabled = true;
    }

    public class VRFingerCurler : FingerCurler
    {
        public string hand;

        public VRFingerCurler(string hand)
        {
            this.hand = hand;
        }

        // Curls from the controller's buttons: trigger → index, grip → middle, ring, pinky; the thumb stays open.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCurls()
        {
            var buttons = hand == "L" ? Controllers.Left : Controllers.Right;
            if (forceFist)
            {
                thumbFinger.curl = indexFinger.curl = middleFinger.curl = ringFinger.curl = pinkyFinger.curl = 1f;
                return;
            }
            indexFinger.curl = Clamp(buttons.Trigger);
            middleFinger.curl = ringFinger.curl = pinkyFinger.curl = Clamp(buttons.Grip);
            thumbFinger.curl = 0f;
        }

        static float Clamp(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }

    // Stand-in for the controllers' button state (a test sets it).
    public class ControllerButtons
    {
        public float Trigger;
        public float Grip;
    }

    public static class Controllers
    {
        public static ControllerButtons Left = new ControllerButtons();
        public static ControllerButtons Right = new ControllerButtons();

        public static void Reset()
        {
            Left = new ControllerButtons();
            Right = new ControllerButtons();
        }
    }
}
