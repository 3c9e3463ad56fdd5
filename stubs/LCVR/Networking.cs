// Stand-in for the LCVR mod's networking (plain: sent packets go to an outbox; remote packets arrive through Deliver* calls).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LCVR.Input;
using LCVR.Managers;
using LCVR.Player;
using UnityEngine;

namespace LCVR.Networking
{
    public enum PacketType : byte
    {
        HandshakeRequest,
        HandshakeResponse,
        Channel,
    }

    public enum ChannelType : byte
    {
        Muffle = 1,
        GearStick = 2,
    }

    public struct ClientInfo
    {
        public ushort Id;
    }

    public class NetworkSystem : MonoBehaviour
    {
        public const ushort PROTOCOL_VERSION = 9;

        // Stand-in: one packet sent. Channel packets carry their channel; Payload is then the channel's data.
        public class SentPacket
        {
            public PacketType Type;
            public ChannelType Channel;
            public byte[] Payload;
            public ushort[] Recipients;
        }

        private static NetworkSystem _instance;
        public static NetworkSystem Instance => _instance;

        public bool Initialized { get; private set; }

        private readonly Dictionary<ushort, ClientInfo> clients = new Dictionary<ushort, ClientInfo>();
        private readonly HashSet<ushort> subscribers = new HashSet<ushort>();
        private readonly Dictionary<ushort, VRNetPlayer> players = new Dictionary<ushort, VRNetPlayer>();
        private readonly Dictionary<string, ushort> playerIdByName = new Dictionary<string, ushort>();
        private readonly List<Channel> channels = new List<Channel>();

        // Stand-in: every packet sent, in order.
        public readonly List<SentPacket> Outbox = new List<SentPacket>();

        public VRNetPlayer[] Players => players.Values.Where(p => p != null).Distinct().ToArray();

        public static NetworkSystem Create()
        {
            var go = new GameObject("LCVR Network System");
            DontDestroyOnLoad(go);
            return go.AddComponent<NetworkSystem>();
        }

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }

        // Stand-in: the voice network is up.
        public void Initialize()
        {
            Initialized = true;
        }

        // Stand-in: a voice client joins. A VR client has already finished its handshake (it subscribes).
        public void AddClient(ushort voiceId, PlayerControllerB player, bool inVR)
        {
            string name = player != null && player.voicePlayerState != null ? player.voicePlayerState.Name : null;
            clients[voiceId] = new ClientInfo { Id = voiceId };
            if (name != null)
                playerIdByName[name] = voiceId;
            if (inVR)
            {
                subscribers.Add(voiceId);
                AddVRPlayer(voiceId, player);
            }
        }

        // Stand-in: a voice client leaves. Its VRNetPlayer is destroyed (and leaves `players` in its OnDestroy).
        public void RemoveClient(ushort voiceId)
        {
            clients.Remove(voiceId);
            subscribers.Remove(voiceId);
            foreach (var name in playerIdByName.Where(p => p.Value == voiceId).Select(p => p.Key).ToList())
                playerIdByName.Remove(name);
            if (players.TryGetValue(voiceId, out var player) && player != null)
                Destroy(player);
            else
                players.Remove(voiceId);
        }

        // Stand-in deliveries: a packet from a remote voice id.
        public void DeliverHandshakeRequest(ushort sender, ushort protocol) => HandleHandshakeRequest(sender, protocol);

        public void DeliverRig(ushort sender, VRNetPlayer.Rig rig)
        {
            if (players.TryGetValue(sender, out var player) && player != null)
                player.OnRigDataReceived(rig);
        }

        public void DeliverChannel(ushort sender, ChannelType type, byte[] data)
        {
            foreach (var channel in channels.Where(c => c.Type == type).ToList())
                channel.Receive(sender, data);
        }

        public bool IsInVR(ushort id)
        {
            return players.TryGetValue(id, out var player) && player != null;
        }

        public bool TryGetPlayer(ushort id, out VRNetPlayer player)
        {
            if (players.TryGetValue(id, out player) && player != null)
                return true;
            player = null;
            return false;
        }

        public Channel CreateChannel(ChannelType type)
        {
            var channel = new Channel(this, type);
            channels.Add(channel);
            return channel;
        }

        // Answers a client's handshake with whether the local player is in VR, when the protocols match.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleHandshakeRequest(ushort sender, ushort protocol)
        {
            if (protocol != PROTOCOL_VERSION || !clients.TryGetValue(sender, out var client))
                return;
            SendPacket(PacketType.HandshakeResponse, new[] { (byte)(VRSession.InVR ? 1 : 0) }, new[] { client });
        }

        internal void SendPacket(PacketType type, byte[] payload, ClientInfo[] clients)
        {
            var packet = new SentPacket { Type = type, Recipients = clients.Select(c => c.Id).ToArray() };
            if (type == PacketType.Channel)
            {
                packet.Channel = (ChannelType)payload[0];
                packet.Payload = payload.Skip(1).ToArray();
            }
            else
            {
                packet.Payload = (byte[])payload.Clone();
            }
            Outbox.Add(packet);
        }

        internal void SendChannelPacket(ChannelType type, byte[] data)
        {
            var payload = new byte[data.Length + 1];
            payload[0] = (byte)type;
            Buffer.BlockCopy(data, 0, payload, 1, data.Length);
            SendPacket(PacketType.Channel, payload, clients.Values.ToArray());
        }

        internal void RemovePlayer(VRNetPlayer player)
        {
            foreach (var id in players.Where(p => ReferenceEquals(p.Value, player)).Select(p => p.Key).ToList())
                players.Remove(id);
        }

        private void AddVRPlayer(ushort voiceId, PlayerControllerB player)
        {
            if (player == null)
                return;
            var existing = player.GetComponent<VRNetPlayer>();
            players[voiceId] = existing != null ? existing : player.gameObject.AddComponent<VRNetPlayer>();
        }
    }

    public class Channel
    {
        private readonly NetworkSystem network;

        public ChannelType Type { get; }

        public event Action<ushort, BinaryReader> OnPacketReceived;

        internal Channel(NetworkSystem network, ChannelType type)
        {
            this.network = network;
            Type = type;
        }

        public void SendPacket(byte[] data) => network.SendChannelPacket(Type, data);

        // Each listener reads the packet from its start.
        internal void Receive(ushort sender, byte[] data)
        {
            if (OnPacketReceived == null)
                return;
            foreach (Action<ushort, BinaryReader> listener in OnPacketReceived.GetInvocationList())
            {
                using var reader = new BinaryReader(new MemoryStream(data, false));
                listener(sender, reader);
            }
        }
    }

    // A remote VR player's avatar: controllers, head and fingers from the rig packets it receives.
    public class VRNetPlayer : MonoBehaviour
    {
        // One rig sample. Hand positions are local to the player (hands are not turned); finger curls are thumb to pinky.
        public struct Rig
        {
            public Vector3 leftHandPosition;
            public Vector3 rightHandPosition;
            public Vector3 cameraEulers;
            public Vector3 modelOffset;
            public float[] leftFingerCurls, rightFingerCurls;
        }

        private Transform leftController;
        private Transform rightController;
        private Vector3 cameraEulers;
        private Vector3 modelOffset;

        public Bones Bones { get; private set; }
        public PlayerControllerB PlayerController { get; private set; }
        public FingerCurler LeftFingerCurler { get; private set; }
        public FingerCurler RightFingerCurler { get; private set; }

        private void Awake()
        {
            PlayerController = GetComponent<PlayerControllerB>();
            Bones = new Bones(transform);
            leftController = MakeController("Left Controller");
            rightController = MakeController("Right Controller");
            LeftFingerCurler = new FingerCurler();
            RightFingerCurler = new FingerCurler();
        }

        Transform MakeController(string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            return t;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRigDataReceived(Rig rig)
        {
            leftController.localPosition = rig.leftHandPosition;
            leftController.localRotation = Quaternion.identity;
            rightController.localPosition = rig.rightHandPosition;
            rightController.localRotation = Quaternion.identity;
            cameraEulers = rig.cameraEulers;
            modelOffset = rig.modelOffset;
            SetCurls(LeftFingerCurler, rig.leftFingerCurls);
            SetCurls(RightFingerCurler, rig.rightFingerCurls);
        }

        static void SetCurls(FingerCurler curler, float[] curls)
        {
            if (curls == null || curls.Length < 5)
                return;
            curler.thumbFinger.curl = curls[0];
            curler.indexFinger.curl = curls[1];
            curler.middleFinger.curl = curls[2];
            curler.ringFinger.curl = curls[3];
            curler.pinkyFinger.curl = curls[4];
        }

        // Poses the avatar: the model sits at its offset, the hands on the controllers, the head at the camera angles.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            Bones.Body.localPosition = modelOffset;
            Bones.LeftHand.SetPositionAndRotation(leftController.position, leftController.rotation);
            Bones.RightHand.SetPositionAndRotation(rightController.position, rightController.rotation);
            if (PlayerController != null && PlayerController.gameplayCamera != null)
                PlayerController.gameplayCamera.transform.eulerAngles = cameraEulers;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            if (NetworkSystem.Instance != null)
                NetworkSystem.Instance.RemovePlayer(this);
            if (leftController != null)
                Destroy(leftController.gameObject);
            if (rightController != null)
                Destroy(rightController.gameObject);
        }
    }
}
