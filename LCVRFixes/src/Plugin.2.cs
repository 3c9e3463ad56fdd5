/*
 * Entry point: on load it binds every setting, runs a one-time migration when no config file
 * existed yet, and installs the toggled fixes. Each fix is installed inside its own try, so a
 * patch that fails is logged and skipped and the rest still load. The fix classes read their
 * settings and log through the static fields set here. They report repeated runtime errors through
 * ReportOnce, which logs each site only once. Last, it creates a persistent hidden object that
 * carries the Watchdog, the shader fixer and, if enabled at startup, the WristInventory component.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace LCVRFixes
{
    /// <summary>
    /// The hard dependency makes BepInEx load this plugin only after LCVR, and not at all without
    /// it; the soft dependency only affects load order when that plugin is present.
    /// </summary>
    [BepInPlugin(Guid, "Jalviria's LCVR Fixes", "2.0.1")]
    [BepInDependency("io.daxcess.lcvr", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so all of this plugin's patches are registered
        /// under it.
        /// </summary>
        public const string Guid = "jalviria.lcvrfixes";
        public const string Name = "Jalviria's LCVR Fixes";
        public const string Version = "2.0.1";

        /// <summary>
        /// Assigned at the start of Awake; every fix class logs through this field, so it is null
        /// until the plugin has loaded.
        /// </summary>
        internal static new ManualLogSource Log = null!;
        /// <summary>
        /// Shared by all fix classes to install their patches; created in Awake before any fix is
        /// applied.
        /// </summary>
        internal static Harmony Harmony = null!;

        /// <summary>
        /// The config entries below stay null until Awake binds them, so fix code that reads them
        /// must not run earlier.
        /// </summary>
        internal static ConfigEntry<bool> RenderEyesSeparatelyToggle = null!;
        internal static ConfigEntry<bool> WristInventoryEnabled = null!;
        internal static ConfigEntry<int> WristInventorySlots = null!;
        internal static ConfigEntry<WristPlacement> WristPlacement = null!;
        internal static ConfigEntry<string> WristSavedPosition = null!;
        internal static ConfigEntry<string> WristSavedRotation = null!;
        internal static ConfigEntry<float> WristGrabHoldSeconds = null!;
        internal static ConfigEntry<bool> FingerHysteresis = null!;
        internal static ConfigEntry<bool> RightHandFingersWhileHolding = null!;
        internal static ConfigEntry<bool> PauseMenuStranding = null!;
        internal static ConfigEntry<bool> PauseRenderScale = null!;
        internal static ConfigEntry<bool> CruiserPausedInput = null!;
        internal static ConfigEntry<bool> AnnounceVR = null!;
        internal static ConfigEntry<bool> ItemErrors = null!;
        internal static ConfigEntry<bool> PlayerIdMixup = null!;
        internal static ConfigEntry<bool> StuckLeverAndGearStick = null!;
        internal static ConfigEntry<bool> MuffleFixes = null!;
        internal static ConfigEntry<bool> LateJoinHands = null!;
        internal static ConfigEntry<bool> SmoothRemoteHands = null!;
        /// <summary>
        /// The two smoothing values are rates per second used by RemoteHands, where any value below
        /// 1 is treated as 1.
        /// </summary>
        internal static ConfigEntry<float> RemoteHandSmoothing = null!;
        internal static ConfigEntry<float> RemoteFingerSmoothing = null!;

        void Awake()
        {
            Log = base.Logger;
            Harmony = new Harmony(Guid);

            // Checked before any Bind call, because binding entries can write the config file,
            // after which the file would exist even on a first run.
            var firstRun = !System.IO.File.Exists(Config.ConfigFilePath);

            RenderEyesSeparatelyToggle = Config.Bind("Rendering", "RenderEyesSeparately", true,
                "Render each eye as its own pass. Fixes every mod object/shader that floats, wobbles or shows in one eye (cosmetics, scrap, interiors, ship parts) at the cost of extra CPU. Restart the game after changing it: OpenXR has to be set up for it before the game starts.");

            WristInventoryEnabled = Config.Bind("Wrist inventory", "Enabled", true,
                "Show your inventory as a strip along your left forearm when you look at it; poke a slot with your right index finger to switch to it.");
            WristInventorySlots = Config.Bind("Wrist inventory", "Slots", 4,
                "How many inventory slots to show on the strip (4 = the normal slots; ReservedItemSlots' key/lockpicker slots come after these).");
            // The enum type is written out in full because the field named WristPlacement hides
            // the type name inside this class.
            WristPlacement = Config.Bind("Wrist inventory", "Placement", LCVRFixes.WristPlacement.FollowEyes,
                "FollowEyes: the strip turns around your forearm to face you. Fixed: it stays where you put it. Grab the handle with your right hand to place it (switches to Fixed); poke the red button to go back to FollowEyes.");
            WristSavedPosition = Config.Bind("Wrist inventory", "SavedPosition", "",
                "Set automatically when you drop the strip after grabbing it. Clear to forget.");
            WristSavedRotation = Config.Bind("Wrist inventory", "SavedRotation", "",
                "Set automatically when you drop the strip after grabbing it. Clear to forget.");
            WristGrabHoldSeconds = Config.Bind("Wrist inventory", "GrabHoldSeconds", 3f,
                "How long you have to keep your hand closed on the handle (a ring fills up) before the strip comes loose. 0 = grab instantly.");

            FingerHysteresis = Config.Bind("VR player", "FingerHysteresis", true,
                "Stop touch buttons (light switches, breakers, car horn, charger) from re-triggering when a tracked finger hovers around LCVR's 75% curl threshold.");
            RightHandFingersWhileHolding = Config.Bind("VR player", "RightHandFingersWhileHolding", true,
                "Keep reading right-hand finger curls while holding an item, so finger gestures and what other players see don't freeze.");
            PauseMenuStranding = Config.Bind("VR player", "PauseMenuStranding", true,
                "Don't enter LCVR's pause scene when another mod (TooManyEmotes, GeneralImprovements build mode) cancelled the pause menu.");
            PauseRenderScale = Config.Bind("VR player", "PauseRenderScale", true,
                "Keep your configured render scale while paused instead of LCVR's forced 1.2 (avoids a stutter every time you pause).");
            CruiserPausedInput = Config.Bind("VR player", "CruiserPausedInput", true,
                "Stop the Cruiser from accelerating while the VR driver has the pause menu open or is typing in chat.");
            AnnounceVR = Config.Bind("VR player", "AnnounceVR", true,
                "Keep telling other players you're in VR, so they always see your hands and fingers. LCVR sometimes misses you when you join a lobby that's already running. Others only need LCVR for this.");

            ItemErrors = Config.Bind("Everyone", "ItemErrors", true,
                "Stop LCVR's per-frame errors and frozen items when held items have missing or unloaded item data (modded scrap, mid-round joins).");
            PlayerIdMixup = Config.Bind("Everyone", "PlayerIdMixup", true,
                "Fix LCVR mixing up voice-chat IDs with player slots, which applied VR item offsets / flashlight sync / muffling to the wrong player.");
            StuckLeverAndGearStick = Config.Bind("Everyone", "StuckLeverAndGearStick", true,
                "Release the ship lever and Cruiser gear stick if the VR player holding them leaves or disconnects.");
            MuffleFixes = Config.Bind("Everyone", "MuffleFixes", true,
                "Muffle (hand over mouth) the right player, clear it when they leave, and unmuffle when grabbing a two-handed item.");
            LateJoinHands = Config.Bind("Everyone", "LateJoinHands", true,
                "Start sending VR hand data to players who join mid-round right away instead of after up to 10 seconds.");

            SmoothRemoteHands = Config.Bind("Remote hands", "SmoothRemoteHands", true,
                "Smooth other VR players' hands, head and fingers on your screen and remove the backwards body snap when they walk in roomscale.");
            RemoteHandSmoothing = Config.Bind("Remote hands", "HandSmoothing", 18f,
                "How quickly remote hands follow new data. Higher = snappier, lower = smoother.");
            RemoteFingerSmoothing = Config.Bind("Remote hands", "FingerSmoothing", 15f,
                "How quickly remote fingers follow new data. Higher = snappier, lower = smoother.");

            // ShaderFixer binds its own four entries and hands them back through out parameters;
            // binding them before the migration puts them in Config when it runs, and they are
            // passed on to Init below.
            VRShaderFix.ShaderFixer.Bind(Config, out var fixBloom, out var fixOutline, out var fixTransparency, out var fixOther);

            // Runs only when no config file existed before this launch, and only after every entry
            // has been bound.
            if (firstRun)
                ConfigMigration.FromOldPlugins(Config);

            // Called regardless of its toggle, because Refresh reads the toggle itself and also
            // reacts to later changes; it is not routed through Apply, so it gets its own try.
            try { RenderEyesSeparately.Apply(); }
            catch (Exception ex) { Log.LogError($"Couldn't set up per-eye rendering, skipping it: {ex}"); }

            // Each toggle is read once here: a fix that is off at launch is never patched in
            // during this session.
            Apply("finger hysteresis", FingerHysteresis, VRPlayerFixes.ApplyFingerHysteresis);
            Apply("right-hand fingers while holding", RightHandFingersWhileHolding, VRPlayerFixes.ApplyRightHandWhileHolding);
            Apply("pause menu stranding", PauseMenuStranding, VRPlayerFixes.ApplyPauseMenuStranding);
            Apply("pause render scale", PauseRenderScale, VRPlayerFixes.ApplyPauseRenderScale);
            Apply("Cruiser input while paused", CruiserPausedInput, VRPlayerFixes.ApplyCruiserPausedInput);
            Apply("VR announce", AnnounceVR, EveryoneFixes.ApplyAnnounceVR);
            Apply("item errors", ItemErrors, EveryoneFixes.ApplyItemErrors);
            Apply("player ID mix-up", PlayerIdMixup, EveryoneFixes.ApplyPlayerIdMixup);
            Apply("stuck lever and gear stick", StuckLeverAndGearStick, EveryoneFixes.ApplyStuckLeverAndGearStick);
            Apply("muffle fixes", MuffleFixes, EveryoneFixes.ApplyMuffleFixes);
            Apply("late-join hands", LateJoinHands, EveryoneFixes.ApplyLateJoinHands);
            Apply("smooth remote hands", SmoothRemoteHands, RemoteHands.Apply);

            // DontDestroyOnLoad keeps the object and its components across scene loads;
            // HideAndDontSave hides it from the hierarchy and keeps it out of scene saving and
            // unloading.
            var go = new GameObject("BrinoRex");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Watchdog>();
            // Checked once at startup; changing the setting later does not add or remove this
            // component here.
            if (WristInventoryEnabled.Value) go.AddComponent<WristInventory>();
            // Init receives the logger and the four entries returned by Bind earlier in Awake.
            go.AddComponent<VRShaderFix.ShaderFixer>().Init(Log, fixBloom, fixOutline, fixTransparency, fixOther);
        }

        /// <summary>
        /// Does nothing when the toggle is off; otherwise it runs the installer, logs success, and
        /// turns any exception into an error log so Awake continues with the next fix.
        /// </summary>
        static void Apply(string name, ConfigEntry<bool> toggle, Action apply)
        {
            if (!toggle.Value) return;
            try
            {
                apply();
                Log.LogInfo($"Applied {name}");
            }
            catch (Exception ex)
            {
                Log.LogError($"Couldn't apply {name}, skipping it: {ex}");
            }
        }

        /// <summary>
        /// Logs only the first exception for each distinct where key, as a warning with the
        /// exception's type name and message but no stack trace. Any later exception with the same
        /// key is dropped, even one of a different type. This lets per-frame patches fail without
        /// flooding the log.
        /// </summary>
        internal static void ReportOnce(string where, Exception ex)
        {
            if (reported.Add(where))
                Log.LogWarning($"Suppressed error in {where}: {ex.GetType().Name}: {ex.Message}");
        }

        /// <summary>
        /// Never cleared, so a site stays silenced for the rest of the game session.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> reported = new System.Collections.Generic.HashSet<string>();
    }
}
