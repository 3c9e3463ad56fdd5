/*
 * Entry point of the BepInEx plugin. Awake binds every setting into static ConfigEntry fields that
 * the feature classes read, and copies settings from the 1.x plugins when the config file is new.
 * It then turns on each feature behind its own try/catch, so one failure doesn't stop the rest.
 * Last, it builds one persistent host GameObject and adds the runtime components the settings ask
 * for. The order matters: the fresh-file check comes before any Bind, migration comes before the
 * toggles are read, and per-eye rendering comes before terrain-as-mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LCVRFixes;

/// <summary>
/// BepInEx refuses to load this plugin when LCVR is absent (hard dependency). The soft dependencies
/// only make this plugin load after those mods when they are installed.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("io.daxcess.lcvr", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
// Optional: terrain as mesh looks best with TerraMesh; without it the ground shows a single texture.
[BepInDependency("voxx.TerraMesh", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The Guid is also the Harmony instance ID made in Awake, so every patch made through Harmony
    /// is filed under this ID.
    /// </summary>
    public const string Guid = "jalviria.lcvrfixes";
    public const string Name = "Jalviria's LCVR Fixes";
    public const string Version = "2.0.2";

    /// <summary>
    /// Set at the start of Awake; ReportOnce, Apply and the error handlers in Awake all write
    /// through it.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Created once in Awake and kept static so other classes in the assembly can use the same
    /// instance.
    /// </summary>
    internal static Harmony Harmony;

    internal static ConfigEntry<bool> RenderEyesSeparatelyToggle;
    /// <summary>
    /// Read twice at startup: it gates TerrainMeshes.Apply and the TerrainMeshes.Guard component.
    /// Changing it later has no effect on either until the next launch.
    /// </summary>
    internal static ConfigEntry<bool> TerrainAsMesh;

    internal static ConfigEntry<bool> WristInventoryEnabled;
    /// <summary>
    /// No AcceptableValueRange is attached, so any int can be stored here.
    /// </summary>
    internal static ConfigEntry<int> WristInventorySlots;
    /// <summary>
    /// This field has the same name as the enum type, so inside this class the enum has to be
    /// written as LCVRFixes.WristPlacement.
    /// </summary>
    internal static ConfigEntry<WristPlacement> WristPlacement;
    /// <summary>
    /// Empty by default, meaning nothing has been saved. SavedRotation below follows the same rule.
    /// </summary>
    internal static ConfigEntry<string> WristSavedPosition;
    internal static ConfigEntry<string> WristSavedRotation;
    internal static ConfigEntry<float> WristGrabHoldSeconds;

    internal static ConfigEntry<bool> FingerHysteresis;
    internal static ConfigEntry<bool> RightHandFingersWhileHolding;
    internal static ConfigEntry<bool> PauseMenuStranding;
    internal static ConfigEntry<bool> PauseRenderScale;
    internal static ConfigEntry<bool> CruiserPausedInput;
    internal static ConfigEntry<bool> AnnounceVR;

    internal static ConfigEntry<bool> ArmReachEnabled;
    internal static ConfigEntry<float> ArmReach;
    /// <summary>
    /// Kept apart from ArmReach so that a hand-set reach (non-zero ArmReach) and the measured value
    /// don't overwrite each other.
    /// </summary>
    internal static ConfigEntry<float> LearnedArmReach;
    internal static ConfigEntry<float> LeftWristTwist;
    internal static ConfigEntry<float> RightWristTwist;
    internal static ConfigEntry<float> WristBend;

    internal static ConfigEntry<bool> ItemErrors;
    internal static ConfigEntry<bool> PlayerIdMixup;
    internal static ConfigEntry<bool> StuckLeverAndGearStick;
    internal static ConfigEntry<bool> MuffleFixes;
    internal static ConfigEntry<bool> LateJoinHands;

    internal static ConfigEntry<bool> SmoothRemoteHands;
    internal static ConfigEntry<float> RemoteHandSmoothing;
    internal static ConfigEntry<float> RemoteFingerSmoothing;

    internal static ConfigEntry<bool> PushPlayers;
    internal static ConfigEntry<bool> AllowBeingPushed;
    internal static ConfigEntry<float> PushStrength;
    internal static ConfigEntry<float> TwoHandPushStrength;
    internal static ConfigEntry<float> TwoHandPushLift;

    internal static ConfigEntry<bool> BodyGrabPoints;

    // Errors in per-frame code would repeat the same log line every frame, so each spot is
    // reported only once.
    private static readonly HashSet<string> reported = new HashSet<string>();

    /// <summary>
    /// HashSet.Add returns false for a key it already holds, so only the first call for each
    /// distinct where string logs anything. For example, three calls with "X" produce one warning.
    /// Keys are never removed, so a spot stays silent for the rest of the process.
    /// </summary>
    internal static void ReportOnce(string where, Exception ex)
    {
        if (!reported.Add(where))
        {
            return;
        }
        // Only the exception's type name and message are logged here, with no stack trace.
        Log.LogWarning($"Suppressed error in {where}: {ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>
    /// BepInEx calls Awake once when it loads the plugin. Everything below runs in order on that
    /// call.
    /// </summary>
    private void Awake()
    {
        // Assigned first because every Apply call and catch block below logs through it.
        Log = Logger;
        Harmony = new Harmony(Guid);

        // A brand new config file: pick up settings from the 1.x plugins this mod replaced, so the
        // 1.x DLLs can be removed without losing them. The check has to come before the sections
        // are bound, since binding writes the file.
        bool freshConfig = !File.Exists(Config.ConfigFilePath);

        RenderEyesSeparatelyToggle = Config.Bind(
            "Rendering", "RenderEyesSeparately", true,
            "Render each eye as its own pass. Fixes every mod object/shader that floats, wobbles or " +
            "shows in one eye (cosmetics, scrap, interiors, ship parts) at the cost of extra CPU. " +
            "Restart the game after changing it: OpenXR has to be set up for it before the game starts.");

        TerrainAsMesh = Config.Bind(
            "Rendering", "TerrainAsMesh", true,
            "While rendering eyes separately, draw moon terrain as an ordinary mesh. Unity can't draw " +
            "terrain per eye, so without this the right eye freezes on terrain moons (March, for one). " +
            "Grass isn't copied, so those moons look barer. Only changes how it looks for you. Looks " +
            "best with TerraMesh installed; without it the ground shows a single texture.");

        // Wrist inventory
        WristInventoryEnabled = Config.Bind("Wrist inventory", "Enabled", true,
            "Show your inventory as a strip along your left forearm when you look at it; poke a slot with " +
            "your right index finger to switch to it.");
        WristInventorySlots = Config.Bind("Wrist inventory", "Slots", 4,
            "How many inventory slots to show on the strip (4 = the normal slots; ReservedItemSlots' " +
            "key/lockpicker slots come after these).");
        // Written with the namespace because the static field WristPlacement hides the enum type
        // of the same name.
        WristPlacement = Config.Bind("Wrist inventory", "Placement", LCVRFixes.WristPlacement.FollowEyes,
            "FollowEyes: the strip turns around your forearm to face you. Fixed: it stays where you put it. " +
            "Grab the handle with your right hand to place it (switches to Fixed); poke the red button to " +
            "go back to FollowEyes.");
        WristSavedPosition = Config.Bind("Wrist inventory", "SavedPosition", "",
            "Set automatically when you drop the strip after grabbing it. Clear to forget.");
        WristSavedRotation = Config.Bind("Wrist inventory", "SavedRotation", "",
            "Set automatically when you drop the strip after grabbing it. Clear to forget.");
        // Stored as seconds. 0 skips the hold, as the description says.
        WristGrabHoldSeconds = Config.Bind("Wrist inventory", "GrabHoldSeconds", 3f,
            "How long you have to keep your hand closed on the handle (a ring fills up) before the strip " +
            "comes loose. 0 = grab instantly.");

        FingerHysteresis = Config.Bind("VR player", "FingerHysteresis", true,
            "Stop touch buttons (light switches, breakers, car horn, charger) from re-triggering when a " +
            "tracked finger hovers around LCVR's 75% curl threshold.");
        RightHandFingersWhileHolding = Config.Bind("VR player", "RightHandFingersWhileHolding", true,
            "Keep reading right-hand finger curls while holding an item, so finger gestures and what " +
            "other players see don't freeze.");
        PauseMenuStranding = Config.Bind("VR player", "PauseMenuStranding", true,
            "Don't enter LCVR's pause scene when another mod (TooManyEmotes, GeneralImprovements build " +
            "mode) cancelled the pause menu.");
        PauseRenderScale = Config.Bind("VR player", "PauseRenderScale", true,
            "Keep your configured render scale while paused instead of LCVR's forced 1.2 (avoids a " +
            "stutter every time you pause).");
        CruiserPausedInput = Config.Bind("VR player", "CruiserPausedInput", true,
            "Stop the Cruiser from accelerating while the VR driver has the pause menu open or is typing in chat.");
        AnnounceVR = Config.Bind("VR player", "AnnounceVR", true,
            "Keep telling other players you're in VR, so they always see your hands and fingers. LCVR " +
            "sometimes misses you when you join a lobby that's already running. Others only need LCVR " +
            "for this.");

        ArmReachEnabled = Config.Bind("Arms", "FitReachToCharacter", true,
            "Ease your hands in when you reach out so your real reach fits the character's arms. Without " +
            "it, long real arms overshoot and the arm stops short, so others see your hand behind where " +
            "it really is. Close-up hand work is unchanged. Only you need this.");
        // The AcceptableValueRange makes BepInEx keep the value between 0 and 1.2. 0 is the "learn
        // it" value, not a real reach.
        ArmReach = Config.Bind("Arms", "ArmReach", 0f,
            new ConfigDescription(
                "Your real reach in metres, shoulder to controller. 0 = learn it from how far you reach " +
                "(stored in LearnedArmReach).",
                new AcceptableValueRange<float>(0f, 1.2f)));
        // No range is attached here, unlike ArmReach.
        LearnedArmReach = Config.Bind("Arms", "LearnedArmReach", 0f,
            "Furthest reach measured so far, in metres. Set automatically; set to 0 to measure again.");
        LeftWristTwist = Config.Bind("Arms", "LeftWristTwist", 0f,
            new ConfigDescription(
                "Turn the left hand about the forearm, in degrees, if it looks twisted compared to how you " +
                "hold the controller. Applies live, and others see it too.",
                new AcceptableValueRange<float>(-90f, 90f)));
        RightWristTwist = Config.Bind("Arms", "RightWristTwist", 0f,
            new ConfigDescription(
                "Turn the right hand about the forearm, in degrees. Applies live, and others see it too.",
                new AcceptableValueRange<float>(-90f, 90f)));
        WristBend = Config.Bind("Arms", "WristBend", 0f,
            new ConfigDescription(
                "Tilt both hands up (+) or down (-) at the wrist, in degrees.",
                new AcceptableValueRange<float>(-60f, 60f)));

        ItemErrors = Config.Bind("Everyone", "ItemErrors", true,
            "Stop LCVR's per-frame errors and frozen items when held items have missing or unloaded item " +
            "data (modded scrap, mid-round joins).");
        PlayerIdMixup = Config.Bind("Everyone", "PlayerIdMixup", true,
            "Fix LCVR mixing up voice-chat IDs with player slots, which applied VR item offsets / " +
            "flashlight sync / muffling to the wrong player.");
        StuckLeverAndGearStick = Config.Bind("Everyone", "StuckLeverAndGearStick", true,
            "Release the ship lever and Cruiser gear stick if the VR player holding them leaves or disconnects.");
        MuffleFixes = Config.Bind("Everyone", "MuffleFixes", true,
            "Muffle (hand over mouth) the right player, clear it when they leave, and unmuffle when " +
            "grabbing a two-handed item.");
        LateJoinHands = Config.Bind("Everyone", "LateJoinHands", true,
            "Start sending VR hand data to players who join mid-round right away instead of after up to " +
            "10 seconds.");

        SmoothRemoteHands = Config.Bind("Remote hands", "SmoothRemoteHands", true,
            "Smooth other VR players' hands, head and fingers on your screen and remove the backwards " +
            "body snap when they walk in roomscale.");
        // No range is set on either smoothing rate, so any float is accepted.
        RemoteHandSmoothing = Config.Bind("Remote hands", "HandSmoothing", 18f,
            "How quickly remote hands follow new data. Higher = snappier, lower = smoother.");
        RemoteFingerSmoothing = Config.Bind("Remote hands", "FingerSmoothing", 15f,
            "How quickly remote fingers follow new data. Higher = snappier, lower = smoother.");

        PushPlayers = Config.Bind("Interactions", "PushPlayers", true,
            "In VR, swing a hand into another player to give them a little shove, or both hands together " +
            "for a bigger one that lifts them off their feet. They need this mod (any player, VR or not) " +
            "to feel it.");
        AllowBeingPushed = Config.Bind("Interactions", "AllowBeingPushed", true,
            "Let VR players with this mod push you (both the one-hand and two-hand shove). Never while " +
            "you're dead, on a ladder, at the terminal or in an animation.");
        PushStrength = Config.Bind("Interactions", "PushStrength", 0.7f,
            new ConfigDescription(
                "How far a one-hand push moves you, in metres (roughly). Your own setting decides how " +
                "hard you get pushed.",
                new AcceptableValueRange<float>(0.1f, 1.5f)));
        TwoHandPushStrength = Config.Bind("Interactions", "TwoHandPushStrength", 3.5f,
            new ConfigDescription(
                "How far a two-hand shove moves you, in metres (roughly).",
                new AcceptableValueRange<float>(1f, 5f)));
        // Range 0 to 12 m/s. 0 keeps the two-hand shove horizontal, as the description says.
        TwoHandPushLift = Config.Bind("Interactions", "TwoHandPushLift", 9f,
            new ConfigDescription(
                "Upward speed of a two-hand shove, in m/s. 0 keeps you on the ground. It can't cause fall " +
                "damage on flat ground.",
                new AcceptableValueRange<float>(0f, 12f)));

        // Unlike the other feature toggles, this one defaults to false, so Apply skips it until
        // the user turns it on.
        BodyGrabPoints = Config.Bind("Interactions", "BodyGrabPoints", false,
            "Off by default for now. Pick up dead bodies by any part (point at it, or reach into it in " +
            "VR), and carry them by that part instead of always by the chest. Only you see the difference.");

        // Shader fix settings
        VRShaderFix.ShaderFixer.Bind(Config, out var shadersEnabled, out var fixCosmetics,
                                     out var fixItems, out var fixInteriors);

        // Runs after every Bind, including the shader settings. The feature toggles are read only
        // after this point, so values carried over from the old plugins take effect on this same
        // launch.
        if (freshConfig)
        {
            ConfigMigration.FromOldPlugins(Config);
        }

        // Called whatever RenderEyesSeparatelyToggle holds, and handled by hand instead of through
        // Apply, which would return early when a toggle is false.
        try
        {
            RenderEyesSeparately.Apply();
        }
        catch (Exception ex)
        {
            // Interpolating the exception writes its full ToString, stack trace included. Startup
            // then carries on with the remaining features.
            Log.LogError($"Couldn't set up per-eye rendering, skipping it: {ex}");
        }

        // TerrainAsMesh needs per-eye rendering applied first (above).
        Apply("terrain as mesh", TerrainAsMesh, TerrainMeshes.Apply);

        // Each Apply call stands alone: a disabled toggle is skipped, and a throwing feature is
        // logged before the next line runs.
        Apply("finger hysteresis", FingerHysteresis, VRPlayerFixes.ApplyFingerHysteresis);
        Apply("right-hand fingers while holding", RightHandFingersWhileHolding, VRPlayerFixes.ApplyRightHandWhileHolding);
        Apply("pause menu stranding", PauseMenuStranding, VRPlayerFixes.ApplyPauseMenuStranding);
        Apply("pause render scale", PauseRenderScale, VRPlayerFixes.ApplyPauseRenderScale);
        Apply("Cruiser input while paused", CruiserPausedInput, VRPlayerFixes.ApplyCruiserPausedInput);
        Apply("VR announce", AnnounceVR, EveryoneFixes.ApplyAnnounceVR);
        try
        {
            // Written with the namespace because the static ArmReach field hides the class. It is
            // called unconditionally; ArmReachEnabled isn't checked here.
            LCVRFixes.ArmReach.Apply();
            // Logged only when Apply returns without throwing.
            Log.LogInfo("Applied arm reach and wrist correction");
        }
        catch (Exception ex)
        {
            Log.LogError($"Couldn't apply arm reach and wrist correction, skipping it: {ex}");
        }
        Apply("item errors", ItemErrors, EveryoneFixes.ApplyItemErrors);
        Apply("player ID mix-up", PlayerIdMixup, EveryoneFixes.ApplyPlayerIdMixup);
        Apply("stuck lever and gear stick", StuckLeverAndGearStick, EveryoneFixes.ApplyStuckLeverAndGearStick);
        Apply("muffle fixes", MuffleFixes, EveryoneFixes.ApplyMuffleFixes);
        Apply("late-join hands", LateJoinHands, EveryoneFixes.ApplyLateJoinHands);

        Apply("smooth remote hands", SmoothRemoteHands, RemoteHands.Apply);

        // These two calls run before Push.Sending and Push.Receiving are checked below, and that
        // check decides whether the PushRunner component is added.
        Apply("pushing players", PushPlayers, Push.ApplySending);
        Apply("being pushed", AllowBeingPushed, Push.ApplyReceiving);
        // Written with the namespace because the static field BodyGrabPoints hides the class.
        Apply("body grab points", BodyGrabPoints, LCVRFixes.BodyGrabPoints.Apply);

        // Survives scene loads.
        var host = new GameObject("BrinoRex");
        // Marks the host so Unity keeps it, and the components added below, when scenes change.
        UnityEngine.Object.DontDestroyOnLoad(host);
        // HideAndDontSave keeps the object out of the hierarchy and out of anything Unity saves.
        host.hideFlags = HideFlags.HideAndDontSave;

        // Added whatever the settings say, unlike the components below.
        host.AddComponent<Watchdog>();

        // If neither direction of pushing is on, no PushRunner is created.
        if (Push.Sending || Push.Receiving)
        {
            host.AddComponent<PushRunner>();
        }

        // Read once here. Toggling the setting while the game runs neither adds nor removes the
        // Guard.
        if (TerrainAsMesh.Value)
        {
            host.AddComponent<TerrainMeshes.Guard>();
        }

        // The strip component exists only when the setting is on at startup. Turning it on later
        // has no effect until the next launch.
        if (WristInventoryEnabled.Value)
        {
            host.AddComponent<WristInventory>();
        }

        // Init has to follow AddComponent on this line. It receives the shared logger and the four
        // shader entries that ShaderFixer.Bind handed back earlier in Awake.
        host.AddComponent<VRShaderFix.ShaderFixer>().Init(
            Log, shadersEnabled, fixCosmetics, fixItems, fixInteriors);
    }

    // A feature that can't apply (game update, missing API) shouldn't take the rest down with it.
    private static void Apply(string name, ConfigEntry<bool> toggle, Action apply)
    {
        // A disabled feature returns quietly, with no log line.
        if (!toggle.Value)
        {
            return;
        }
        try
        {
            // Anything the feature changed before it threw stays in place; nothing here undoes it.
            apply();
            Log.LogInfo($"Applied {name}");
        }
        catch (Exception ex)
        {
            // The full exception text is logged as an error, and control returns to Awake so the
            // next feature still gets applied.
            Log.LogError($"Couldn't apply {name}, skipping it: {ex}");
        }
    }
}
