// Stand-in for the LCVR mod: its plugin entry point and its settings.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LCVR.Managers;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.XR;

namespace LCVR
{
    [BepInPlugin("io.daxcess.lcvr", "LCVR", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public new static Config Config { get; private set; }
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Config = new Config(base.Config);
            Assets.AssetManager.LoadAssets();
            Networking.NetworkSystem.Create();
            new Harmony("io.daxcess.lcvr").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("LCVR loaded");
        }
    }

    public class Config
    {
        public ConfigEntry<bool> DisableVR { get; }
        public ConfigEntry<float> CameraResolution { get; }

        public Config(ConfigFile file)
        {
            DisableVR = file.Bind("General", "DisableVR", false, "Play the round without VR.");
            CameraResolution = file.Bind("Rendering", "CameraResolution", 1f,
                new ConfigDescription("Resolution scale of the VR eye textures.", new AcceptableValueRange<float>(0.05f, 1.5f)));
            CameraResolution.SettingChanged += (_, _) =>
            {
                if (VRSession.InVR)
                    ApplySettings();
            };
        }

        // Puts HDRP back to rendering both eyes in one pass and applies the eye texture scale.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplySettings()
        {
            if (QualitySettings.renderPipeline is HDRenderPipelineAsset asset)
            {
                var field = typeof(HDRenderPipelineAsset).GetField("m_RenderPipelineSettings", BindingFlags.NonPublic | BindingFlags.Instance);
                var settings = (RenderPipelineSettings)field.GetValue(asset);
                settings.xrSettings.singlePass = true;
                field.SetValue(asset, settings);
            }
            XRSettings.eyeTextureResolutionScale = Plugin.Config.CameraResolution.Value;
        }
    }
}
