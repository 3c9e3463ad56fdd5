/*
 * Installs Harmony patches over LCVR's internals to stop crashes and stale state in multiplayer VR
 * sessions, reaching private fields and methods through reflection handles cached in static
 * fields. Each Apply method resolves its own handles and patches on its own;
 * ApplyStuckLeverAndGearStick and ApplyAnnounceVR also turn on Watchdog flags, after which
 * Watchdog periodically calls ReleaseAbandonedLeversAndGearSticks and AnnounceInVR. Gear stick
 * holders are recorded from incoming packets into gearStickHolders and read back by the watchdog.
 * InitHandshakes must have run before HandshakePostfix or AnnounceInVR uses the handshake handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Networking;
using LCVR.Physics.Interactions;
using LCVR.Physics.Interactions.Car;
using LCVR.UI.Spectating;
using UnityEngine;

namespace LCVRFixes
{
internal static class EveryoneFixes
{
    /// <summary>
    /// Cached from LCVR's item table keyed by item properties name; ItemOffsetPrefix reads it to
    /// decide whether a shovel is one LCVR handles.
    /// </summary>
    static Dictionary<string, Type> vrItemTypes;
    static Type vrShovelType;

    static FieldInfo gearIsHeld;
    static FieldInfo gearIsHeldByLocal;
    internal static FieldInfo leverActor;
    internal static FieldInfo leverRotateTo;
    internal static FieldInfo leverAnimator;
    internal static FieldInfo leverShouldTrigger;

    static FieldInfo muffledPlayers;
    static FieldInfo networkPlayers;

    /// <summary>
    /// Handshake reflection handles filled by InitHandshakes; sendPacket is assigned last and also
    /// serves as the marker that setup already succeeded.
    /// </summary>
    static FieldInfo clientsField;
    static FieldInfo subscribersField;
    static FieldInfo instanceField;
    static MethodInfo initializedGetter;
    static MethodInfo sendPacket;
    static object handshakeRequest;
    static object handshakeResponse;
    static Type clientInfoType;

    // Maps a held gear stick to the player ID of the holder, so the watchdog can tell whether
    // the holder left the game.
    internal static readonly Dictionary<GearStick, ushort> gearStickHolders = new();

    // ---- item offset crash guards ----------------------------------------------
    public static void ApplyItemErrors()
    {
        // The items table is a static field, hence the null target for GetValue.
        vrItemTypes = (Dictionary<string, Type>)AccessTools.Field(
            AccessTools.TypeByName("LCVR.Player.Items"), "items").GetValue(null);
        vrShovelType = AccessTools.TypeByName("LCVR.Items.VRShovelItem");
        Type universal = AccessTools.TypeByName("LCVR.Patches.UniversalItemPatches");

        Plugin.Harmony.Patch(AccessTools.Method(universal, "HandleUpdateItemOffset"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(ItemOffsetPrefix)));

        // Exceptions thrown by LCVR's slot-switch patches are reported once and swallowed.
        var swallow = new HarmonyMethod(typeof(EveryoneFixes), nameof(SwallowSlotSwitch));
        Plugin.Harmony.Patch(AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.PlayerControllerPatches"), "SwitchedToItemSlot"), finalizer: swallow);
        Plugin.Harmony.Patch(AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.UniversalPlayerControllerPatches"), "SwitchedToItemSlot"), finalizer: swallow);
    }

    /// <summary>
    /// Harmony prefix: returning false skips LCVR's HandleUpdateItemOffset and hands back __result
    /// as its return value, while returning true lets it run normally.
    /// </summary>
    static bool ItemOffsetPrefix(GrabbableObject item, ref bool __result)
    {
        // Items without properties, or with destroyed properties, are not handled by LCVR.
        if (item.itemProperties is null)
        {
            __result = false;
            return false;
        }

        // Unity's bool conversion is false for a properties asset that was destroyed while the C#
        // reference remains, so this case is checked apart from null and reports true instead of
        // false.
        if (!item.itemProperties)
        {
            __result = true;
            return false;
        }

        // Skip shovels that LCVR knows about but that don't carry their VR shovel component yet.
        if (item.GetType() == typeof(Shovel)
            && vrItemTypes.ContainsKey(item.itemProperties.name)
            && item.GetComponent(vrShovelType) == null)
        {
            __result = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Harmony finalizer: returning null tells Harmony the exception is handled, so the patched
    /// method returns normally instead of throwing.
    /// </summary>
    static Exception SwallowSlotSwitch(Exception __exception)
    {
        if (__exception != null)
            Plugin.ReportOnce("LCVR slot switch", __exception);
        return null;
    }

    // ---- player and item identity -------------------------------------------------
    public static void ApplyPlayerIdMixup()
    {
        // Replace LCVR's player lookups in these methods with a search by client ID.
        var slotLookup = new HarmonyMethod(typeof(EveryoneFixes), nameof(SlotLookupTranspiler));

        // TypeByName or Method gives null when a target can't be resolved, which the loop below
        // tolerates per target.
        foreach (MethodInfo target in new[]
        {
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.UniversalItemPatches"), "HandleUpdateItemOffset"),
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.Items.FlashlightItemPatches"), "SwitchFlashlightPatch"),
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.Items.FlashlightItemPatches"), "PocketFlashlightPatch"),
            AccessTools.Method(typeof(LCVR.UI.Spectating.SpectatingPlayer), "UpdateState"),
            AccessTools.Method(typeof(LCVR.Managers.SpectatingManager), "TeleportToPlayer"),
        })
        {
            if (target == null)
            {
                Plugin.Log.LogWarning("A player-ID lookup target wasn't found; skipping it");
                continue;
            }

            Plugin.Harmony.Patch(target, transpiler: slotLookup);
        }

        // Exceptions thrown by LCVR's pocketed flashlight patch are reported once and swallowed.
        Plugin.Harmony.Patch(
            AccessTools.Method(AccessTools.TypeByName("LCVR.Patches.Items.FlashlightItemPatches"), "PocketFlashlightPatch"),
            finalizer: new HarmonyMethod(typeof(EveryoneFixes), nameof(SwallowFlashlight)));
    }

    /// <summary>
    /// Rewrites matching calls in place and yields every other instruction unchanged. An instance
    /// call to IsInVR or TryGetPlayer has the NetworkSystem instance and then its arguments on the
    /// stack; each replacement is static and takes that instance as its first parameter, so the
    /// stack already fits and only the opcode and operand change.
    /// </summary>
    static IEnumerable<CodeInstruction> SlotLookupTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo isInVR = AccessTools.Method(typeof(NetworkSystem), "IsInVR");
        MethodInfo tryGetPlayer = AccessTools.Method(typeof(NetworkSystem), "TryGetPlayer");
        MethodInfo isInVRBySlot = AccessTools.Method(typeof(EveryoneFixes), nameof(IsInVRBySlot));
        MethodInfo tryGetBySlot = AccessTools.Method(typeof(EveryoneFixes), nameof(TryGetPlayerBySlot));

        foreach (CodeInstruction instruction in instructions)
        {
            // Redirect IsInVR and TryGetPlayer calls to the lookups by client ID.
            if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
            {
                if (instruction.operand is MethodInfo method)
                {
                    if (method == isInVR)
                    {
                        // Static methods are invoked with call, not callvirt.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = isInVRBySlot;
                    }
                    else if (method == tryGetPlayer)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = tryGetBySlot;
                    }
                }
            }

            yield return instruction;
        }
    }

    /// <summary>
    /// A slot counts as in VR only when the same search TryGetPlayerBySlot does finds a
    /// VRNetPlayer.
    /// </summary>
    public static bool IsInVRBySlot(NetworkSystem instance, ushort slot)
    {
        return TryGetPlayerBySlot(instance, slot, out _);
    }

    /// <summary>
    /// Scans allPlayerScripts for the first script whose client ID, cast to ushort, equals slot;
    /// for example, with slot 3 a script at index 1 whose playerClientId is 3 matches. If that
    /// first match has no VRNetPlayer component the result is false with player null, and later
    /// scripts are not searched.
    /// </summary>
    public static bool TryGetPlayerBySlot(NetworkSystem instance, ushort slot, out VRNetPlayer player)
    {
        player = null;

        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return false;

        // Match on the client ID rather than the array index.
        foreach (PlayerControllerB playerScript in round.allPlayerScripts)
        {
            if (playerScript != null && (ushort)playerScript.playerClientId == slot)
            {
                player = playerScript.GetComponent<VRNetPlayer>();
                return player != null;
            }
        }

        return false;
    }

    static Exception SwallowFlashlight(Exception __exception)
    {
        if (__exception != null)
            Plugin.ReportOnce("LCVR pocketed flashlight sync", __exception);
        return null;
    }

    // ---- stuck levers and gear sticks -------------------------------------------------
    // Levers and gear sticks can stay held after the VR player holding them leaves. Track
    // who holds each gear stick and let the watchdog release abandoned ones.
    public static void ApplyStuckLeverAndGearStick()
    {
        gearIsHeld = AccessTools.Field(typeof(GearStick), "isHeld");
        gearIsHeldByLocal = AccessTools.Field(typeof(GearStick), "isHeldByLocal");
        leverActor = AccessTools.Field(typeof(ShipLever), "currentActor");
        leverRotateTo = AccessTools.Field(typeof(ShipLever), "rotateTo");
        leverAnimator = AccessTools.Field(typeof(ShipLever), "animator");
        leverShouldTrigger = AccessTools.Field(typeof(ShipLever), "shouldTrigger");

        // Record who grabbed each gear stick: a grab counts if the packet turned isHeld
        // from false to true and the stick isn't held by the local player.
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(GearStick), "OnPacketReceived"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(GearPacketPrefix)),
            postfix: new HarmonyMethod(typeof(EveryoneFixes), nameof(GearPacketPostfix)));

        Watchdog.CheckLeversAndGearSticks = true;
    }

    /// <summary>
    /// Harmony carries __state from prefix to postfix; here it holds isHeld as it was before the
    /// packet was applied.
    /// </summary>
    static void GearPacketPrefix(GearStick __instance, out bool __state)
    {
        __state = (bool)gearIsHeld.GetValue(__instance);
    }

    /// <summary>
    /// Example: isHeld false before and true after, not held locally, with sender 2, sets
    /// gearStickHolders[stick] to 2; true before and false after removes the stick. Other
    /// transitions leave the map unchanged. The sender parameter is bound by name to the patched
    /// method's parameter.
    /// </summary>
    static void GearPacketPostfix(GearStick __instance, ushort sender, bool __state)
    {
        bool held = (bool)gearIsHeld.GetValue(__instance);
        if (!__state && held && !(bool)gearIsHeldByLocal.GetValue(__instance))
            gearStickHolders[__instance] = sender;
        else if (__state && !held)
            gearStickHolders.Remove(__instance);
    }

    // ---- watchdog: release levers and gear sticks held by players who left the game ----
    internal static void ReleaseAbandonedLeversAndGearSticks()
    {
        // Runs from the watchdog every half second. A lever is kept while its rotateTo target is
        // the right hand of some player in instance.Players; gear sticks are judged through
        // gearStickHolders.
        NetworkSystem instance = Network();
        if (instance == null)
            return;

        VRNetPlayer[] connected = instance.Players;

        foreach (ShipLever lever in UnityEngine.Object.FindObjectsOfType<ShipLever>())
        {
            // Only levers whose current actor is a VR player are considered.
            if ((int)leverActor.GetValue(lever) != (int)ShipLever.Actor.VR)
                continue;

            // Keep the lever if a connected VR player's right hand still holds it.
            var hand = leverRotateTo.GetValue(lever) as Transform;
            if (hand != null && connected.Any(p => p != null && p.Bones.RightHand == hand))
                continue;

            // Clearing the target, setting shouldTrigger to its enum's zero value through
            // Enum.ToObject whatever that enum type is, and marking the actor Released puts the
            // lever in the released state; the animator is then re-enabled.
            leverRotateTo.SetValue(lever, null);
            leverShouldTrigger.SetValue(lever, Enum.ToObject(leverShouldTrigger.FieldType, 0));
            leverActor.SetValue(lever, ShipLever.Actor.Released);

            if (leverAnimator.GetValue(lever) is Behaviour animator && animator != null)
                animator.enabled = true;

            Plugin.Log.LogInfo("Released ship lever held by a VR player who left");
        }

        foreach (GearStick gearStick in UnityEngine.Object.FindObjectsOfType<GearStick>())
        {
            // Sticks that aren't held, or are held by the local player, are skipped.
            if (!(bool)gearIsHeld.GetValue(gearStick) || (bool)gearIsHeldByLocal.GetValue(gearStick))
                continue;

            bool holderLeftGame;
            // A recorded holder has left when TryGetPlayer no longer finds that ID. With no record
            // the holder is unknown, so the stick is released only when no VR player is connected
            // at all.
            if (gearStickHolders.TryGetValue(gearStick, out ushort playerId))
                holderLeftGame = !instance.TryGetPlayer(playerId, out _);
            else
                holderLeftGame = connected.Length == 0;

            if (holderLeftGame)
            {
                gearIsHeld.SetValue(gearStick, false);
                gearStickHolders.Remove(gearStick);
                Plugin.Log.LogInfo("Released gear stick held by a VR player who left");
            }
        }

        // Drops entries for destroyed sticks, which compare equal to null under Unity's equality;
        // ToList snapshots the keys so the dictionary can be changed inside the loop.
        foreach (GearStick gearStick in gearStickHolders.Keys.Where(k => k == null).ToList())
            gearStickHolders.Remove(gearStick);
    }

    // ---- mute/muffle fixes ---------------------------------------------------------------
    public static void ApplyMuffleFixes()
    {
        // The casts below treat muffledPlayers as a set of player IDs and players as a dictionary
        // from IDs to VRNetPlayer objects.
        muffledPlayers = AccessTools.Field(typeof(MuffleManager), "muffledPlayers");
        networkPlayers = AccessTools.Field(typeof(NetworkSystem), "players");

        MethodInfo voiceEffects = AccessTools.Method(AccessTools.TypeByName("LCVR.Physics.Interactions.UniversalMufflePatches"), "OnUpdatePlayerVoiceEffects");
        Plugin.Harmony.Patch(voiceEffects, prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(VoiceEffectsPrefix)));

        // When a VR player object is destroyed, drop its entries from the muffled player list.
        Plugin.Harmony.Patch(AccessTools.Method(typeof(VRNetPlayer), "OnDestroy"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(VRNetPlayerDestroyedPrefix)));

        // When the local muffler stops muffling, clear the local muffled state.
        Plugin.Harmony.Patch(AccessTools.Method(typeof(Muffler), "Update"),
            prefix: new HarmonyMethod(typeof(EveryoneFixes), nameof(MufflerPrefix)),
            postfix: new HarmonyMethod(typeof(EveryoneFixes), nameof(MufflerPostfix)));
    }

    /// <summary>
    /// Takes over LCVR's OnUpdatePlayerVoiceEffects: every path returns false, so the original
    /// never runs. Each muffled ID that resolves to a living, non-local player with a voice source
    /// gets its OccludeAudio forced to a 1000 low-pass override. __0 is the patched method's first
    /// argument.
    /// </summary>
    static bool VoiceEffectsPrefix(StartOfRound __0)
    {
        try
        {
            MuffleManager manager = VRSession.Instance != null ? VRSession.Instance.MuffleManager : null;
            NetworkSystem instance = Network();
            if (manager == null || instance == null)
                return false;

            // ToArray iterates a copy of the muffled set.
            foreach (ushort playerId in ((HashSet<ushort>)muffledPlayers.GetValue(manager)).ToArray())
            {
                if (!instance.TryGetPlayer(playerId, out VRNetPlayer netPlayer) || netPlayer == null)
                    continue;

                PlayerControllerB controller = netPlayer.PlayerController;
                if (controller == null || controller == __0.localPlayerController || controller.isPlayerDead || controller.currentVoiceChatAudioSource == null)
                    continue;

                OccludeAudio occludeAudio = controller.currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
                if (occludeAudio != null)
                {
                    occludeAudio.overridingLowPass = true;
                    occludeAudio.lowPassOverride = 1000f;
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are reported once, and the original still stays skipped because execution
            // falls through to return false.
            Plugin.ReportOnce("muffle voice effects", exception);
        }

        return false;
    }

    static void VRNetPlayerDestroyedPrefix(VRNetPlayer __instance)
    {
        try
        {
            NetworkSystem instance = Network();
            MuffleManager manager = VRSession.Instance != null ? VRSession.Instance.MuffleManager : null;
            if (instance == null || manager == null)
                return;

            // Every ID mapped to this player object is removed from the muffled set; the set being
            // changed is a separate collection from the dictionary being enumerated.
            var players = (IDictionary)networkPlayers.GetValue(instance);
            var muffled = (HashSet<ushort>)muffledPlayers.GetValue(manager);
            foreach (DictionaryEntry entry in players)
            {
                if ((UnityEngine.Object)entry.Value == __instance)
                    muffled.Remove((ushort)entry.Key);
            }
        }
        catch (Exception exception)
        {
            Plugin.ReportOnce("muffle cleanup", exception);
        }
    }

    /// <summary>
    /// Captures Muffled before Update runs, so the postfix can tell when that call changed it from
    /// muffled to unmuffled.
    /// </summary>
    static void MufflerPrefix(Muffler __instance, out bool __state)
    {
        __state = __instance.Muffled;
    }

    static void MufflerPostfix(Muffler __instance, bool __state)
    {
        if (__state && !__instance.Muffled && VRSession.Instance != null)
            VRSession.Instance.MuffleManager.SetLocalMuffled(false);
    }

    // ---- late-joining spectator hands -----------------------------------------------
    internal static NetworkSystem Network()
    {
        // Resolved on first call and cached; the field is static, so it is read with a null
        // target. Returns null if the field is missing or holds no NetworkSystem.
        if (instanceField == null)
            instanceField = AccessTools.Field(typeof(NetworkSystem), "_instance");

        return instanceField?.GetValue(null) as NetworkSystem;
    }

    static void InitHandshakes()
    {
        // sendPacket is set only after every other lookup succeeds, so a failed attempt throws out
        // of the calling Apply method and a later call starts over.
        if (sendPacket != null)
            return;

        clientsField = AccessTools.Field(typeof(NetworkSystem), "clients");
        subscribersField = AccessTools.Field(typeof(NetworkSystem), "subscribers");
        initializedGetter = AccessTools.PropertyGetter(typeof(NetworkSystem), "Initialized");
        MethodInfo sendMethod = AccessTools.Method(typeof(NetworkSystem), "SendPacket");
        if (clientsField == null || subscribersField == null || initializedGetter == null || sendMethod == null)
            throw new MissingMemberException("LCVR NetworkSystem internals changed");

        // Match the (Type, byte[], headers) overload no matter what enum type it takes.
        ParameterInfo[] parameters = sendMethod.GetParameters();
        // The first parameter's enum type supplies the packet kinds, and the third parameter is an
        // array whose element type is the client info type used for headers.
        handshakeRequest = Enum.Parse(parameters[0].ParameterType, "HandshakeRequest");
        handshakeResponse = Enum.Parse(parameters[0].ParameterType, "HandshakeResponse");
        clientInfoType = parameters[2].ParameterType.GetElementType();
        sendPacket = sendMethod;
    }

    // After handling a handshake request from a connected client, send a handshake request
    // back to that client.
    public static void ApplyLateJoinHands()
    {
        InitHandshakes();

        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(NetworkSystem), "HandleHandshakeRequest"),
            postfix: new HarmonyMethod(typeof(EveryoneFixes), nameof(HandshakePostfix)));
    }

    /// <summary>
    /// Only handshakes with protocol value 9 are answered. The sender must already be a known
    /// client and not yet a subscriber; the reply is a HandshakeRequest whose payload is the
    /// protocol as BitConverter bytes, sent through a one-element headers array holding that
    /// sender's client info.
    /// </summary>
    static void HandshakePostfix(NetworkSystem __instance, ushort sender, ushort protocol)
    {
        try
        {
            if (protocol != 9)
                return;

            IDictionary clients = (IDictionary)clientsField.GetValue(__instance);

            HashSet<ushort> subscribers = (HashSet<ushort>)subscribersField.GetValue(__instance);
            if (!clients.Contains(sender) || subscribers.Contains(sender))
                return;

            Array headers = Array.CreateInstance(clientInfoType, 1);
            headers.SetValue(clients[sender], 0);
            sendPacket.Invoke(__instance, new object[] { handshakeRequest, BitConverter.GetBytes(protocol), headers });
        }
        catch (Exception exception)
        {
            Plugin.ReportOnce("late-join hands", exception);
        }
    }

    // ---- late-joiners name VR players correctly ----------------------------------------
    // Periodically tell all connected clients that the local player is in VR.
    public static void ApplyAnnounceVR()
    {
        InitHandshakes();
        Watchdog.AnnounceVR = true;
    }

    /// <summary>
    /// Called every five seconds by Watchdog. Does nothing unless the local session is in VR and
    /// the network system reports Initialized with at least one client; it then sends one
    /// HandshakeResponse with payload byte 1, addressed with every client's info.
    /// </summary>
    internal static void AnnounceInVR()
    {
        if (!VRSession.InVR)
            return;

        NetworkSystem instance = Network();
        if (instance == null || !(bool)initializedGetter.Invoke(instance, null))
            return;

        IDictionary clients = (IDictionary)clientsField.GetValue(instance);
        if (clients.Count == 0)
            return;

        // The array is typed by clientInfoType so it matches SendPacket's array parameter; CopyTo
        // fills it with the dictionary's values in enumeration order.
        Array headers = Array.CreateInstance(clientInfoType, clients.Count);
        clients.Values.CopyTo(headers, 0);
        sendPacket.Invoke(instance, new object[] { handshakeResponse, new byte[] { 1 }, headers });
    }
}
}
