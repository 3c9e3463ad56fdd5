using HarmonyLib;
using LCVR;
using LCVR.Managers;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.XR.OpenXR;

namespace LCVRFixes
{
    // LCVR renders both eyes in a single pass. Mod shaders that don't support that show up wrong or in
    // one eye only; rendering each eye as its own pass makes them show correctly at the cost of extra CPU.
    internal static class RenderEyesSeparately
    {
        static FieldInfo pipelineSettings;

        public static void Apply()
        {
            pipelineSettings = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");

            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(Config), nameof(Config.ApplySettings)),
                postfix: new HarmonyMethod(typeof(RenderEyesSeparately), nameof(Refresh)));
            Plugin.RenderEyesSeparatelyToggle.SettingChanged += (sender, args) => Refresh();
            Refresh();
        }

        internal static void Refresh()
        {
            // Pipeline settings are only touched in VR; also runs after every LCVR settings apply
            // so the choice isn't lost.
            if (!VRSession.InVR) return;
            var asset = QualitySettings.renderPipeline as HDRenderPipelineAsset ?? GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            if (asset == null)
            {
                Plugin.Log.LogWarning("No HDRP asset found; can't change eye rendering");
                return;
            }

            // RenderPipelineSettings is a struct, so the edited copy has to be written back with
            // SetValue.
            var settings = (RenderPipelineSettings)pipelineSettings.GetValue(asset);
            bool wantSingle = !Plugin.RenderEyesSeparatelyToggle.Value;

            // Separate eyes only work if OpenXR was set up for them before the game started; otherwise
            // leave LCVR's default in place.
            if (!wantSingle && OpenXRSettings.Instance.renderMode != OpenXRSettings.RenderMode.MultiPass)
            {
                Plugin.Log.LogWarning("Render eyes separately is on, but OpenXR wasn't set up for it (is BepInEx/patchers/BrinoRex installed? restart the game after changing the setting). Keeping LCVR's default so both eyes still render.");
                wantSingle = true;
            }

            // Skipping an unchanged mode avoids rebuilding the pipeline on every settings apply.
            if (settings.xrSettings.singlePass == wantSingle) return;

            settings.xrSettings.singlePass = wantSingle;
            pipelineSettings.SetValue(asset, settings);
            RebuildPipeline();
            Plugin.Log.LogInfo(wantSingle
                ? "Rendering both eyes in one pass (LCVR default)"
                : "Rendering each eye separately: mod shaders show correctly in both eyes");
        }

        // Restart Unity's render pipeline so the changed eye mode applies right away.
        static void RebuildPipeline()
        {
            // Looked up by name through reflection; if it isn't found, the new mode waits for a
            // restart.
            var cleanup = AccessTools.Method(typeof(RenderPipelineManager), "CleanupRenderPipeline");
            if (cleanup == null)
            {
                Plugin.Log.LogWarning("Couldn't restart the render pipeline; the eye mode applies after a game restart");
                return;
            }
            cleanup.Invoke(null, null);
            Plugin.Log.LogInfo("Restarted the render pipeline so the new eye mode applies everywhere");
        }
    }
}
