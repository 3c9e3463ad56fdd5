// Stand-in for the LCVR mod's interactions: muffling (hand over mouth) and the ship lever (plain: hand input is set by a test).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Networking;
using UnityEngine;

namespace LCVR.Physics.Interactions
{
    // Who is muffled: remote players by voice id (from their muffle packets) and the local player.
    public class MuffleManager : MonoBehaviour
    {
        private readonly HashSet<ushort> muffledPlayers = new HashSet<ushort>();
        private Channel channel;

        public bool LocalMuffled { get; private set; }

        internal HashSet<ushort> MuffledPlayers => muffledPlayers;

        private void Awake()
        {
            var network = NetworkSystem.Instance;
            if (network == null)
                return;
            channel = network.CreateChannel(ChannelType.Muffle);
            channel.OnPacketReceived += OnPacketReceived;
        }

        private void OnDestroy()
        {
            if (channel != null)
                channel.OnPacketReceived -= OnPacketReceived;
        }

        // Records the local muffled state and tells the other players when it changes.
        public void SetLocalMuffled(bool muffled)
        {
            if (LocalMuffled == muffled)
                return;
            LocalMuffled = muffled;
            channel?.SendPacket(new[] { (byte)(muffled ? 1 : 0) });
        }

        private void OnPacketReceived(ushort sender, BinaryReader reader)
        {
            if (reader.ReadBoolean())
                muffledPlayers.Add(sender);
            else
                muffledPlayers.Remove(sender);
        }
    }

    // The local player's hand over their own mouth.
    public class Muffler : MonoBehaviour
    {
        // Stand-in input: a hand is over the mouth.
        public bool HandOverMouth;

        public bool Muffled { get; private set; }

        // Only the start of muffling is reported; letting go leaves the local muffled state set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (HandOverMouth == Muffled)
                return;
            Muffled = HandOverMouth;
            if (Muffled && VRSession.Instance != null && VRSession.Instance.MuffleManager != null)
                VRSession.Instance.MuffleManager.SetLocalMuffled(true);
        }
    }

    [HarmonyPatch]
    internal static class UniversalMufflePatches
    {
        // Low-passes the voices of muffled players. It takes the voice id as the player's slot.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdatePlayerVoiceEffects))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnUpdatePlayerVoiceEffects(StartOfRound __instance)
        {
            var session = VRSession.Instance;
            if (session == null || session.MuffleManager == null)
                return;
            var players = __instance.allPlayerScripts;
            foreach (ushort id in session.MuffleManager.MuffledPlayers)
            {
                if (id >= players.Length || players[id] == null || players[id].currentVoiceChatAudioSource == null)
                    continue;
                var occlude = players[id].currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
                if (occlude == null)
                    continue;
                occlude.overridingLowPass = true;
                occlude.lowPassOverride = 1000f;
            }
        }
    }

    public class ShipLever : MonoBehaviour
    {
        public enum Actor : int
        {
            None,
            VR,
            Released,
        }

        public enum TriggerDirection
        {
            None,
        }

        public Actor currentActor;
        public Transform rotateTo;
        public Animator animator;
        public TriggerDirection shouldTrigger;

        private void Awake()
        {
            if (animator == null)
                animator = GetComponent<Animator>();
            if (animator == null)
                animator = gameObject.AddComponent<Animator>();
        }

        // Stand-in: a remote VR player's hand takes the lever; it follows that hand and the animation stops.
        public void GrabByVR(Transform hand)
        {
            currentActor = Actor.VR;
            rotateTo = hand;
            if (animator != null)
                animator.enabled = false;
        }
    }
}
