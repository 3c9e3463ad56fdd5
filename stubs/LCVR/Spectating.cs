// Stand-in for the LCVR mod: a spectator list entry showing whether a player is in VR.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LCVR.Networking;
using UnityEngine;

namespace LCVR.UI.Spectating
{
    public class SpectatingPlayer : MonoBehaviour
    {
        public PlayerControllerB player;
        // What the last state update found.
        public bool isVR;
        public VRNetPlayer vrPlayer;

        private void Update()
        {
            if (player != null)
                UpdateState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateState()
        {
            isVR = NetworkSystem.Instance.TryGetPlayer((ushort)player.playerClientId, out vrPlayer);
        }
    }
}
