// Stand-in for the LCVR mod: the local VR player (controllers, hand targets, arm rigs, finger curlers) and its bones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LCVR.Input;
using LCVR.Managers;
using UnityEngine;

namespace LCVR.Player
{
    // The arm chains of a player: the body others see and the arms the local player sees.
    public class Bones
    {
        public Transform Body, LocalArms;
        public Transform LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand;
        public Transform LocalLeftUpperArm, LocalLeftLowerArm, LocalLeftHand, LocalRightUpperArm, LocalRightLowerArm, LocalRightHand;

        public const float ShoulderHeight = 1.45f, ShoulderWidth = 0.18f, UpperArm = 0.3f, LowerArm = 0.3f;

        public Bones(Transform playerRoot)
        {
            Body = FindOrMake(playerRoot, "Body", Vector3.zero);
            LocalArms = FindOrMake(playerRoot, "LocalArms", Vector3.zero);
            (LeftUpperArm, LeftLowerArm, LeftHand) = Arm(Body, "L", -1f);
            (RightUpperArm, RightLowerArm, RightHand) = Arm(Body, "R", 1f);
            (LocalLeftUpperArm, LocalLeftLowerArm, LocalLeftHand) = Arm(LocalArms, "L", -1f);
            (LocalRightUpperArm, LocalRightLowerArm, LocalRightHand) = Arm(LocalArms, "R", 1f);
            Finger(RightHand);
            Finger(LocalRightHand);
        }

        static (Transform, Transform, Transform) Arm(Transform root, string side, float x)
        {
            var upper = FindOrMake(root, "arm." + side + "_upper", new Vector3(x * ShoulderWidth, ShoulderHeight, 0f));
            var lower = FindOrMake(upper, "arm." + side + "_lower", new Vector3(0f, -UpperArm, 0f));
            var hand = FindOrMake(lower, "hand." + side, new Vector3(0f, -LowerArm, 0f));
            return (upper, lower, hand);
        }

        // The index finger (finger2) points along the hand's forward axis; its last bone is the tip.
        static void Finger(Transform hand)
        {
            var bone = FindOrMake(hand, "finger2.R", new Vector3(0f, 0f, 0.08f));
            bone = FindOrMake(bone, "finger2.R.001", new Vector3(0f, 0f, 0.03f));
            FindOrMake(bone, "finger2.R.002", new Vector3(0f, 0f, 0.025f));
        }

        static Transform FindOrMake(Transform parent, string name, Vector3 localPosition)
        {
            var found = FindDeep(parent, name);
            if (found != null)
                return found;
            var made = new GameObject(name).transform;
            made.SetParent(parent, false);
            made.localPosition = localPosition;
            return made;
        }

        static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                    return child;
                var found = FindDeep(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    // Moves a rig's arms so the hands reach the hand targets (two-bone solve, elbows down and out).
    public class RigTracker : MonoBehaviour
    {
        public Transform head;
        public Vector3 headBodyPositionOffset;
        public Transform leftUpperArm, leftLowerArm, leftHand, rightUpperArm, rightLowerArm, rightHand;
        public Transform leftTarget, rightTarget;
        internal Transform leftController, rightController;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (head != null)
                transform.position = head.position + headBodyPositionOffset;
            leftTarget.parent.SetPositionAndRotation(leftController.position, leftController.rotation);
            rightTarget.parent.SetPositionAndRotation(rightController.position, rightController.rotation);
            Solve(leftUpperArm, leftLowerArm, leftHand, leftTarget, -1f);
            Solve(rightUpperArm, rightLowerArm, rightHand, rightTarget, 1f);
        }

        void Solve(Transform upper, Transform lower, Transform hand, Transform target, float side)
        {
            if (upper == null || lower == null || hand == null || target == null)
                return;
            Vector3 shoulder = upper.position;
            float a = Vector3.Distance(shoulder, lower.position);
            float b = Vector3.Distance(lower.position, hand.position);
            Vector3 toTarget = target.position - shoulder;
            float d = toTarget.magnitude;
            if (a <= 0f || b <= 0f || d < 1e-5f)
                return;
            Vector3 dir = toTarget / d;
            d = Mathf.Clamp(d, Mathf.Abs(a - b) + 1e-4f, a + b - 1e-4f);
            float along = (a * a - b * b + d * d) / (2f * d);
            float height = Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
            Vector3 hint = transform.TransformDirection(new Vector3(side * 0.5f, -1f, -0.3f));
            Vector3 bend = hint - dir * Vector3.Dot(hint, dir);
            if (bend.sqrMagnitude < 1e-8f)
                bend = transform.right * side;
            lower.position = shoulder + dir * along + bend.normalized * height;
            hand.position = shoulder + dir * d;
            hand.rotation = target.rotation;
        }
    }

    public class VRPlayer : MonoBehaviour
    {
        private GameObject leftController;
        private GameObject rightController;

        public PlayerControllerB PlayerController;
        public Bones Bones;
        public RigTracker RigTracker;
        public RigTracker RigTrackerLocal;
        public Transform LeftHandVRTarget;
        public Transform RightHandVRTarget;
        public VRFingerCurler LeftFingerCurler;
        public VRFingerCurler RightFingerCurler;

        private void Awake()
        {
            PlayerController = GetComponent<PlayerControllerB>();
            var camera = VRSession.Instance != null && VRSession.Instance.MainCamera != null
                ? VRSession.Instance.MainCamera.transform : PlayerController.gameplayCamera.transform;
            var rig = camera.parent != null ? camera.parent : transform;

            // The controllers sit at fixed offsets below and ahead of the camera, and nothing in
            // this stub moves them afterwards, unlike LCVR, where the controller objects follow
            // the tracked VR controllers.
            leftController = MakeController(rig, "Left Controller", camera.localPosition + new Vector3(-0.2f, -0.45f, 0.25f));
            rightController = MakeController(rig, "Right Controller", camera.localPosition + new Vector3(0.2f, -0.45f, 0.25f));
            LeftHandVRTarget = MakeTarget(rig, "LeftHandVRTarget", leftController.transform);
            RightHandVRTarget = MakeTarget(rig, "RightHandVRTarget", rightController.transform);

            Bones = new Bones(transform);
            RigTracker = MakeRig(Bones.Body, null, Bones.LeftUpperArm, Bones.LeftLowerArm, Bones.LeftHand,
                Bones.RightUpperArm, Bones.RightLowerArm, Bones.RightHand);
            RigTrackerLocal = MakeRig(Bones.LocalArms, camera, Bones.LocalLeftUpperArm, Bones.LocalLeftLowerArm, Bones.LocalLeftHand,
                Bones.LocalRightUpperArm, Bones.LocalRightLowerArm, Bones.LocalRightHand);

            LeftFingerCurler = new VRFingerCurler("L");
            RightFingerCurler = new VRFingerCurler("R");
        }

        GameObject MakeController(Transform rig, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(rig, false);
            go.transform.localPosition = localPosition;
            go.AddComponent<VRController>();
            return go;
        }

        // A hand target sits at LCVR's fixed hand offset (none here) under an anchor that follows its controller.
        Transform MakeTarget(Transform rig, string name, Transform controller)
        {
            var anchor = new GameObject(name + "Anchor").transform;
            anchor.SetParent(rig, false);
            anchor.SetPositionAndRotation(controller.position, controller.rotation);
            var target = new GameObject(name).transform;
            target.SetParent(anchor, false);
            return target;
        }

        RigTracker MakeRig(Transform root, Transform head, Transform lu, Transform ll, Transform lh, Transform ru, Transform rl, Transform rh)
        {
            var tracker = root.gameObject.AddComponent<RigTracker>();
            tracker.head = head;
            tracker.headBodyPositionOffset = head != null ? root.position - head.position : Vector3.zero;
            tracker.leftUpperArm = lu; tracker.leftLowerArm = ll; tracker.leftHand = lh;
            tracker.rightUpperArm = ru; tracker.rightLowerArm = rl; tracker.rightHand = rh;
            tracker.leftTarget = LeftHandVRTarget;
            tracker.rightTarget = RightHandVRTarget;
            tracker.leftController = leftController.transform;
            tracker.rightController = rightController.transform;
            return tracker;
        }

        // The hand targets take the controllers' poses.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            LeftHandVRTarget.parent.SetPositionAndRotation(leftController.transform.position, leftController.transform.rotation);
            RightHandVRTarget.parent.SetPositionAndRotation(rightController.transform.position, rightController.transform.rotation);
        }

        // The right hand's fingers are left alone while an item is held (it keeps its grip).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (LeftFingerCurler.Enabled)
                LeftFingerCurler.UpdateCurls();
            if (RightFingerCurler.Enabled && !PlayerController.isHoldingObject)
                RightFingerCurler.UpdateCurls();
        }

        private void OnDestroy()
        {
            foreach (var obj in new UnityEngine.Object[] { leftController, rightController,
                         LeftHandVRTarget != null ? LeftHandVRTarget.parent.gameObject : null,
                         RightHandVRTarget != null ? RightHandVRTarget.parent.gameObject : null, RigTracker, RigTrackerLocal })
            {
                if (obj != null)
                    Destroy(obj);
            }
        }
    }

    public class VRController : MonoBehaviour
    {
        // The layers the grab ray sees (props, room, interactable objects, vehicles), as the game's own grab.
        const int InteractableObjectsMask = (1 << 6) | (1 << 8) | (1 << 9) | (1 << 30);

        public Transform InteractOrigin;

        private void Awake()
        {
            InteractOrigin = new GameObject("InteractOrigin").transform;
            InteractOrigin.SetParent(transform, false);
        }

        // The game's grab, cast from the interact origin; the item goes to the hand at this controller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (player == null || player.twoHanded)
                return;

            if (!UnityEngine.Physics.Raycast(new Ray(InteractOrigin.position, InteractOrigin.forward), out var hit, player.grabDistance, InteractableObjectsMask))
                return;

            var item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.heldByEnemy)
                return;

            int slot = player.ItemSlots[player.currentItemSlot] == null ? player.currentItemSlot : Array.IndexOf(player.ItemSlots, null);
            if (slot < 0)
                return;

            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = player;
            item.parentObject = transform;
            item.transform.position = transform.position;
            player.SwitchToItemSlot(slot, item);
        }
    }

    public static class Items
    {
        // The items LCVR gives VR behaviour, by item name.
        public static Dictionary<string, Type> items = new Dictionary<string, Type>
        {
            { "Shovel", typeof(LCVR.Items.VRShovelItem) },
        };
    }
}
