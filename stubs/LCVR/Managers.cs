// Stand-in for the LCVR mod: the VR session (start/stop, cameras, haptics) and the spectator teleport.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LCVR.Networking;
using LCVR.Player;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR;

namespace LCVR.Managers
{
    public class VRSession : MonoBehaviour
    {
        public struct Vibration
        {
            public XRNode node;
        }

        public static VRSession Instance { get; private set; }
        public static bool InVR { get; private set; }

        // Stand-in: every controller buzz, in order.
        public static readonly List<Vibration> Vibrations = new List<Vibration>();

        public VRPlayer LocalPlayer;
        public Camera MainCamera;
        public LCVR.Physics.Interactions.MuffleManager MuffleManager;
        // Stand-in: true while the player is in LCVR's pause scene (the menu camera).
        public bool InPauseScene;

        private void Awake()
        {
            Instance = this;
            MuffleManager = gameObject.AddComponent<LCVR.Physics.Interactions.MuffleManager>();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
                InVR = false;
            }
        }

        // Starts VR for the round's local player.
        public static void StartVR(StartOfRound round)
        {
            if (InVR || round == null || round.localPlayerController == null)
                return;

            LCVR.OpenXR.Loader.InitializeScripts();
            OpenXRRuntime.CreateInstance(LCVR.OpenXR.Loader.s_Features);
            InVR = true;

            var go = new GameObject("VR Session");
            DontDestroyOnLoad(go);
            var session = go.AddComponent<VRSession>();
            var player = round.localPlayerController;
            session.MainCamera = player.gameplayCamera;
            Config.ApplySettings();
            session.LocalPlayer = player.gameObject.AddComponent<VRPlayer>();
            Plugin.Log.LogInfo("Started VR");
        }

        // Stand-in: leaves VR (the session and the local VR player are gone at the end of the frame).
        public static void StopVR()
        {
            var session = Instance;
            if (session != null)
            {
                if (session.LocalPlayer != null)
                    Destroy(session.LocalPlayer);
                Destroy(session.gameObject);
            }
            Instance = null;
            if (InVR)
                OpenXRRuntime.DestroyInstance();
            InVR = false;
        }

        public static bool VibrateController(XRNode node, float amplitude, float seconds)
        {
            Vibrations.Add(new Vibration { node = node });
            return true;
        }

        // The pause scene renders at a fixed 1.2 eye texture scale.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToMenuCamera()
        {
            InPauseScene = true;
            XRSettings.eyeTextureResolutionScale = 1.2f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToGameCamera()
        {
            InPauseScene = false;
            XRSettings.eyeTextureResolutionScale = Plugin.Config.CameraResolution.Value;
        }
    }

    public static class SpectatingManager
    {
        // Moves the (spectating) local player to a VR player's body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TeleportToPlayer(PlayerControllerB player)
        {
            if (!NetworkSystem.Instance.TryGetPlayer((ushort)player.playerClientId, out var vrPlayer))
                return;
            var local = StartOfRound.Instance.localPlayerController;
            local.transform.position = vrPlayer.transform.position;
        }
    }
}
