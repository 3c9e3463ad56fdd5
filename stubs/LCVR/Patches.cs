// Stand-in for the LCVR mod: its Harmony patches on the game (VR start, held items, slot switches, flashlights, pause menu).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Networking;
using UnityEngine;

namespace LCVR.Patches
{
    [HarmonyPatch]
    public static class StartOfRoundPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void OnRoundStart(StartOfRound __instance)
        {
            if (!Plugin.Config.DisableVR.Value)
                VRSession.StartVR(__instance);
        }
    }

    [HarmonyPatch]
    public static class UniversalItemPatches
    {
        // Stand-in: the VR player whose hand each item was last placed in.
        public static readonly Dictionary<GrabbableObject, VRNetPlayer> OffsetAppliedBy = new Dictionary<GrabbableObject, VRNetPlayer>();

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate))]
        [HarmonyPrefix]
        private static bool ItemLateUpdate(GrabbableObject __instance)
        {
            return !__instance.isHeld || __instance.playerHeldBy == null || HandleUpdateItemOffset(__instance);
        }

        // True lets the game place the item; false when it was placed in a VR player's hand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HandleUpdateItemOffset(GrabbableObject item)
        {
            var props = ItemData.Of(item);
            if (LCVR.Player.Items.items.TryGetValue(props.name, out var type) && !((Behaviour)item.GetComponent(type)).enabled)
                return true;

            if (!NetworkSystem.Instance.TryGetPlayer((ushort)item.playerHeldBy.playerClientId, out var vrPlayer))
                return true;

            var hand = vrPlayer.Bones.RightHand;
            item.transform.rotation = hand.rotation * Quaternion.Euler(props.rotationOffset);
            item.transform.position = hand.position + hand.rotation * props.positionOffset;
            OffsetAppliedBy[item] = vrPlayer;
            return false;
        }
    }

    internal static class ItemData
    {
        // The item's properties; like the engine, reading a missing or destroyed one throws.
        internal static Item Of(GrabbableObject item)
        {
            var props = item.itemProperties;
            if (props is null)
                throw new NullReferenceException("Object reference not set to an instance of an object");
            if (!props)
                throw new NullReferenceException("The object of type 'Item' has been destroyed but you are still trying to access it.");
            return props;
        }
    }

    [HarmonyPatch]
    public static class PlayerControllerPatches
    {
        // The local VR player's held item gets LCVR's VR behaviour for it.
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SwitchedToItemSlot(PlayerControllerB __instance)
        {
            if (!VRSession.InVR || VRSession.Instance.LocalPlayer == null || VRSession.Instance.LocalPlayer.PlayerController != __instance)
                return;
            var item = __instance.currentlyHeldObjectServer;
            if (item == null)
                return;
            if (LCVR.Player.Items.items.TryGetValue(ItemData.Of(item).name, out var type) && item.GetComponent(type) == null)
                item.gameObject.AddComponent(type);
        }
    }

    [HarmonyPatch]
    public static class UniversalPlayerControllerPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SwitchedToItemSlot(PlayerControllerB __instance)
        {
            var item = __instance.currentlyHeldObjectServer;
            if (item != null)
                ItemData.Of(item); // throws when the item data is missing or destroyed
        }
    }

    [HarmonyPatch]
    public static class QuickMenuManagerPatches
    {
        // Opening the pause menu takes a VR player into LCVR's pause scene.
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterOpenPauseMenu()
        {
            if (VRSession.InVR)
                VRSession.Instance.SwitchToMenuCamera();
        }

        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterClosePauseMenu()
        {
            if (VRSession.InVR && VRSession.Instance.InPauseScene)
                VRSession.Instance.SwitchToGameCamera();
        }
    }
}

namespace LCVR.Patches.Items
{
    [HarmonyPatch]
    public static class FlashlightItemPatches
    {
        // A VR holder's flashlight shines where their hand points.
        [HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.SwitchFlashlight))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SwitchFlashlightPatch(FlashlightItem __instance, bool on)
        {
            if (!on || __instance.playerHeldBy == null)
                return;
            if (!NetworkSystem.Instance.TryGetPlayer((ushort)__instance.playerHeldBy.playerClientId, out var player))
                return;
            __instance.transform.rotation = player.Bones.RightHand.rotation;
        }

        // A VR holder pocketing a lit flashlight keeps it as their helmet light.
        [HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.PocketItem))]
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PocketFlashlightPatch(FlashlightItem __instance)
        {
            if (!NetworkSystem.Instance.IsInVR((ushort)__instance.playerHeldBy.playerClientId))
                return;
            __instance.usingPlayerHelmetLight = __instance.isBeingUsed;
        }
    }
}
