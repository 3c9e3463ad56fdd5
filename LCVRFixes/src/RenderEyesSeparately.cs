using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using LCVR;
using LCVR.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.XR.OpenXR;

namespace LCVRFixes;

/// <summary>
/// Makes HDRP render each eye in its own pass instead of rendering both at once (LCVR's
/// default), so mod shader effects show correctly in both eyes.
/// </summary>
internal static class RenderEyesSeparately
{
    /// <summary>
    /// Set once by Apply; Refresh dereferences it unchecked, so Apply must run before any Refresh.
    /// </summary>
    private static FieldInfo? pipelineSettings;

    public static void Apply()
    {
        pipelineSettings = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");

        // LCVR re-applies its settings, resetting singlePass. Re-apply after that.
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(Config), nameof(Config.ApplySettings)),
            postfix: new HarmonyMethod(typeof(RenderEyesSeparately), nameof(Refresh)));

        Plugin.RenderEyesSeparatelyToggle.SettingChanged += (_, _) => Refresh();

        Refresh();
    }

    internal static void Refresh()
    {
        // Outside VR the pipeline asset is left untouched.
        if (!VRSession.InVR) return;

        // A pipeline assigned to the quality level takes priority over the project-wide default.
        var asset = QualitySettings.renderPipeline as HDRenderPipelineAsset
                    ?? GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
        if (asset == null)
        {
            Plugin.Log.LogWarning("No HDRP asset found; can't change eye rendering");
            return;
        }

        // RenderPipelineSettings is a struct, so this is a copy; the edit only lands once it is
        // written back with SetValue.
        var settings = (RenderPipelineSettings)pipelineSettings!.GetValue(asset)!;
        bool singlePass = !Plugin.RenderEyesSeparatelyToggle.Value;

        // Rendering each eye separately needs OpenXR set up for multi-pass; otherwise keep the
        // default so both eyes still render.
        if (!singlePass && OpenXRSettings.Instance.renderMode != OpenXRSettings.RenderMode.MultiPass)
        {
            Plugin.Log.LogWarning(
                "Render eyes separately is on, but OpenXR wasn't set up for it (is BepInEx/patchers/BrinoRex installed? restart the game after changing the setting). Keeping LCVR's default so both eyes still render.");
            // Falling back here means the toggle alone can't leave OpenXR single-pass while HDRP
            // renders per eye.
            singlePass = true;
        }

        // ApplySettings calls this often; skipping an unchanged mode avoids a pipeline rebuild
        // each time.
        if (settings.xrSettings.singlePass == singlePass) return;

        settings.xrSettings.singlePass = singlePass;
        pipelineSettings.SetValue(asset, settings);

        // Changing the asset alone has no effect until the pipeline is rebuilt.
        RebuildPipeline();
        Plugin.Log.LogInfo(singlePass
            ? "Rendering both eyes in one pass (LCVR default)"
            : "Rendering each eye separately: mod shaders show correctly in both eyes");
    }

    private static void RebuildPipeline()
    {
        var cleanup = AccessTools.Method(typeof(RenderPipelineManager), "CleanupRenderPipeline");
        if (cleanup == null)
        {
            Plugin.Log.LogWarning("Couldn't restart the render pipeline; the eye mode applies after a game restart");
            return;
        }
        // Static, non-public and parameterless; it disposes the current pipeline so the next one
        // is built from the edited asset.
        cleanup.Invoke(null, null);
        Plugin.Log.LogInfo("Restarted the render pipeline so the new eye mode applies everywhere");
    }
}
