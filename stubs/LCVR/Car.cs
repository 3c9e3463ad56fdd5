// Stand-in for the LCVR mod's cruiser gear stick (plain: remote grab/release packets on its channel).
using System.IO;
using System.Runtime.CompilerServices;
using LCVR.Networking;
using UnityEngine;

namespace LCVR.Physics.Interactions.Car
{
    public class GearStick : MonoBehaviour
    {
        public bool isHeld;
        public bool isHeldByLocal;

        private Channel channel;

        private void Awake()
        {
            var network = NetworkSystem.Instance;
            if (network == null)
                return;
            channel = network.CreateChannel(ChannelType.GearStick);
            channel.OnPacketReceived += OnPacketReceived;
        }

        private void OnDestroy()
        {
            if (channel != null)
                channel.OnPacketReceived -= OnPacketReceived;
        }

        // A remote player grabbed (1) or released (0) the stick.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPacketReceived(ushort sender, BinaryReader reader)
        {
            isHeld = reader.ReadBoolean();
            if (isHeld)
                isHeldByLocal = false;
        }
    }
}
