/*
 * Builds a world-space column of inventory slots on the player's left forearm in VR, copies the
 * HUD's slot icons into it, and lets a poke from the right index fingertip switch the held item.
 * Every LateUpdate runs Tick. Tick rebuilds the canvas when the local player changes, then
 * positions the panel and fades it in while the head looks at it. After that it handles the reset
 * button and slot pokes. Closing the right grip on the handle for a set time starts a drag.
 * Releasing the grip stores the panel's pose relative to the forearm in the plugin config and
 * switches placement to Fixed. Slot switching goes through player-controller members looked up by
 * name.
 */
using System.Reflection;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Player;
using UnityEngine;
using UnityEngine.UI;

namespace LCVRFixes;

/// <summary>
/// FollowEyes recomputes the pose every frame from the hand, forearm and head. Fixed uses the
/// forearm-relative pose written by SavePose, and falls back to FollowEyes when that pose can't be
/// parsed.
/// </summary>
public enum WristPlacement {
    FollowEyes,
    Fixed
}

internal class WristInventory : MonoBehaviour {
    /// <summary>
    /// TrySwitch reads and resets these two fields and invokes both methods, so a wrist switch
    /// drives the controller's own local and server switching paths.
    /// </summary>
    private static readonly FieldInfo throwingObject = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "throwingObject");
    private static readonly FieldInfo timeSinceSwitchingSlots = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "timeSinceSwitchingSlots");
    private static readonly MethodInfo switchToItemSlot = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "SwitchToItemSlot");
    private static readonly MethodInfo switchToSlotServerRpc = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "SwitchToSlotServerRpc");

    /// <summary>
    /// Sizes are in canvas units. Build scales the panel by 0.001, so one unit is a millimetre: a
    /// 34-unit slot is 3.4 cm and the 40-unit spacing leaves a 6 mm gap. SurfaceOffset and
    /// GrabDistance are world metres.
    /// </summary>
    private const float SlotSize = 34f;
    private const float SlotSpacing = 40f;
    private const float SurfaceOffset = 0.045f;
    private const float LookAngle = 32f;
    private const float PressDepth = 8f;
    private const float GrabDistance = 0.09f;
    private const float ResetSize = 16f;

    private VRPlayer owner;
    private Canvas canvas;
    private CanvasGroup group;
    private Image[] frames;
    private Image[] icons;
    private Transform fingertip;
    /// <summary>
    /// Fade level from 0 to 1. It sets the panel alpha and also gates input: pokes need more than
    /// 0.6 and grabs need more than 0.5.
    /// </summary>
    private float visible;
    /// <summary>
    /// Previous-frame states, so a finger held on a slot or on reset acts only on the frame contact
    /// begins.
    /// </summary>
    private bool wasTouching;
    private float cooldownUntil;

    private Image handle;
    private Image reset;
    private bool wasResetTouching;
    private Image ring;
    /// <summary>
    /// Seconds the grip has stayed closed near the handle. It is reset to zero whenever that stops.
    /// </summary>
    private float holdTime;
    private bool dragging;
    private bool gripWasClosed;
    /// <summary>
    /// Panel pose in the right hand's local space, captured when the drag starts.
    /// </summary>
    private Vector3 dragPosition;
    private Quaternion dragRotation;

    /// <summary>
    /// Shared by all instances and built on first use.
    /// </summary>
    private static Sprite ringSprite;

    private void LateUpdate() {
        try {
            Tick();
        } catch (System.Exception e) {
            // Any failure hides the panel, and the next frame tries again.
            Plugin.ReportOnce("wrist inventory", e);
            SetShown(false);
        }
    }

    private void Tick() {
        VRSession session = VRSession.Instance;
        var player = session?.LocalPlayer;
        // Hides the panel outside VR, before the player or HUD exists, and while the player is
        // dead.
        if (!VRSession.InVR || player == null || HUDManager.Instance == null ||
            player.PlayerController.isPlayerDead) {
            SetShown(false);
            return;
        }

        // A destroyed canvas compares equal to null in Unity, so this also rebuilds after the
        // canvas object is lost.
        if (owner != player || canvas == null) {
            Build(player);
        }

        var bones = player.Bones;
        Transform wrist = bones.LocalLeftLowerArm;
        Transform head = session.MainCamera.transform;

        var controller = player.PlayerController;

        // Runs before placement: while dragging it has already moved the panel with the hand, and
        // the placement below is skipped.
        bool dragTouch = UpdateDrag(player);

        if (!dragging) {
            if (Plugin.WristPlacement.Value == WristPlacement.Fixed && TryGetSavedPose(out Vector3 localPosition, out Quaternion localRotation)) {
                canvas.transform.SetPositionAndRotation(
                    wrist.TransformPoint(localPosition),
                    wrist.rotation * localRotation);
            } else {
                PlaceFacingEyes(bones.LocalLeftHand.position, wrist.position, head.position);
            }
        }

        Vector3 panelPosition = canvas.transform.position;
        // Example: a panel 0.4 m away and 20° off the gaze counts as showing; at 40° or 1 m it
        // does not. Dragging always shows it.
        bool showing = dragging || (Vector3.Angle(head.forward, panelPosition - head.position) < LookAngle &&
                        (head.position - panelPosition).magnitude < 0.9f);
        // At 8 units per second, a full fade takes 0.125 s.
        visible = Mathf.MoveTowards(visible, showing ? 1f : 0f, Time.deltaTime * 8f);
        SetShown(visible > 0.01f);
        // Once hidden, the edge flags are cleared. A finger already on a slot when the panel
        // reappears then counts as a new touch, once visible passes 0.6.
        if (!canvas.gameObject.activeSelf) {
            wasTouching = false;
            wasResetTouching = false;
            return;
        }

        group.alpha = visible;

        handle.color = dragging
            ? new Color(0.4f, 1f, 0.5f)
            : dragTouch
                ? new Color(1f, 0.85f, 0.3f)
                : new Color(0.7f, 0.7f, 0.7f, 0.8f);
        // Reset has nothing to undo unless a saved pose is in use.
        reset.gameObject.SetActive(Plugin.WristPlacement.Value == WristPlacement.Fixed && !dragging);

        // While dragging, slots still mirror the HUD, but nothing is highlighted and pokes are
        // ignored.
        if (dragging) {
            wasTouching = false;
            wasResetTouching = false;
            UpdateSlots(controller, -1);
            return;
        }

        bool resetShown = reset.gameObject.activeSelf;
        bool resetTouch = resetShown && FingerTouches(player, reset.rectTransform.anchoredPosition, ResetSize);
        reset.color = resetTouch ? new Color(1f, 0.5f, 0.4f) : new Color(0.85f, 0.3f, 0.25f, 0.85f);
        // Acts only on first contact. The new placement takes effect in the next frame's
        // positioning.
        if (resetTouch && !wasResetTouching) {
            Plugin.WristPlacement.Value = WristPlacement.FollowEyes;
            Plugin.Log.LogInfo("Wrist inventory placement reset to follow your eyes");
        }
        wasResetTouching = resetTouch;

        int hoveredSlot = FingerOverSlot(player, out bool touching);
        UpdateSlots(controller, hoveredSlot);

        // The 0.4 s cooldown starts only after a switch TrySwitch actually issued. Refused
        // attempts leave it unchanged.
        if (touching && !wasTouching && hoveredSlot >= 0 && visible > 0.6f && Time.time >= cooldownUntil) {
            if (TrySwitch(controller, hoveredSlot)) {
                cooldownUntil = Time.time + 0.4f;
            }
        }
        wasTouching = touching;
    }

    /// <summary>
    /// Centres the panel 45% of the way from the first point to the second. The eye direction is
    /// flattened against that axis, so the panel lies along the forearm's side nearest the eyes,
    /// 4.5 cm out. Canvas up runs toward the second point, which puts slot 0 at the hand end.
    /// </summary>
    private void PlaceFacingEyes(Vector3 wrist, Vector3 elbow, Vector3 eyes) {
        Vector3 forearm = (elbow - wrist).normalized;
        Vector3 center = Vector3.Lerp(wrist, elbow, 0.45f);
        Vector3 facing = Vector3.ProjectOnPlane(eyes - center, forearm).normalized;
        canvas.transform.SetPositionAndRotation(
            center + facing * SurfaceOffset,
            Quaternion.LookRotation(-facing, forearm));
    }

    /// <summary>
    /// Returns true while dragging or while the right hand is within 9 cm of the handle; Tick uses
    /// this only to colour the handle. The grip counts as closed when the middle finger's curl is
    /// above 0.75.
    /// </summary>
    private bool UpdateDrag(VRPlayer player) {
        Transform rightHand = player.Bones.LocalRightHand;
        float grip = player.RightFingerCurler != null ? player.RightFingerCurler.middleFinger.curl : 0f;
        const float closed = 0.75f;

        if (dragging) {
            // Opening the hand ends the drag and immediately saves the current pose.
            if (grip <= closed) {
                dragging = false;
                gripWasClosed = false;
                SavePose(player.Bones.LocalLeftLowerArm);
            } else {
                canvas.transform.SetPositionAndRotation(
                    rightHand.TransformPoint(dragPosition),
                    rightHand.rotation * dragRotation);
            }
            ring.gameObject.SetActive(false);
            return true;
        }

        bool nearHandle = visible > 0.5f && Vector3.Distance(rightHand.position, handle.transform.position) < GrabDistance;
        bool gripClosed = grip > closed;
        // Do not start a drag if the grip was already closed when the hand reached
        // the handle -- require a fresh open.
        if (nearHandle && gripClosed && (holdTime > 0f || !gripWasClosed)) {
            // holdTime keeps growing after the first frame even though gripWasClosed is now true,
            // because holdTime > 0 carries it.
            holdTime += Time.deltaTime;
        } else {
            holdTime = 0f;
        }

        // A negative setting is clamped to 0. With 0, the drag starts on the first closed frame.
        // With 0.5 s at 90 fps it takes about 45 frames, and the ring fills by holdTime / hold.
        float hold = Mathf.Max(0f, Plugin.WristGrabHoldSeconds.Value);
        if (holdTime > 0f && holdTime >= hold) {
            holdTime = 0f;
            dragging = true;
            // Stores the panel relative to the hand, so it keeps its offset and tilt while it
            // follows the hand.
            dragPosition = rightHand.InverseTransformPoint(canvas.transform.position);
            dragRotation = Quaternion.Inverse(rightHand.rotation) * canvas.transform.rotation;
        }

        ring.gameObject.SetActive(holdTime > 0f);
        ring.fillAmount = hold > 0f ? holdTime / hold : 1f;
        gripWasClosed = gripClosed;
        return nearHandle;
    }

    private void SavePose(Transform forearm) {
        // Round-trip format in invariant culture, so Parse restores the exact floats. It also
        // keeps the decimal separator from being a comma that would collide with the joiner.
        string F(float value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        Vector3 localPosition = forearm.InverseTransformPoint(canvas.transform.position);
        Quaternion localRotation = Quaternion.Inverse(forearm.rotation) * canvas.transform.rotation;
        Plugin.WristSavedPosition.Value = string.Join(",", F(localPosition.x), F(localPosition.y), F(localPosition.z));
        Plugin.WristSavedRotation.Value = string.Join(",", F(localRotation.x), F(localRotation.y), F(localRotation.z), F(localRotation.w));
        Plugin.WristPlacement.Value = WristPlacement.Fixed;
        Plugin.Log.LogInfo("Wrist inventory placement saved");
    }

    /// <summary>
    /// Succeeds only when the strings hold exactly 3 and 4 numbers. The rotation is normalised, so
    /// a non-unit quaternion in the config still yields a valid rotation.
    /// </summary>
    private static bool TryGetSavedPose(out Vector3 position, out Quaternion rotation) {
        position = default;
        rotation = Quaternion.identity;
        float[] p = Parse(Plugin.WristSavedPosition.Value, 3);
        float[] r = Parse(Plugin.WristSavedRotation.Value, 4);
        if (p == null || r == null) {
            return false;
        }
        position = new Vector3(p[0], p[1], p[2]);
        rotation = new Quaternion(r[0], r[1], r[2], r[3]).normalized;
        return true;
    }

    private static float[] Parse(string text, int count) {
        // Null is treated like empty. A wrong part count, such as "1,2" for 3, returns null, and
        // so does any unparsable part.
        string[] parts = (text ?? "").Split(',');
        if (parts.Length != count) {
            return null;
        }
        var result = new float[count];
        for (int i = 0; i < count; i++) {
            if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out result[i])) {
                return null;
            }
        }
        return result;
    }

    /// <summary>
    /// Requires an extended index finger (curl at most 0.5). The tip, converted to panel
    /// millimetres, must lie inside a square of 0.7 × size around the target; for reset that is
    /// ±11.2 mm. Its depth along the canvas forward axis must be between -8 and 30.
    /// </summary>
    private bool FingerTouches(VRPlayer player, Vector2 position, float size) {
        if (fingertip == null || player.RightFingerCurler == null || player.RightFingerCurler.indexFinger.curl > 0.5f) {
            return false;
        }
        Vector3 local = canvas.transform.InverseTransformPoint(fingertip.position);
        return Mathf.Abs(local.x - position.x) < size * 0.7f && Mathf.Abs(local.y - position.y) < size * 0.7f &&
               local.z > -8f && local.z < 30f;
    }

    /// <summary>
    /// Refreshes the icons from the HUD every frame, so they follow pickups and drops. Colour
    /// priority is hovered, then current slot, then idle.
    /// </summary>
    private void UpdateSlots(GameNetcodeStuff.PlayerControllerB controller, int hovered) {
        for (int i = 0; i < frames.Length; i++) {
            Image source = i < HUDManager.Instance.itemSlotIcons.Length ? HUDManager.Instance.itemSlotIcons[i] : null;
            icons[i].sprite = source != null ? source.sprite : null;
            icons[i].enabled = source != null && source.enabled && source.sprite != null;
            frames[i].color = i == hovered ? new Color(1f, 0.85f, 0.3f) :
                i == controller.currentItemSlot ? new Color(1f, 1f, 1f, 0.95f) :
                new Color(0.55f, 0.55f, 0.55f, 0.6f);
        }
    }

    /// <summary>
    /// Hovering accepts the tip up to 60 mm on the negative side of the surface, but touching needs
    /// it within 8 mm, so a slot lights up before it is pressed. Example with 4 slots: first is
    /// -60, and y = -38 gives (22 / 40) = 0.55, which rounds to slot 1, centred at -20.
    /// </summary>
    private int FingerOverSlot(VRPlayer player, out bool touching) {
        touching = false;
        if (fingertip == null || player.RightFingerCurler == null) {
            return -1;
        }
        if (player.RightFingerCurler.indexFinger.curl > 0.5f) {
            return -1;
        }
        Vector3 local = canvas.transform.InverseTransformPoint(fingertip.position);
        if (Mathf.Abs(local.x) > SlotSize * 0.6f || local.z < -60f || local.z > 30f) {
            return -1;
        }
        float first = -(frames.Length - 1) * SlotSpacing / 2f;
        int slot = Mathf.RoundToInt((local.y - first) / SlotSpacing);
        if (slot < 0 || slot >= frames.Length || Mathf.Abs(local.y - (first + slot * SlotSpacing)) > SlotSize * 0.6f) {
            return -1;
        }
        touching = local.z > -8f;
        return slot;
    }

    /// <summary>
    /// Refuses the current or an out-of-range slot, a switch within 0.3 s of the last one, and the
    /// listed busy states. It also refuses while jetpack controls are active and the held item's id
    /// is 13. On success it cancels build mode and clears GrabValidated. It then switches locally,
    /// sends the server RPC, plays the newly held item's grab sound at 0.6 volume and restarts the
    /// switch timer.
    /// </summary>
    private static bool TrySwitch(GameNetcodeStuff.PlayerControllerB player, int slot) {
        if (slot == player.currentItemSlot || slot >= player.ItemSlots.Length) {
            return false;
        }
        if ((float)timeSinceSwitchingSlots.GetValue(player) < 0.3f || player.isGrabbingObjectAnimation ||
            player.quickMenuManager.isMenuOpen || player.inSpecialInteractAnimation || (bool)throwingObject.GetValue(player) ||
            player.isTypingChat || player.twoHanded || player.activatingItem || player.inTerminalMenu) {
            return false;
        }
        if ((player.jetpackControls || player.disablingJetpackControls) &&
            player.currentlyHeldObjectServer != null && player.currentlyHeldObjectServer.itemProperties.itemId == 13) {
            return false;
        }
        if (ShipBuildModeManager.Instance != null) {
            ShipBuildModeManager.Instance.CancelBuildMode(true);
        }
        player.playerBodyAnimator.SetBool("GrabValidated", false);
        switchToItemSlot.Invoke(player, new object[] { slot, null });
        switchToSlotServerRpc.Invoke(player, new object[] { slot });
        var held = player.currentlyHeldObjectServer;
        if (held != null && held.itemProperties != null) {
            var source = held.GetComponent<AudioSource>();
            source?.PlayOneShot(held.itemProperties.grabSFX, 0.6f);
        }
        timeSinceSwitchingSlots.SetValue(player, 0f);
        return true;
    }

    /// <summary>
    /// Each call discards the previous panel and any drag in progress.
    /// </summary>
    private void Build(VRPlayer player) {
        if (canvas != null) {
            Destroy(canvas.gameObject);
        }
        owner = player;
        // Clamped to at least one slot and to what both the controller and the HUD provide. A
        // setting of 6 with 4 slots and 4 icons gives 4, and a setting of 0 gives 1.
        int count = Mathf.Min(Mathf.Max(1, Plugin.WristInventorySlots.Value), player.PlayerController.ItemSlots.Length, HUDManager.Instance.itemSlotIcons.Length);

        var panel = new GameObject("LCVRFixes Wrist Inventory") { layer = LayerMask.NameToLayer("UI") };
        canvas = panel.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = VRSession.Instance.MainCamera;
        panel.transform.localScale = Vector3.one * 0.001f;
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(44f, count * SlotSpacing + 10f);

        group = panel.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;

        frames = new Image[count];
        icons = new Image[count];
        // Centres the column on the panel origin. With 4 slots, first is -60 and the slots sit at
        // -60, -20, 20 and 60.
        float first = -(count - 1) * SlotSpacing / 2f;
        for (int i = 0; i < count; i++) {
            Sprite style = i < HUDManager.Instance.itemSlotIconFrames.Length ? HUDManager.Instance.itemSlotIconFrames[i].sprite : null;
            frames[i] = CreateImage(panel.transform, "Slot " + i, new Vector2(0f, first + i * SlotSpacing), SlotSize, style);
            icons[i] = CreateImage(frames[i].transform, "Icon", Vector2.zero, SlotSize * 0.8f, null);
            icons[i].preserveAspect = true;
        }

        // With 4 slots, the handle sits at +88, past the last slot, and reset sits at -88, past
        // slot 0. The final height of (4 + 2) × 40 = 240 spans ±120.
        handle = CreateImage(panel.transform, "Handle", new Vector2(0f, -first + SlotSpacing * 0.7f), SlotSize, null);
        handle.rectTransform.sizeDelta = new Vector2(SlotSize, 10f);
        reset = CreateImage(panel.transform, "Reset", new Vector2(0f, first - SlotSpacing * 0.7f), ResetSize, null);
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(44f, (count + 2) * SlotSpacing);

        // A child of the handle, so it moves with it. The radial fill from the top shows how far
        // the hold has progressed.
        ring = CreateImage(handle.transform, "Hold Ring", Vector2.zero, 44f, RingSprite());
        ring.type = Image.Type.Filled;
        ring.fillMethod = Image.FillMethod.Radial360;
        ring.fillOrigin = (int)Image.Origin360.Top;
        ring.fillClockwise = true;
        ring.fillAmount = 0f;
        ring.color = new Color(0.4f, 1f, 0.5f);
        ring.gameObject.SetActive(false);
        dragging = false;
        holdTime = 0f;

        // Without a fingertip, FingerTouches and FingerOverSlot return no contact, but the panel
        // and dragging still work.
        fingertip = FindFingertip(player.Bones.LocalRightHand);
        if (fingertip == null) {
            Plugin.Log.LogWarning("Couldn't find the right index fingertip; wrist inventory will display but not respond to pokes");
        }
    }

    private static Sprite RingSprite() {
        if (ringSprite != null) {
            return ringSprite;
        }
        // Alpha is Clamp01(62 - d) × Clamp01(d - 50). It is 1 between radii 51 and 61 and ramps to
        // 0 over one pixel at each edge, giving a soft ring. The centre, 63.5, is the exact middle
        // of the 128-pixel texture.
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        float radius = 63.5f;
        for (int y = 0; y < 128; y++) {
            for (int x = 0; x < 128; x++) {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(radius, radius));
                float alpha = Mathf.Clamp01(62f - d) * Mathf.Clamp01(d - 50f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        texture.Apply();
        ringSprite = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        return ringSprite;
    }

    private static Image CreateImage(Transform parent, string name, Vector2 position, float size, Sprite sprite) {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        // Passing false keeps the anchored position and size in the parent's millimetre units
        // rather than world units. The copied layer keeps children on the UI layer.
        go.transform.SetParent(parent, false);
        var rect = go.AddComponent<RectTransform>();
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(size, size);
        var image = go.AddComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Walks from the child named finger2.R through each first child down to the last bone in the
    /// chain. It returns null if the hand or that child is absent.
    /// </summary>
    private static Transform FindFingertip(Transform hand) {
        Transform node = hand != null ? hand.Find("finger2.R") : null;
        while (node != null && node.childCount > 0) {
            node = node.GetChild(0);
        }
        return node;
    }

    /// <summary>
    /// Toggles only on change, and does nothing before Build has created a canvas.
    /// </summary>
    private void SetShown(bool shown) {
        if (canvas != null && canvas.gameObject.activeSelf != shown) {
            canvas.gameObject.SetActive(shown);
        }
    }

    /// <summary>
    /// The panel is a separate root object, not a child of this component, so it must be destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy() {
        if (canvas != null) {
            Destroy(canvas.gameObject);
        }
    }
}
