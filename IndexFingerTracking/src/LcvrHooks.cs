/*
 * Hooks into the target assembly at runtime with Harmony, reaching its types only through
 * reflection. Apply always adds a postfix that can switch OpenXR to multi-pass rendering. When
 * finger tracking is enabled, it also resolves private loader, settings and finger-curler fields.
 * It then adds a postfix that registers HandTrackingFeature and a prefix that overrides
 * UpdateCurls with tracked curls. The static FieldInfo members must be filled before either patch
 * runs, and the order of steps inside Apply ensures this.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;

namespace IndexFingerTracking
{
    // Reflection only: the LCVR assembly isn't on the patcher's compile-time references.
    internal static class LcvrHooks
    {
        public static void Apply(Assembly lcvr)
        {
            // Passing true makes GetType throw when the type is absent, and the field lookups
            // below throw MissingFieldException the same way. A changed target therefore fails
            // once here, where the caller logs it, rather than failing every frame.
            Type loader = lcvr.GetType("LCVR.OpenXR+Loader", true);
            Harmony harmony = new Harmony("landelia.indexfingertracking");
            harmony.Patch(AccessTools.Method(loader, "InitializeScripts"), postfix: new HarmonyMethod(typeof(LcvrHooks), nameof(SetRenderMode)));

            if (!Patcher.Enabled.Value)
            {
                Patcher.Log.LogInfo("Hooked LCVR (render mode only)");
                return;
            }

            Type curler = lcvr.GetType("LCVR.Input.VRFingerCurler", true);
            Type baseCurler = curler.BaseType; // LCVR.Input.FingerCurler
            loaderFeatures = AccessTools.Field(loader, "s_Features") ?? throw new MissingFieldException("LCVR.OpenXR.Loader.s_Features");
            settingsFeatures = AccessTools.Field(typeof(OpenXRSettings), "features") ?? throw new MissingFieldException("OpenXRSettings.features");
            handField = AccessTools.Field(curler, "hand") ?? throw new MissingFieldException("VRFingerCurler.hand");
            forceFistField = AccessTools.Field(baseCurler, "forceFist") ?? throw new MissingFieldException("FingerCurler.forceFist");
            fingerFields = new string[] { "thumbFinger", "indexFinger", "middleFinger", "ringFinger", "pinkyFinger" }
                .Select(name => AccessTools.Field(baseCurler, name) ?? throw new MissingFieldException("FingerCurler." + name))
                .ToArray();
            // The thumb's curl field is resolved from its own field type, so the thumb and the
            // other fingers may use different types.
            thumbCurlField = AccessTools.Field(fingerFields[0].FieldType, "curl");
            curlField = AccessTools.Field(fingerFields[1].FieldType, "curl");

            // These patches come after the lookups because AddFeature and UpdateCurlsPrefix read
            // the static fields set above.
            harmony.Patch(AccessTools.Method(loader, "InitializeScripts"), postfix: new HarmonyMethod(typeof(LcvrHooks), nameof(AddFeature)));
            harmony.Patch(AccessTools.Method(curler, "UpdateCurls"), prefix: new HarmonyMethod(typeof(LcvrHooks), nameof(UpdateCurlsPrefix)));

            Patcher.Log.LogInfo("Hooked LCVR");
        }

        private static void SetRenderMode()
        {
            if (!Patcher.EyesSeparately)
            {
                return;
            }
            // MultiPass renders one image per eye.
            OpenXRSettings.Instance.renderMode = OpenXRSettings.RenderMode.MultiPass;
            Patcher.Log.LogInfo("OpenXR set to one image per eye (per-eye rendering is on)");
        }

        /// <summary>
        /// InitializeScripts may run more than once, so a feature already in the list is skipped
        /// and the same instance is reused. The new array is written to both the loader's static
        /// list and OpenXRSettings so that each one sees the feature.
        /// </summary>
        private static void AddFeature()
        {
            try
            {
                OpenXRFeature[] features = (OpenXRFeature[])loaderFeatures.GetValue(null);
                if (features.Any(f => f is HandTrackingFeature))
                {
                    return;
                }
                if (feature == null)
                {
                    feature = HandTrackingFeature.Create();
                }
                OpenXRFeature[] updated = features.Append(feature).ToArray();
                loaderFeatures.SetValue(null, updated);
                settingsFeatures.SetValue(OpenXRSettings.Instance, updated);
                Patcher.Log.LogInfo("Registered hand tracking OpenXR feature");
            }
            catch (Exception e)
            {
                Patcher.Log.LogError("Failed to register hand tracking feature: " + e);
            }
        }

        /// <summary>
        /// Returning false skips the original UpdateCurls. Returning true lets the button-driven
        /// code run, which happens when there is no feature, when the hand is forced into a fist,
        /// or when no tracking data arrived this frame.
        /// </summary>
        private static bool UpdateCurlsPrefix(object __instance)
        {
            try
            {
                if (feature == null || (bool)forceFistField.GetValue(__instance))
                {
                    return true;
                }

                // "L" selects hand 0, and any other value is treated as the right hand.
                int hand = (string)handField.GetValue(__instance) == "L" ? 0 : 1;
                if (!feature.TryGetCurls(hand, out float[] curls))
                {
                    return true;
                }

                if (!loggedActive)
                {
                    loggedActive = true;
                    Patcher.Log.LogInfo("Receiving finger tracking data, fingers now follow your hands");
                }

                // The 0.95 cap keeps some new data in every frame. Lerp weights the old curl by
                // amount: with 0.5, a tracked 1.0 over a current 0.0 gives 0.5 this frame and 0.75
                // the next.
                float amount = Mathf.Clamp(Patcher.Smoothing.Value, 0f, 0.95f);
                for (int i = 0; i < fingerFields.Length; i++)
                {
                    object finger = fingerFields[i].GetValue(__instance);
                    FieldInfo field = i == 0 ? thumbCurlField : curlField;
                    float current = (float)field.GetValue(finger);
                    field.SetValue(finger, Mathf.Lerp(curls[i], current, amount));
                }
                return false;
            }
            catch (Exception e)
            {
                Patcher.Log.LogError("Finger tracking update failed, falling back to buttons: " + e.Message);
                // Clearing the feature makes every later call return true at the first check, so
                // one failure switches to buttons for the rest of the run.
                feature = null;
                return true;
            }
        }

        /// <summary>
        /// Apply fills all of these fields; the prefix and AddFeature only read them.
        /// </summary>
        private static FieldInfo loaderFeatures;
        private static FieldInfo settingsFeatures;
        private static FieldInfo handField;
        private static FieldInfo forceFistField;
        private static FieldInfo[] fingerFields;
        private static FieldInfo curlField;
        private static FieldInfo thumbCurlField;
        private static HandTrackingFeature feature;
        private static bool loggedActive;
    }
}
