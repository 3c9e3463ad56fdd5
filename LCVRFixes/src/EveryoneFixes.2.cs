using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Networking;
using LCVR.Physics.Interactions;
using LCVR.Physics.Interactions.Car;
using LCVR.UI.Spectating;
using UnityEngine;

namespace LCVRFixes;

// Fixes for LCVR sessions with several VR players: item errors, player lookups by slot,
// ship levers and gear sticks left held by a VR player who left, muffled voices,
// late-join handshakes and re-announcing this player as being in VR.
static class EveryoneFixes
{
    // --- Items ---------------------------------------------------------------------------

    static Dictionary<string, Type> vrItemTypes;
    /// <summary>
    /// Looked up by name because the type lives in LCVR; null if LCVR no longer has it, and then
    /// the shovel check below is skipped for every item.
    /// </summary>
    static Type vrShovelType;

    // LCVR's item offset update and slot switch can throw on items it can't handle. Items
    // with missing or destroyed properties and vanilla shovels that LCVR has registered but
    // that lack its VR shovel component are skipped; slot-switch errors are reported once
    // and swallowed.
    public static void ApplyItemErrors()
    {
        // Read once; the prefix keys on an item's properties asset name, so only items LCVR
        // registers by that name count as VR items.
        vrItemTypes = (Dictionary<string, Type>) AccessTools.Field(AccessTools.TypeByName("LCVR.Player.Items"), "items").GetValue(null);
        vrShovelType = AccessTools.TypeByName("LCVR.Items.VRShovelItem");

        var offsetTypes = new[] { "LCVR.Patches.UniversalItemPatches" };
        foreach (var typeName in offsetTypes)
        {
            // The prefix replaces the original's result whenever it returns false, so __result
            // must be set on every early exit.
            Plugin.Harmony.Patch(
                AccessTools.Method(AccessTools.TypeByName(typeName), "HandleUpdateItemOffset"),
                new HarmonyMethod(typeof(EveryoneFixes), nameof(ItemOffsetPrefix)));
        }

        // Both controller patch classes get the same finalizer; if either type or method is gone,
        // the Patch call throws and the later item fixes are not applied.
        foreach (var typeName in new[] { "LCVR.Patches.PlayerControllerPatches", "LCVR.Patches.UniversalPlayerControllerPatches" })
        {
            Plugin.Harmony.Patch(
                AccessTools.Method(AccessTools.TypeByName(typeName), "SwitchedToItemSlot"),
                finalizer: new HarmonyMethod(typeof(EveryoneFixes), nameof(SwallowSlotSwitch)));
        }
    }

    /// <summary>
    /// Returns true to let LCVR's own offset handler run; false skips it with __result as the
    /// answer.
    /// </summary>
    static bool ItemOffsetPrefix(GrabbableObject item, ref bool __result)
    {
        // Cast to object to test for a real null reference, which Unity's overloaded == would not
        // tell apart from a destroyed asset.
        if ((object) item.itemProperties == null)
        {
            __result = false;
            return false;
        }
        // Unity's bool conversion is false for a destroyed object, so this catches assets that are
        // gone but still referenced.
        if (!item.itemProperties)
        {
            __result = true; // properties asset already destroyed
            return false;
        }
        // Exact type match, so subclasses of Shovel fall through to LCVR's handler.
        if (item.GetType() == typeof(Shovel) && vrItemTypes.ContainsKey(item.itemProperties.name)
            && item.GetComponent(vrShovelType) == null)
        {
            __result = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A Harmony finalizer that returns null cancels the exception; any error from the slot switch
    /// is logged once and never reaches the game.
    /// </summary>
    static Exception SwallowSlotSwitch(Exception __exception)
    {
        if (__exception != null)
        {
            Plugin.ReportOnce("LCVR slot switch", __exception);
        }
        return null;
    }

    // --- Player-ID lookups -------------------------------------------------------------

    // These LCVR methods look VR players up by network client ID; they are made to look
    // the player up by the player's slot (playerClientId) instead.
    internal static readonly Dictionary<GearStick, ushort> gearStickHolders = new Dictionary<GearStick, ushort>();

    public static void ApplyPlayerIdMixup()
    {
        // The flashlight pocket patch appears here and is also given a finalizer below, so it gets
        // both fixes.
        var idLookupObservers = new[]
        {
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.UniversalItemPatches"), "HandleUpdateItemOffset"),
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.Items.FlashlightItemPatches"), "SwitchFlashlightPatch"),
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.Items.FlashlightItemPatches"), "PocketFlashlightPatch"),
            AccessTools.Method(typeof(SpectatingPlayer), "UpdateState"),
            AccessTools.Method(typeof(SpectatingManager), "TeleportToPlayer"),
        };
        var transposer = new HarmonyMethod(typeof(EveryoneFixes), nameof(SlotLookupTranspiler));
        foreach (var original in idLookupObservers)
        {
            // A null target means LCVR renamed or dropped that method; skipping it keeps the other
            // patches working.
            if (original == null)
            {
                Plugin.Log.LogWarning("A player-ID lookup target wasn't found; skipping it");
                continue;
            }
            Plugin.Harmony.Patch(original, transpiler: transposer);
        }

        // Errors while syncing a pocketed flashlight are reported once and swallowed
        Plugin.Harmony.Patch(
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.Items.FlashlightItemPatches"), "PocketFlashlightPatch"),
            finalizer: new HarmonyMethod(typeof(EveryoneFixes), nameof(SwallowFlashlight)));
    }

    // Redirects the IsInVR/TryGetPlayer calls in the patched methods to the slot-based
    // lookups below.
    static IEnumerable<CodeInstruction> SlotLookupTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // Matched by reference against the resolved MethodInfo, so an overload with another
        // signature would not be redirected.
        var isInVR = AccessTools.Method(typeof(NetworkSystem), nameof(NetworkSystem.IsInVR));
        var tryGetPlayer = AccessTools.Method(typeof(NetworkSystem), nameof(NetworkSystem.TryGetPlayer));
        var isInVRBySlot = AccessTools.Method(typeof(EveryoneFixes), nameof(IsInVRBySlot));
        var tryGetBySlot = AccessTools.Method(typeof(EveryoneFixes), nameof(TryGetPlayerBySlot));
        foreach (var instruction in instructions)
        {
            // Callvirt is rewritten to Call because the replacements are static; the NetworkSystem
            // receiver on the stack becomes their first argument.
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo called)
            {
                if (called == isInVR)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = isInVRBySlot;
                }
                else if (called == tryGetPlayer)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = tryGetBySlot;
                }
            }
            yield return instruction;
        }
    }

    // Finds the VR player whose player controller sits in the given slot.
    public static bool IsInVRBySlot(NetworkSystem network, ushort slot) => TryGetPlayerBySlot(network, slot, out _);

    /// <summary>
    /// Slot means playerClientId, the index the game gives each player script, not the network
    /// client ID LCVR normally keys on.
    /// </summary>
    public static bool TryGetPlayerBySlot(NetworkSystem network, ushort slot, out VRNetPlayer player)
    {
        player = null;
        StartOfRound startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return false;
        }
        foreach (var candidate in startOfRound.allPlayerScripts)
        {
            // The cast truncates the ulong id to ushort; slots are small, so this only matters for
            // values over 65535.
            if (candidate != null && (ushort) candidate.playerClientId == slot)
            {
                player = candidate.GetComponent<VRNetPlayer>();
                // The first player script with a matching slot decides; one without a VRNetPlayer
                // is reported as not in VR.
                return player != null;
            }
        }
        return false;
    }

    static Exception SwallowFlashlight(Exception __exception)
    {
        if (__exception != null)
        {
            Plugin.ReportOnce("LCVR pocketed flashlight sync", __exception);
        }
        return null;
    }

    // --- Stuck ship levers and gear sticks ---------------------------------------------

    static FieldInfo gearIsHeld, gearIsHeldByLocal;
    internal static FieldInfo leverActor, leverRotateTo, leverAnimator, leverShouldTrigger;

    // A ship lever or gear stick held by a VR player who leaves stays held. The gear
    // stick's packets tell who took hold of it; the watchdog releases levers and gear
    // sticks whose remote holder is gone.
    public static void ApplyStuckLeverAndGearStick()
    {
        var type = typeof(GearStick);
        gearIsHeld = AccessTools.Field(type, "isHeld");
        gearIsHeldByLocal = AccessTools.Field(type, "isHeldByLocal");
        leverActor = AccessTools.Field(typeof(ShipLever), "currentActor");
        leverRotateTo = AccessTools.Field(typeof(ShipLever), "rotateTo");
        leverAnimator = AccessTools.Field(typeof(ShipLever), "animator");
        leverShouldTrigger = AccessTools.Field(typeof(ShipLever), "shouldTrigger");

        Plugin.Harmony.Patch(AccessTools.Method(type, "OnPacketReceived"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(GearPacketPrefix)),
            postfix: new HarmonyMethod(typeof(EveryoneFixes), nameof(GearPacketPostfix)));
        Watchdog.CheckLeversAndGearSticks = true;
    }

    /// <summary>
    /// __state carries the held flag from before the packet, so the postfix can tell a grab from a
    /// release.
    /// </summary>
    static void GearPacketPrefix(GearStick __instance, out bool __state)
    {
        __state = (bool) gearIsHeld.GetValue(__instance);
    }

    static void GearPacketPostfix(GearStick __instance, ushort sender, bool __state)
    {
        var isHeld = (bool) gearIsHeld.GetValue(__instance);
        // Only a remote grab records its sender; a local grab needs no watchdog.
        if (!__state && isHeld && !(bool) gearIsHeldByLocal.GetValue(__instance))
        {
            gearStickHolders[__instance] = sender;
        }
        else if (__state && !isHeld)
        {
            gearStickHolders.Remove(__instance);
        }
    }

    // A lever is released when no VR player's right hand holds it any more. A gear stick
    // with a known holder is released once that holder is gone; one with an unknown
    // holder only once no VR players are left.
    internal static void ReleaseAbandonedLeversAndGearSticks()
    {
        var network = NetworkSystem.Instance;
        if (network == null)
        {
            return;
        }
        var players = network.Players;

        foreach (var lever in UnityEngine.Object.FindObjectsOfType<ShipLever>())
        {
            // Only levers driven by a VR player are examined; levers held by regular players or
            // idle ones are left alone.
            if ((ShipLever.Actor) leverActor.GetValue(lever) != ShipLever.Actor.VRPlayer)
            {
                continue;
            }
            var hand = (Transform) leverRotateTo.GetValue(lever);
            // The lever follows the holder's right-hand bone; a null hand or one that no listed
            // player owns means the holder has left.
            if (hand != null && players.Any(p => p != null && p.Bones.RightHand == hand))
            {
                continue; // that player is still connected
            }
            // Target, trigger state and actor are cleared before the animator is turned back on,
            // so the lever goes back to normal animation.
            leverRotateTo.SetValue(lever, null);
            // Built by reflection because the field's enum type is not accessible; value 0 is used
            // as its reset state.
            leverShouldTrigger.SetValue(lever, System.Enum.ToObject(leverShouldTrigger.FieldType, 0));
            leverActor.SetValue(lever, ShipLever.Actor.None);
            if (leverAnimator.GetValue(lever) is Behaviour animator && animator != null)
            {
                animator.enabled = true;
            }
            Plugin.Log.LogInfo("Released ship lever held by a VR player who left");
        }

        foreach (var gearStick in UnityEngine.Object.FindObjectsOfType<GearStick>())
        {
            if (!(bool) gearIsHeld.GetValue(gearStick) || (bool) gearIsHeldByLocal.GetValue(gearStick))
            {
                continue;
            }
            // With no recorded holder, a gear stick is only released once the VR player list is
            // empty.
            if (gearStickHolders.TryGetValue(gearStick, out var holder) ? network.TryGetPlayer(holder, out _) : players.Length > 0)
            {
                continue; // holder still here, or a holder with unknown ID coexists with other VR players
            }
            gearIsHeld.SetValue(gearStick, false);
            gearStickHolders.Remove(gearStick);
            Plugin.Log.LogInfo("Released gear stick held by a VR player who left");
        }

        // Unity's == treats destroyed gear sticks as null; their stale entries are dropped so the
        // dictionary doesn't grow.
        foreach (var gearStick in gearStickHolders.Keys.Where(k => k == null).ToList())
        {
            gearStickHolders.Remove(gearStick);
        }
    }

    // --- Muffled voices ------------------------------------------------------------------

    static FieldInfo muffledPlayers, networkPlayers;

    // LCVR's voice-effect update is replaced: only muffled, living remote players get the
    // low-pass override. A destroyed VR player's muffle state is forgotten, and the local
    // muffled state is cleared once a muffler lets go.
    public static void ApplyMuffleFixes()
    {
        muffledPlayers = AccessTools.Field(typeof(MuffleManager), "muffledPlayers");
        networkPlayers = AccessTools.Field(typeof(NetworkSystem), "players");

        var type = AccessTools.TypeByName("LCVR.Physics.Interactions.UniversalMufflePatches");
        Plugin.Harmony.Patch(AccessTools.Method(type, "OnUpdatePlayerVoiceEffects"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(VoiceEffectsPrefix)));

        Plugin.Harmony.Patch(AccessTools.Method(typeof(VRNetPlayer), "OnDestroy"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(VRNetPlayerDestroyedPrefix)));

        Plugin.Harmony.Patch(AccessTools.Method(typeof(Muffler), "Update"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(MufflerPrefix)),
            postfix: new HarmonyMethod(typeof(EveryoneFixes), nameof(MufflerPostfix)));
    }

    /// <summary>
    /// Always returns false, so LCVR's own voice update never runs, even after an exception.
    /// </summary>
    static bool VoiceEffectsPrefix(StartOfRound __instance)
    {
        try
        {
            var manager = VRSession.Instance != null ? VRSession.Instance.MuffleManager : null;
            var network = NetworkSystem.Instance;
            if (manager == null || network == null)
            {
                return false;
            }
            var occluded = (HashSet<ushort>) muffledPlayers.GetValue(manager);
            // Iterates a copy in case the set changes during the loop.
            foreach (var clientId in occluded.ToArray())
            {
                if (!network.TryGetPlayer(clientId, out var player) || player == null)
                {
                    continue;
                }
                var controller = player.PlayerController;
                // The local player and dead players are skipped, so their voices never get the
                // override.
                if (controller == null || controller == __instance.localPlayerController || controller.isPlayerDead || controller.currentVoiceChatAudioSource == null)
                {
                    continue;
                }
                var occlude = controller.currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
                if (occlude != null)
                {
                    occlude.overridingLowPass = true;
                    // A low-pass cutoff of 1000 Hz gives the muffled sound.
                    occlude.lowPassOverride = 1000f;
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.ReportOnce("muffle voice effects", exception);
        }
        return false;
    }

    static void VRNetPlayerDestroyedPrefix(VRNetPlayer __instance)
    {
        try
        {
            var network = NetworkSystem.Instance;
            var manager = VRSession.Instance != null ? VRSession.Instance.MuffleManager : null;
            if (network == null || manager == null)
            {
                return;
            }
            // Forget the muffle state of every client ID that maps to the destroyed player.
            var players = (System.Collections.IDictionary) networkPlayers.GetValue(network);
            var occluded = (HashSet<ushort>) muffledPlayers.GetValue(manager);
            // More than one client ID can map to the same VRNetPlayer; all of them are removed.
            foreach (System.Collections.DictionaryEntry player in players)
            {
                if ((UnityEngine.Object) player.Value == __instance)
                {
                    occluded.Remove((ushort) player.Key);
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.ReportOnce("muffle cleanup", exception);
        }
    }

    static void MufflerPrefix(Muffler __instance, out bool __state)
    {
        __state = __instance.Muffled;
    }

    static void MufflerPostfix(Muffler __instance, bool __state)
    {
        // Fires only on the frame muffling turns off, so a muffler that never muffled leaves local
        // state alone.
        if (__state && !__instance.Muffled && VRSession.Instance != null)
        {
            VRSession.Instance.MuffleManager.SetLocalMuffled(false);
        }
    }

    // --- Late-join handshakes ------------------------------------------------------------

    static FieldInfo clientsField, subscribersField;

    // After a handshake request on protocol 9, a peer that is already in the client table
    // is marked as a subscriber again.
    public static void ApplyLateJoinHands()
    {
        clientsField = AccessTools.Field(typeof(NetworkSystem), "clients");
        subscribersField = AccessTools.Field(typeof(NetworkSystem), "subscribers");
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(NetworkSystem), "HandleHandshakeRequest"),
            postfix: new HarmonyMethod(typeof(EveryoneFixes), nameof(HandshakePostfix)));
    }

    static void HandshakePostfix(NetworkSystem __instance, ushort sender, ushort protocol)
    {
        // A peer not yet in the client table is left for the normal handshake path.
        if (protocol != 9 || !((IDictionary) clientsField.GetValue(__instance)).Contains(sender))
        {
            return;
        }
        ((HashSet<ushort>) subscribersField.GetValue(__instance)).Add(sender);
    }

    // --- Announcing VR -------------------------------------------------------------------

    static FieldInfo instanceField;
    static MethodInfo initializedGetter, sendPacket;
    static object handshakeResponse;
    static Type clientInfoType;

    // While in VR, the watchdog regularly sends a handshake response with the known
    // clients, so peers that missed the first exchange still learn about this player.
    public static void ApplyAnnounceVR()
    {
        // Set here as well, so announcing works without the late-join fix being applied.
        clientsField = AccessTools.Field(typeof(NetworkSystem), "clients");
        instanceField = AccessTools.Field(typeof(NetworkSystem), "_instance");
        initializedGetter = AccessTools.PropertyGetter(typeof(NetworkSystem), "Initialized");
        sendPacket = AccessTools.Method(typeof(NetworkSystem), "SendPacket");
        // Fails loudly instead of letting the watchdog hit null members every five seconds.
        if (clientsField == null || instanceField == null || initializedGetter == null || sendPacket == null)
        {
            throw new MissingMemberException("LCVR NetworkSystem internals changed");
        }

        var signature = sendPacket.GetParameters();
        // SendPacket's first parameter is an internal enum, so the value is parsed by name; its
        // third parameter is an array whose element type is the client info type.
        handshakeResponse = Enum.Parse(signature[0].ParameterType, "HandshakeResponse");
        clientInfoType = signature[2].ParameterType.GetElementType();

        Watchdog.AnnounceVR = true;
    }

    internal static void AnnounceInVR()
    {
        if (!VRSession.InVR)
        {
            return;
        }
        var network = (NetworkSystem) instanceField.GetValue(null);
        if (network == null || !(bool) initializedGetter.Invoke(network, null))
        {
            return;
        }
        var players = (System.Collections.IDictionary) clientsField.GetValue(network);
        // With no known clients there is no one to tell, and the packet is skipped.
        if (players.Count == 0)
        {
            return;
        }

        // Handshake response with the VR flag set and every known client
        var roster = Array.CreateInstance(clientInfoType, players.Count);
        players.Values.CopyTo(roster, 0);
        // The payload byte 1 marks this player as in VR.
        sendPacket.Invoke(network, new object[] { handshakeResponse, new byte[] { 1 }, roster });
    }
}
