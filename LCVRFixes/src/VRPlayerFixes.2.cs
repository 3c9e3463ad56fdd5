/*
 * Installs small Harmony patches on LCVR's local VR player, one installer per setting, which
 * Plugin calls only for the enabled settings. These patches latch index and middle finger curls
 * away from the touch threshold, run the right-hand curl update again while an item is held, skip
 * LCVR's pause handling when the pause menu is not actually open, restore the configured render
 * scale after switching to the menu camera, and zero Cruiser input while the VR driver is paused
 * or typing in chat.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LCVR;
using LCVR.Input;
using LCVR.Managers;
using LCVR.Player;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.XR;

namespace LCVRFixes
{
    internal static class VRPlayerFixes
    {
        /// <summary>
        /// One latch pair per finger curler, held weakly so it is released along with the curler.
        /// </summary>
        static readonly ConditionalWeakTable<VRFingerCurler, Latch> latches = new ConditionalWeakTable<VRFingerCurler, Latch>();
        static MethodInfo updateCurls;

        class Latch
        {
            public bool index;
            public bool middle;
        }

        // --- Finger curl hysteresis ---

        public static void ApplyFingerHysteresis()
        {
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(VRFingerCurler), "UpdateCurls"),
                postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(HysteresisPostfix)));
        }

        /// <summary>
        /// Runs after UpdateCurls has written the raw curls, so the adjusted values replace them
        /// for anything that reads them later.
        /// </summary>
        static void HysteresisPostfix(VRFingerCurler __instance)
        {
            var latch = latches.GetOrCreateValue(__instance);
            latch.index = Stabilize(__instance.indexFinger, latch.index);
            latch.middle = Stabilize(__instance.middleFinger, latch.middle);
        }

        // LCVR's touch buttons fire when a finger crosses the 75% curl threshold. A tracked finger
        // that drifts across it then re-triggers the button over and over.
        // Latch the "curling" decision per finger until it's clearly past the other end.
        static bool Stabilize(FingerCurler.Finger finger, bool latched)
        {
            // For example, a finger rising to 0.86 latches; if it then falls to 0.70 it stays
            // latched and reads 0.76, and only below 0.65 does it unlatch. Between 0.65 and 0.85
            // the previous state holds.
            if (finger.curl > 0.85f) latched = true;
            else if (finger.curl < 0.65f) latched = false;

            // Values are nudged to 0.76 or 0.74 only when they sit on the wrong side of 0.75, so
            // 0.75 is crossed only when the latch flips.
            if (latched && finger.curl <= 0.75f) finger.curl = 0.76f;
            else if (!latched && finger.curl > 0.75f) finger.curl = 0.74f;

            return latched;
        }

        // --- Keep reading the right hand while holding something ---

        public static void ApplyRightHandWhileHolding()
        {
            updateCurls = AccessTools.Method(typeof(VRFingerCurler), "UpdateCurls");
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(VRPlayer), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(RightHandPostfix)));
        }

        static void RightHandPostfix(VRPlayer __instance)
        {
            try
            {
                var curler = __instance.RightFingerCurler;
                // Runs the update only while an item is held and the curler is enabled.
                if (curler != null && curler.Enabled && __instance.PlayerController.isHoldingObject)
                    updateCurls.Invoke(curler, null);
            }
            catch (Exception ex)
            {
                Plugin.ReportOnce("right-hand finger update", ex);
            }
        }

        // --- Pause menu stranding ---

        public static void ApplyPauseMenuStranding()
        {
            var type = AccessTools.TypeByName("LCVR.Patches.QuickMenuManagerPatches");
            Plugin.Harmony.Patch(
                AccessTools.Method(type, "AfterOpenPauseMenu"),
                prefix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(PausePrefix)));
        }

        /// <summary>
        /// Returning false skips LCVR's AfterOpenPauseMenu, which happens when another mod has
        /// closed the menu; if the player or the menu manager is missing, LCVR's method runs as
        /// normal.
        /// </summary>
        static bool PausePrefix()
        {
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (player == null || player.quickMenuManager == null) return true;
            return player.quickMenuManager.isMenuOpen;
        }

        // --- Pause render scale ---

        public static void ApplyPauseRenderScale()
        {
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(VRSession), nameof(VRSession.SwitchToMenuCamera)),
                postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(RenderScalePostfix)));
        }

        static void RenderScalePostfix()
        {
            // Runs after SwitchToMenuCamera, so the render scale LCVR set there is overwritten
            // with the player's CameraResolution setting.
            XRSettings.eyeTextureResolutionScale = LCVR.Plugin.Config.CameraResolution.Value;
        }

        // --- Cruiser input while driver is paused / chatting ---

        public static void ApplyCruiserPausedInput()
        {
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(VehicleController), "GetVehicleInput"),
                postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(CruiserPostfix)));
        }

        static void CruiserPostfix(VehicleController __instance)
        {
            // Applies only to the local player driving while in VR; other drivers' input is left
            // alone.
            if (!VRSession.InVR || !__instance.localPlayerInControl) return;
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (player == null) return;

            bool paused = player.quickMenuManager != null && player.quickMenuManager.isMenuOpen;
            if (!paused && !player.isTypingChat) return;

            // As a postfix on GetVehicleInput, this replaces whatever input the call just read:
            // steering, throttle and brake are all cleared.
            __instance.moveInputVector = Vector2.zero;
            __instance.drivePedalPressed = false;
            __instance.brakePedalPressed = false;
        }
    }
}
