using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LCVRFixes;

/// <summary>
/// A picked-up body is held by one limb. This makes you pick up the part of the body
/// you actually grab: the grab decides the limb, and the body's own Update adopts it
/// once the carry has begun.
/// </summary>
internal static class BodyGrabPoints
{
    const int InteractableMask = (1 << 9) | (1 << 30) | (1 << 6) | (1 << 8);

    /// <summary>
    /// Adopt a hand's own limb only when it has one this close to the hand.
    /// </summary>
    const float HandNearLimb = 0.6f;

    /// <summary>
    /// How far around the hand a limb is looked for when the ray didn't find a body.
    /// </summary>
    const float ReachRadius = 0.12f;

    static AccessTools.FieldRef<RagdollGrabbableObject, bool> bodySetToHold;
    static System.Reflection.MethodInfo beginGrabObject;
    static int ragdollMask;

    public static void Apply()
    {
        bodySetToHold = AccessTools.FieldRefAccess<RagdollGrabbableObject, bool>("bodySetToHold");

        beginGrabObject = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject")
            ?? throw new MissingMethodException(nameof(PlayerControllerB) + ".BeginGrabObject");

        int layer = LayerMask.NameToLayer("PlayerRagdoll");
        // When no layer has that name, NameToLayer gives -1 and layer 20 is used instead.
        ragdollMask = 1 << (layer >= 0 ? layer : 20);

        // One finalizer serves both grab patches. It runs even when the grab throws, so a moved
        // box is put back and the grab's exception is passed on.
        var restore = new HarmonyMethod(typeof(BodyGrabPoints), nameof(Restore));

        // The prefix notes whether bodySetToHold was already on, so the postfix can spot the
        // Update that turned it on.
        Plugin.Harmony.Patch(
            original: AccessTools.Method(typeof(RagdollGrabbableObject), nameof(RagdollGrabbableObject.Update)),
            prefix: new HarmonyMethod(typeof(BodyGrabPoints), nameof(BodyUpdatePrefix)),
            postfix: new HarmonyMethod(typeof(BodyGrabPoints), nameof(BodyUpdatePostfix)));

        Plugin.Harmony.Patch(
            original: beginGrabObject,
            prefix: new HarmonyMethod(typeof(BodyGrabPoints), nameof(FlatGrabPrefix)),
            finalizer: restore);

        var lcvr = AccessTools.Method(typeof(LCVR.Player.VRController), "BeginGrabObject");

        if (lcvr != null)
            Plugin.Harmony.Patch(
                original: lcvr,
                prefix: new HarmonyMethod(typeof(BodyGrabPoints), nameof(VRGrabPrefix)),
                finalizer: restore);
        else
            Plugin.Log.LogWarning("LCVR's grab wasn't found; better body grab points only work outside VR");
    }

    /// <summary>
    /// Only one grab is pending at a time. A newer aim overwrites it, and it lapses if the carry
    /// hasn't begun within PendingSeconds.
    /// </summary>
    const float PendingSeconds = 2;
    static RagdollGrabbableObject pendingObject;
    static int pendingLimb = -1;
    static float pendingTime;

    /// <summary>
    /// `limb` is the index of a bodyParts entry. Aims the player's camera at that limb
    /// and grabs; returns the name of what the grab's ray hit.
    /// </summary>
    internal static string GrabBodyAtLimb(PlayerControllerB player, DeadBodyInfo body, int limb)
    {
        if (player == null || body == null || limb < 0 || limb >= body.bodyParts.Length || body.bodyParts[limb] == null)
            return "bad arguments";

        var cam = player.gameplayCamera.transform;
        // The camera stays turned toward the limb afterwards; the ray below only reports what the
        // grab will see.
        cam.LookAt(body.bodyParts[limb].position);

        string hit = Physics.Raycast(new Ray(cam.position, cam.forward), out var rh, player.grabDistance,
                InteractableMask | ragdollMask)
            ? rh.collider.name : "nothing";

        // Cleared first, so a value read afterwards names a limb attached after this grab.
        LastAttachedLimb = null;
        // Invoking the patched method runs FlatGrabPrefix and Restore as well.
        beginGrabObject.Invoke(player, null);
        return hit;
    }

    /// <summary>
    /// The name of the limb last attached to a body here.
    /// </summary>
    internal static string LastAttachedLimb;

    /// <summary>
    /// This shared buffer holds at most eight colliders around the hand. It is cleared after each
    /// use so no body stays referenced.
    /// </summary>
    static readonly Collider[] overlap = new Collider[8];

    /// <summary>
    /// Where the grab box was before it was moved, as local values to put back.
    /// </summary>
    struct Moved
    {
        public Transform transform;
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation;
    }

    static void FlatGrabPrefix(PlayerControllerB __instance, out Moved __state)
    {
        // Left default when nothing is moved; Restore then sees a null transform and does nothing.
        __state = default;

        // Errors are reported and swallowed so the game's grab still runs.
        try
        {
            if (!Plugin.BodyGrabPoints.Value || __instance.gameplayCamera == null)
                return;

            var cam = __instance.gameplayCamera.transform;
            Aim(__instance, new Ray(cam.position, cam.forward),
                null, ref __state);
        }
        catch (Exception e) { Plugin.ReportOnce("body grab points (aim)", e); }
    }

    static void VRGrabPrefix(LCVR.Player.VRController __instance, out Moved __state)
    {
        __state = default;

        try
        {
            if (!Plugin.BodyGrabPoints.Value)
                return;

            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            var origin = __instance.InteractOrigin;   // where LCVR casts the grab from

            if (player == null || origin == null)
                return;

            Aim(player, new Ray(origin.position, origin.forward), __instance.transform.position,
                ref __state);
        }
        catch (Exception e) { Plugin.ReportOnce("body grab points (VR aim)", e); }
    }

    /// <param name="hand">
    /// Where the hand really is, VR only.
    /// </param>
    static void Aim(PlayerControllerB player, Ray ray, Vector3? hand, ref Moved moved)
    {
        if (player.twoHanded)
            return;

        float range = player.grabDistance;

        bool closeRay = Physics.Raycast(ray, out var rayHit, range,
            InteractableMask | ragdollMask);

        // 1: what the ray hit. When it landed on the body, the part under the ray is
        // the limb to carry, and the grab box is moved to that point.
        RagdollGrabbableObject target = null;
        int limb = -1;
        Vector3 point = default;
        bool onTheBody = false;

        if (closeRay)
        {
            var hitObject = rayHit.collider.gameObject;

            if ((1 << hitObject.layer & ragdollMask) != 0)
            {
                var body = rayHit.collider.GetComponentInParent<DeadBodyInfo>();
                var owner = Grabbable(body);

                if (owner != null)
                {
                    target = owner;
                    // Limbs are matched by rigidbody; a collider without one of the listed parts
                    // falls back to the part nearest the hit point.
                    limb = IndexOf(body, rayHit.collider.attachedRigidbody);

                    if (limb < 0)
                        limb = Nearest(body, rayHit.point);

                    point = rayHit.point;
                    onTheBody = true;
                }
            }
            else if (hitObject.TryGetComponent(out RagdollGrabbableObject grabbable)
                && Grabbable(grabbable.ragdoll) == grabbable)
            {
                // The ray hit the body's grab box itself. In VR the limb within HandNearLimb of
                // the hand wins, else the one nearest the hit; the box isn't moved.
                target = grabbable;
                int near = hand.HasValue ? NearestWithin(grabbable.ragdoll, hand.Value, HandNearLimb) : -1;
                limb = near >= 0 ? near : Nearest(grabbable.ragdoll, rayHit.point);
            }
        }

        // 2: a limb around the hand, with the grab box moved onto the ray at the size
        // of the body's own box.
        if (target == null && hand.HasValue)
        {
            // This runs only in VR, and only when the ray found no grabbable body.
            int count = Physics.OverlapSphereNonAlloc(hand.Value, ReachRadius, overlap, ragdollMask);

            for (int i = 0; i < count && target == null; i++)
            {
                var body = overlap[i].GetComponentInParent<DeadBodyInfo>();
                var owner = Grabbable(body);
                int candidate = owner != null ? IndexOf(body, overlap[i].attachedRigidbody) : -1;

                if (candidate < 0)
                    continue;

                var item = owner.GetComponent<Collider>();

                if (item == null)
                    continue;

                // The radius is a sphere around the box's bounds plus 0.1. E.g. extents (0.3, 0.2,
                // 0.4) give 0.54 + 0.1 = 0.64.
                float radius = item.bounds.extents.magnitude + 0.1f;

                // A ray hit nearer than twice that radius (1.28 in the example) keeps its own
                // result, and no box is moved.
                if (closeRay && rayHit.distance < radius * 2) // close enough to trust the ray
                    continue;

                target = owner;
                limb = candidate;
                // The box centre goes this far along the ray. Since radius exceeds the box's
                // half-diagonal, the ray's origin stays outside the box.
                point = ray.GetPoint(radius);
                onTheBody = true;
            }

            for (int i = 0; i < count; i++)
                overlap[i] = null;
        }

        // limb stays -1 when every body part is null.
        if (target == null || limb < 0)
            return;

        // The limb is remembered even when the box isn't moved.
        pendingObject = target;
        pendingLimb = limb;
        pendingTime = Time.time;

        if (onTheBody)
            MoveGrabBox(target, point, ref moved);
    }

    static void MoveGrabBox(RagdollGrabbableObject target, Vector3 point, ref Moved moved)
    {
        var grabbable = target.GetComponent<Collider>();

        // A disabled box, or one not tagged PhysicsProp, is left where it is.
        if (grabbable == null || !grabbable.enabled || !grabbable.CompareTag("PhysicsProp"))
            return;

        var t = target.transform;

        moved = new Moved
        {
            transform = t,
            parent = t.parent,
            localPosition = t.localPosition,
            localRotation = t.localRotation,
        };

        // This is the offset from pivot to bounds centre, so the box's centre, not its pivot,
        // lands on the point. E.g. a centre 0.5 above the pivot and point (2, 1, 0) give position
        // (2, 0.5, 0).
        var center = grabbable.bounds.center - t.position;
        t.position = point - center;
        // The grab's raycast sees the moved collider this frame even when automatic transform
        // syncing is off.
        Physics.SyncTransforms();
    }

    static Exception Restore(Moved __state, Exception __exception)
    {
        try
        {
            var t = __state.transform;

            // only if the box is still under the parent it had when we moved it
            if (t != null && t.parent == __state.parent)
            {
                // Under a new parent these local values would mean a different place, so a
                // reparented box is left alone.
                t.localPosition = __state.localPosition;
                t.localRotation = __state.localRotation;
                Physics.SyncTransforms();
            }
        }
        catch (Exception e) { Plugin.ReportOnce("body grab points (restore)", e); }

        // Returning the exception rethrows it; returning null would swallow the grab's error.
        return __exception;
    }

    /// <summary>
    /// The body's grabbable item, when it can be picked up now.
    /// </summary>
    static RagdollGrabbableObject Grabbable(DeadBodyInfo body)
    {
        if (body == null || body.deactivated || body.bodyParts == null || body.bodyParts.Length == 0)
            return null;

        // the type test doesn't see Unity's "fake null", so it's checked as well
        if (body.grabBodyObject is not RagdollGrabbableObject grabbable || grabbable == null)
            return null;

        // The item must point back to this same body, so a limb of one body is never carried
        // through another's item.
        if (!grabbable.grabbable || grabbable.isHeld || grabbable.isPocketed || grabbable.heldByEnemy
            || grabbable.ragdoll != body)
            return null;

        return grabbable;
    }

    static int IndexOf(DeadBodyInfo body, Rigidbody part)
    {
        if (part == null)
            return -1;

        for (int j = 0; j < body.bodyParts.Length; j++)
            if (body.bodyParts[j] == part)
                return j;

        return -1;
    }

    /// <summary>
    /// float.MaxValue squared becomes infinity, so any part at a finite distance qualifies.
    /// </summary>
    static int Nearest(DeadBodyInfo body, Vector3 point)
        => NearestWithin(body, point, float.MaxValue);

    static int NearestWithin(DeadBodyInfo body, Vector3 point, float within)
    {
        int index = -1;
        // Distances are compared squared: within 0.6 means below 0.36. Only strictly nearer parts
        // win, so ties keep the first index, and -1 means none is in range.
        float best = within * within;

        for (int j = 0; j < body.bodyParts.Length; j++)
        {
            var part = body.bodyParts[j];

            if (part == null)
                continue;

            float d = (part.position - point).sqrMagnitude;

            if (d < best)
            {
                index = j;
                best = d;
            }
        }

        return index;
    }

    /// <summary>
    /// The body's Update picks the limb to hold when bodySetToHold turns on; the limb
    /// chosen at the grab is assigned right after that, in the same Update.
    /// </summary>
    static void BodyUpdatePrefix(RagdollGrabbableObject __instance, out bool __state)
    {
        // True by default, so if the field can't be read the postfix does nothing.
        __state = true;

        try { __state = bodySetToHold(__instance); }
        catch (Exception e) { Plugin.ReportOnce("body grab points (hold)", e); }
    }

    static void BodyUpdatePostfix(RagdollGrabbableObject __instance, bool __state)
    {
        try
        {
            // Acts only in the Update where bodySetToHold went from off to on, after the game has
            // picked its own limb, and only for the pending body.
            if (__state || pendingObject != __instance || !bodySetToHold(__instance))
                return;

            var adopt = pendingLimb;
            bool fresh = Time.time - pendingTime < PendingSeconds;

            // The pending grab is consumed even when stale or rejected below, so it never applies
            // to a later carry.
            pendingObject = null;
            pendingLimb = -1;

            var body = __instance.ragdoll;
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

            if (!fresh || !Plugin.BodyGrabPoints.Value || body == null || player == null
                || !__instance.isHeld || __instance.heldByEnemy || __instance.playerHeldBy != player)
                return;

            // The index is checked again, since the body's parts may have changed since the aim.
            if (adopt < 0 || adopt >= body.bodyParts.Length || body.bodyParts[adopt] == null)
                return;

            body.attachedLimb = body.bodyParts[adopt];
            LastAttachedLimb = body.attachedLimb.name;
        }
        catch (Exception e) { Plugin.ReportOnce("body grab points (hold)", e); }
    }
}
