using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LCVR.Input;
using LCVR.Managers;
using LCVR.Player;
using UnityEngine;
using UnityEngine.XR;

namespace LCVRFixes;
using Runtime = System.Runtime.CompilerServices;

/// <summary>
/// Small independent patches to LCVR.
/// </summary>
internal static class VRPlayerFixes
{
    private static MethodInfo updateCurls = null!;

    /// <summary>
    /// Weak keys: a curler's latch is dropped along with the curler.
    /// </summary>
    private static readonly Runtime.ConditionalWeakTable<VRFingerCurler, Latch>
        latches = new();

    /// <summary>
    /// Adds hysteresis to LCVR's finger curls: a finger latches closed above 85% curl and open
    /// below 65%, and is kept on its side of the 75% threshold in between.
    /// </summary>
    public static void ApplyFingerHysteresis()
    {
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(VRFingerCurler), nameof(VRFingerCurler.UpdateCurls)),
            postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(HysteresisPostfix)));
    }

    private static void HysteresisPostfix(VRFingerCurler __instance)
    {
        var latch = latches.GetOrCreateValue(__instance);
        latch.index = Stabilize(__instance.indexFinger, latch.index);
        latch.middle = Stabilize(__instance.middleFinger, latch.middle);
    }

    /// <summary>
    /// Between 0.65 and 0.85 the previous side holds. Open at 0.80 → forced to 0.74; above 0.85
    /// latches; back at 0.70 → forced to 0.76; below 0.65 unlatches.
    /// </summary>
    private static bool Stabilize(FingerCurler.Finger finger, bool latched)
    {
        if (finger.curl > 0.85f)
            latched = true;
        else if (finger.curl < 0.65f)
            latched = false;

        // 0.76 and 0.74 sit just either side of 0.75 so the finger stays on its latched side.
        if (latched && finger.curl <= 0.75f)
            finger.curl = 0.76f;
        else if (!latched && finger.curl > 0.75f)
            finger.curl = 0.74f;
        return latched;
    }

    /// <summary>
    /// Updates the right hand's finger curls again after VRPlayer.LateUpdate while an object is
    /// held, so the fingers keep following the controller.
    /// </summary>
    public static void ApplyRightHandWhileHolding()
    {
        // Looked up once; RightHandPostfix invokes it on every LateUpdate.
        updateCurls = AccessTools.Method(typeof(VRFingerCurler), "UpdateCurls");
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(VRPlayer), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(RightHandPostfix)));
    }

    private static void RightHandPostfix(VRPlayer __instance)
    {
        try
        {
            var curler = __instance.RightFingerCurler;
            // Only while holding something; otherwise LCVR's own curl update stands.
            if (curler != null && curler.Enabled && __instance.PlayerController.isHoldingObject)
                updateCurls.Invoke(curler, null);
        }
        catch (Exception exception)
        {
            Plugin.ReportOnce("right-hand finger update", exception);
        }
    }

    /// <summary>
    /// Only runs LCVR's after-pause-menu handling while the quick menu is actually open.
    /// </summary>
    public static void ApplyPauseMenuStranding()
    {
        var patches = AccessTools.TypeByName(
            "LCVR.Patches.QuickMenuManagerPatches");
        Plugin.Harmony.Patch(AccessTools.Method(patches, "AfterOpenPauseMenu"),
            prefix: new HarmonyMethod(typeof(VRPlayerFixes),
                nameof(PausePrefix)));
    }

    /// <summary>
    /// False skips LCVR's handler. With no local player or quick menu manager, true lets it run
    /// unchanged.
    /// </summary>
    private static bool PausePrefix()
    {
        var controller = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        return controller != null && controller.quickMenuManager != null
            ? controller.quickMenuManager.isMenuOpen : true;
    }

    /// <summary>
    /// Reasserts the configured eye texture scale whenever the menu camera is switched to.
    /// </summary>
    public static void ApplyPauseRenderScale()
    {
        Plugin.Harmony.Patch(AccessTools.Method(typeof(VRSession), nameof(VRSession.SwitchToMenuCamera)),
            postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(RenderScalePostfix)));
    }

    private static void RenderScalePostfix()
    {
        // Reapplied on every switch to the menu camera.
        XRSettings.eyeTextureResolutionScale = LCVR.Plugin.Config.CameraResolution.Value;
    }

    /// <summary>
    /// Zeroes a driven cruiser's movement and pedal inputs while the quick menu or chat is open.
    /// </summary>
    public static void ApplyCruiserPausedInput()
    {
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(VehicleController), nameof(VehicleController.GetVehicleInput)),
            postfix: new HarmonyMethod(typeof(VRPlayerFixes), nameof(CruiserPostfix)));
    }

    private static void CruiserPostfix(VehicleController __instance)
    {
        if (!VRSession.InVR || !__instance.localPlayerInControl)
            return;

        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (player == null)
            return;

        // Inputs are kept unless the quick menu is open or chat is being typed.
        if (!(player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) && !player.isTypingChat)
            return;

        __instance.moveInputVector = Vector2.zero;
        __instance.drivePedalPressed = false;
        __instance.brakePedalPressed = false;
    }

    /// <summary>per-curler latch state for ApplyFingerHysteresis</summary>
    private class Latch
    {
        public bool index, middle;
    }
}
