using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using LCVR.Managers;
using LCVR.Networking;
using LCVR.Player;
using UnityEngine;
using UnityEngine.XR;

namespace LCVRFixes;

/// <summary>
/// Sent as the packet's kind byte, so the values are fixed.
/// </summary>
internal enum PushKind : byte
{
    OneHand = 1,
    TwoHand = 2,
}

/// <summary>
/// Hand pushes between VR players.
///
/// A hand moving fast enough into another player's torso counts as a touch. The torso is a
/// capsule running along their spine. If both hands reach the same player within a short
/// window, it is a two hand push. Otherwise it is a one hand push.
///
/// The push is sent over its own channel on LCVR's network. The pushed player's client checks
/// who sent it and how close they are. It then applies the push in the next LateUpdate as an
/// external force. A two hand push on the ground also lifts the player, and fall damage is
/// held off for a moment afterwards.
/// </summary>
internal static class Push
{
    private const ChannelType PushChannel = (ChannelType)183;
    private const byte ProtocolVersion = 1;
    /// <summary>
    /// Layout: version, kind, target slot and sender slot as one byte each, then the x and z of the
    /// direction as floats, 12 bytes in all. The direction's y is never sent.
    /// </summary>
    private const int PacketSize = 4 + sizeof(float) * 2;
    private const float HandSpeed = 2.2f;
    private const float TorsoRadius = 0.45f;
    private const float TwoHandWindow = 0.15f;
    private const float OneHandCooldown = 1.0f;
    private const float TwoHandCooldown = 2.0f;
    private const float MaxSenderDistance = 2.5f;

    // A remote client finds the pusher by voice id and checks how close they are. The
    // pusher's own claim about where they are never counts.
    private const float ReceiveOneHandGap = OneHandCooldown - 0.4f;
    /// <summary>
    /// The receive gaps are shorter than the send cooldowns: 0.6 s against 1 s, and 1.5 s against 2
    /// s. Pushes sent at the sender's own pace still pass when they arrive bunched by up to 0.4 or
    /// 0.5 s.
    /// </summary>
    private const float ReceiveTwoHandGap = TwoHandCooldown - 0.5f;

    private const float MaxExtraLift = 5f;

    internal static bool Sending;

    internal static bool Receiving;
    private static FieldInfo playerIdByNameField;
    private static FieldInfo leftControllerField;
    private static FieldInfo rightControllerField;
    private static NetworkSystem channelOwner;
    private static Channel channel;
    private static bool hasPending;
    private static PushKind pendingKind;
    private static Vector3 pendingDirection;
    private static float pendingTime;
    /// <summary>
    /// One slot per possible byte value of a client id, so the byte written into the packet always
    /// has a slot.
    /// </summary>
    private static readonly float[] nextPushAllowed = new float[256];
    private static float lastAccepted = -100f;
    private static PushKind lastAcceptedKind;
    private static bool guarding;
    private static float guardUntil;
    private static float guardStartY;
    private static bool guardLeftGround;

    // The detector runs every frame, so it keeps its own view of the hands.
    private static VRPlayer cachedPlayer;
    private static Transform leftHand, rightHand;
    private static Hand left, right;
    private static GameNetcodeStuff.PlayerControllerB pendingTarget;
    private static float pendingStart;
    private static bool pendingLeft, pendingRight;
    private static Vector3 pendingLeftVelocity;
    private static Vector3 pendingRightVelocity;

    public static void ApplySending()
    {
        Init();
        leftControllerField = AccessTools.Field(typeof(VRPlayer), "leftController");
        rightControllerField = AccessTools.Field(typeof(VRPlayer), "rightController");
        // Detect checks only leftControllerField, so the sending side goes quiet while receiving
        // still works.
        if (leftControllerField == null || rightControllerField == null)
        {
            Plugin.Log.LogWarning("LCVR's controllers weren't found; VR hands can't push, but you can still be pushed");
        }
        Sending = true;
    }

    public static void ApplyReceiving()
    {
        Init();
        Receiving = true;
    }

    private static void Init()
    {
        // Both ApplySending and ApplyReceiving call this, so the lookup happens only once.
        if (playerIdByNameField == null)
        {
            playerIdByNameField = AccessTools.Field(typeof(NetworkSystem), "playerIdByName");
        }
    }

    /// <summary>
    /// Opens the channel the first time there is a network to open it on. The channel follows
    /// the current NetworkSystem. When that instance changes, the channel is built again.
    /// </summary>
    internal static Channel EnsureChannel()
    {
        NetworkSystem net = EveryoneFixes.Network();
        if (net == null)
        {
            channel = null;
            channelOwner = null;
            return null;
        }
        // Checking the instance as well as null matters. Without it, a new NetworkSystem would
        // keep the old channel and the OnPacket handler would never be attached to the new one.
        if (channel == null || net != channelOwner)
        {
            channel = net.CreateChannel(PushChannel);
            channel.OnPacketReceived += OnPacket;
            channelOwner = net;
        }
        return channel;
    }

    /// <summary>
    /// Returns why a push was NOT sent, or null when one went out.
    /// </summary>
    internal static string SendPush(GameNetcodeStuff.PlayerControllerB target, PushKind kind, Vector3 direction)
    {
        if (!Sending || !Plugin.PushPlayers.Value)
        {
            return "pushing other players is switched off";
        }
        var round = StartOfRound.Instance;
        var self = round != null ? round.localPlayerController : null;
        if (self == null || target == null || target == self)
        {
            return "no target";
        }
        if (!self.isPlayerControlled || self.isPlayerDead)
        {
            return "you can't push right now";
        }
        if (!target.isPlayerControlled || target.isPlayerDead)
        {
            return "target isn't a living player";
        }

        // The cast and the range check keep the index inside nextPushAllowed.
        int slot = (int)target.playerClientId;
        if (slot < 0 || slot >= nextPushAllowed.Length)
        {
            return "target slot out of range";
        }
        if (Time.time < nextPushAllowed[slot])
        {
            return "cooling down";
        }

        // Only the horizontal part counts. A near-vertical swing falls back to the line from self
        // to target, and if the two players stand in the same spot it falls back to self's facing.
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = target.transform.position - self.transform.position;
            direction.y = 0f;
        }
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = self.transform.forward;
        }
        direction.Normalize();

        var ch = EnsureChannel();
        if (ch == null)
        {
            return "LCVR's network isn't up";
        }
        // The byte casts of playerClientId keep only the low 8 bits, matching the 256 slots.
        var buffer = new byte[PacketSize];
        buffer[0] = ProtocolVersion;
        buffer[1] = (byte)kind;
        buffer[2] = (byte)target.playerClientId;
        buffer[3] = (byte)self.playerClientId;
        Buffer.BlockCopy(BitConverter.GetBytes(direction.x), 0, buffer, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(direction.z), 0, buffer, 8, 4);
        ch.SendPacket(buffer);
        // The cooldown starts only once a packet has gone out, so a refused attempt does not block
        // the next one.
        nextPushAllowed[slot] = Time.time + (kind == PushKind.TwoHand ? TwoHandCooldown : OneHandCooldown);
        return null;
    }

    private static void OnPacket(ushort sender, BinaryReader reader)
    {
        try
        {
            if (!Receiving || !Plugin.AllowBeingPushed.Value)
            {
                return;
            }
            var stream = reader.BaseStream;
            // Checked before any read, so a short packet is dropped instead of making the reader
            // throw.
            if (stream.Length - stream.Position < PacketSize)
            {
                return;
            }
            if (reader.ReadByte() != ProtocolVersion)
            {
                return;
            }
            var kind = (PushKind)reader.ReadByte();
            byte target = reader.ReadByte();
            byte claimedSender = reader.ReadByte();
            float dx = reader.ReadSingle();
            float dz = reader.ReadSingle();
            if (kind != PushKind.OneHand && kind != PushKind.TwoHand)
            {
                return;
            }

            var round = StartOfRound.Instance;
            var local = round != null ? round.localPlayerController : null;
            // The packet names its target, and every other client drops it here.
            if (local == null || (int)local.playerClientId != target)
            {
                return;
            }
            var pusher = SenderController(round, sender, claimedSender);
            if (pusher == null || pusher == local || !pusher.isPlayerControlled || pusher.isPlayerDead)
            {
                return;
            }
            // Both positions come from this client's view of the players, never from the packet.
            if (Vector3.Distance(pusher.transform.position, local.transform.position) > MaxSenderDistance)
            {
                return;
            }
            // A second push is accepted only after a gap. The gap is the longer one if
            // either this push or the last accepted push was two-handed.
            float needed = lastAcceptedKind == PushKind.TwoHand || kind == PushKind.TwoHand
                ? ReceiveTwoHandGap
                : ReceiveOneHandGap;
            // Example: a one hand push 0.5 s after an accepted one hand push is dropped, since it
            // needs 0.6 s. After an accepted two hand push, any push waits 1.5 s.
            if (Time.time - lastAccepted < needed)
            {
                return;
            }

            var direction = new Vector3(dx, 0f, dz);
            // A NaN or infinite direction would carry into externalForceAutoFade. It is replaced
            // with the line from pusher to local player.
            if (float.IsNaN(dx) || float.IsNaN(dz) || float.IsInfinity(dx) || float.IsInfinity(dz)
                || direction.sqrMagnitude < 0.0001f)
            {
                direction = local.transform.position - pusher.transform.position;
            }
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // The push is only recorded here, and ApplyPending moves the player in LateUpdate. A
            // newer accepted push replaces one still waiting.
            lastAccepted = Time.time;
            lastAcceptedKind = kind;
            hasPending = true;
            pendingKind = kind;
            pendingDirection = direction.normalized;
            pendingTime = Time.time;
            Plugin.Log.LogInfo($"Pushed by {pusher.playerUsername} ({(kind == PushKind.TwoHand ? "two hands" : "one hand")})");
        }
        catch (Exception ex)
        {
            Plugin.ReportOnce("receiving a push", ex);
        }
    }

    /// <summary>
    /// Who the voice sender is allowed to be. The packet names a client slot. LCVR only
    /// reports a voice id, so the two are matched on the voice name that both carry.
    /// </summary>
    private static GameNetcodeStuff.PlayerControllerB SenderController(StartOfRound round, ushort voiceId, int claimedSlot)
    {
        var players = round.allPlayerScripts;
        if (players == null || claimedSlot < 0)
        {
            return null;
        }
        GameNetcodeStuff.PlayerControllerB controller = null;
        // If several scripts carry the slot, the last one wins.
        foreach (var player in players)
        {
            if (player != null && (int)player.playerClientId == claimedSlot)
            {
                controller = player;
            }
        }
        if (controller == null)
        {
            return null;         // the packet must name a real player by client slot
        }

        var net = EveryoneFixes.Network();
        if (net == null)
        {
            return controller;
        }
        if (!(playerIdByNameField?.GetValue(net) is Dictionary<string, ushort> idByName))
        {
            return controller;
        }

        string name = null;
        // Reverse lookup from voice id to voice name. A name is only found once that voice has
        // joined.
        foreach (var pair in idByName)
        {
            if (pair.Value == voiceId)
            {
                name = pair.Key;
            }
        }
        if (name == null)
        {
            return controller;   // voice not joined yet (late join); slot + distance still gate
        }
        foreach (var player in players)
        {
            if (player != null && player.voicePlayerState != null && player.voicePlayerState.Name == name)
            {
                // The voice name belongs to a different player than the claimed slot, so the
                // packet is rejected.
                return player == controller ? controller : null;
            }
        }
        return controller;
    }

    /// <summary>
    /// Whether the local player is somewhere a shove can reach them at all.
    /// </summary>
    internal static bool CanBePushed(GameNetcodeStuff.PlayerControllerB local)
    {
        // Any special movement state makes an incoming push be thrown away rather than held.
        return local != null
            && local.isPlayerControlled
            && !local.isPlayerDead
            && !local.inSpecialInteractAnimation
            && !local.isClimbingLadder
            && !local.inTerminalMenu
            && local.inAnimationWithEnemy == null
            && !local.inVehicleAnimation
            && !local.jetpackControls
            && !local.disablingJetpackControls
            && local.thisController != null
            && local.thisController.enabled;
    }

    /// <summary>
    /// Applies a push that has arrived and keeps the fall guard running. Called from
    /// LateUpdate. Does nothing when there is neither a push nor a guard.
    /// </summary>
    internal static void ApplyPending()
    {
        if (!hasPending && !guarding)
        {
            return;
        }
        var round = StartOfRound.Instance;
        var local = round != null ? round.localPlayerController : null;
        if (local == null)
        {
            hasPending = false;
            guarding = false;
            return;
        }
        if (hasPending)
        {
            hasPending = false;
            // An old packet must not land after the moment has passed. That covers a
            // move somewhere else, or a menu the local player opened in between.
            if (Time.time - pendingTime < 0.5f && Plugin.AllowBeingPushed.Value && CanBePushed(local))
            {
                ApplyPush(local, pendingKind, pendingDirection);
            }
        }
        if (guarding)
        {
            GuardFall(local);
        }
    }

    /// <summary>
    /// Adds the push to the player's external force. A two hand push on the ground also
    /// lifts the player and starts the fall guard.
    /// </summary>
    private static void ApplyPush(GameNetcodeStuff.PlayerControllerB local, PushKind kind, Vector3 direction)
    {
        bool two = kind == PushKind.TwoHand;
        // Configured strength, clamped, then doubled. Example: a two hand strength of 4 gives 8,
        // and anything above 5 gives 10.
        float magnitude = Mathf.Clamp(two ? Plugin.TwoHandPushStrength.Value : Plugin.PushStrength.Value,
            0f, two ? 5f : 1.5f) * 2f;

        var external = local.externalForceAutoFade;
        // Adds to the horizontal force already present, then caps the sum at this push's
        // magnitude. Example: 6 already along the push plus 8 gives 14, capped to 8. The 0.01
        // floor keeps the cap positive when the strength is 0.
        var flat = new Vector3(external.x, 0f, external.z) + direction * magnitude;
        flat = Vector3.ClampMagnitude(flat, Mathf.Max(magnitude, 0.01f));
        float upward = external.y;
        if (two && local.thisController.isGrounded && !local.isUnderwater)
        {
            float clampedLift = Mathf.Clamp(Plugin.TwoHandPushLift.Value, 0f, 12f);
            if (clampedLift > 0.01f)
            {
                // The lift is split in two. Up to jumpForce starts a jump-like fall, and the rest
                // goes into external upward force, capped at 5. Example: a lift of 12 with
                // jumpForce 5 gives fallValue 5 and an upward force of 5, not 7.
                float applied = Mathf.Min(clampedLift, Mathf.Max(local.jumpForce, 0.1f));
                local.fallValue = applied;
                local.fallValueUncapped = applied;
                local.isFallingNoJump = true;
                // Max keeps any stronger upward force that was already there.
                upward = Mathf.Max(upward, Mathf.Clamp(clampedLift - applied, 0f, MaxExtraLift));
                guarding = true;
                // The guard runs for at most 3 s.
                guardUntil = Time.time + 3f;
                guardStartY = local.transform.position.y;
                guardLeftGround = false;
            }
        }
        local.externalForceAutoFade = new Vector3(flat.x, upward, flat.z);
        // Runs after the force is set, so a throwing listener cannot undo the push.
        try { Applied?.Invoke(kind, local.transform.position); } catch (Exception ex) { Plugin.ReportOnce("push listener", ex); }
    }

    /// <summary>
    /// Runs for up to a few seconds while the guard is armed. While the player has not dropped
    /// far below where the push started, it keeps the fall from counting as a damaging one.
    /// The guard is cleared on landing or death.
    /// </summary>
    private static void GuardFall(GameNetcodeStuff.PlayerControllerB local)
    {
        // guardLeftGround stops the guard from ending on the very frame of the push, while the
        // player is still grounded. Only a landing after being airborne ends it.
        bool grounded = local.thisController != null && local.thisController.isGrounded;
        if (!grounded)
        {
            guardLeftGround = true;
        }
        if (Time.time > guardUntil || local.isPlayerDead || (grounded && guardLeftGround))
        {
            guarding = false;
            return;
        }
        if (local.transform.position.y > guardStartY - 1.5f)
        {
            // While the player is still near the starting height, the accumulated fall speed is
            // kept no lower than -30 and fall damage is cleared. A deeper drop is left to the
            // normal fall rules.
            local.fallValueUncapped = Mathf.Max(local.fallValueUncapped, -30f);
            local.takingFallDamage = false;
        }
    }

    internal static Action<PushKind, Vector3> Applied = null;

    /// <summary>
    /// Notices the VR hands hitting another player's torso. Runs once per frame.
    /// </summary>
    internal static void Detect()
    {
        if (!Sending || !Plugin.PushPlayers.Value || leftControllerField == null)
        {
            return;
        }
        var session = VRSession.Instance;
        var vrPlayer = session != null ? session.LocalPlayer : null;
        if (vrPlayer == null)
        {
            cachedPlayer = null;
            return;
        }
        // Unity's null check also catches destroyed transforms, so a rebuilt rig is fetched again.
        // Hand state is reset so velocity from the old rig never counts.
        if (cachedPlayer != vrPlayer || leftHand == null || rightHand == null)
        {
            cachedPlayer = vrPlayer;
            leftHand = (leftControllerField.GetValue(vrPlayer) as GameObject)?.transform;
            rightHand = (rightControllerField.GetValue(vrPlayer) as GameObject)?.transform;
            left = default;
            right = default;
            pendingTarget = null;
            if (leftHand == null || rightHand == null)
            {
                return;
            }
        }

        var local = vrPlayer.PlayerController;
        var round = StartOfRound.Instance;
        float dt = Time.deltaTime;
        if (local == null || round == null || dt <= 0f)
        {
            return;
        }
        if (local.isPlayerDead || !local.isPlayerControlled || local.inTerminalMenu || local.isTypingChat)
        {
            // Half-made pushes are dropped so nothing fires when the player comes back.
            left = default;
            right = default;
            pendingTarget = null;
            return;
        }

        var root = local.transform.position;
        Track(ref left, leftHand.position, root, dt);
        Track(ref right, rightHand.position, root, dt);

        var leftBody = Touching(round, local, leftHand.position, left.velocity);
        var rightBody = Touching(round, local, rightHand.position, right.velocity);
        if (pendingTarget != null && (pendingTarget.isPlayerDead || !pendingTarget.isPlayerControlled))
        {
            pendingTarget = null;
        }
        if (pendingTarget == null)
        {
            // If the hands touch different players at once, the left hand's player starts the
            // window.
            var body = leftBody != null ? leftBody : rightBody;
            if (body == null)
            {
                return;
            }
            pendingTarget = body;
            pendingStart = Time.time;
            pendingLeft = pendingRight = false;
        }
        if (leftBody == pendingTarget && !pendingLeft)
        {
            pendingLeft = true;
            // Each hand's velocity is taken at its first touch, not when the push is sent.
            pendingLeftVelocity = left.velocity;
        }
        if (rightBody == pendingTarget && !pendingRight)
        {
            pendingRight = true;
            pendingRightVelocity = right.velocity;
        }
        if (pendingLeft && pendingRight)
        {
            // The summed velocities of both hands become the direction.
            Send(pendingTarget, PushKind.TwoHand, pendingLeftVelocity + pendingRightVelocity,
                true, true);
            pendingTarget = null;
        }
        else if (Time.time - pendingStart > TwoHandWindow)
        {
            // A one hand push goes out only after the 0.15 s window ends, so it lags the touch by
            // that much.
            Send(pendingTarget, PushKind.OneHand, pendingLeft ? pendingLeftVelocity : pendingRightVelocity,
                pendingLeft, pendingRight);
            pendingTarget = null;
        }
    }

    private static void Send(GameNetcodeStuff.PlayerControllerB target, PushKind kind, Vector3 direction,
                             bool leftBuzz, bool rightBuzz)
    {
        if (SendPush(target, kind, direction) != null)
        {
            return;
        }
        try
        {
            // Only hands that took part buzz, and only if SendPush sent the packet.
            float seconds = kind == PushKind.TwoHand ? 0.6f : 0.35f;
            const float amplitude = 0.08f;
            if (leftBuzz)
            {
                VRSession.VibrateController(XRNode.LeftHand, amplitude, seconds);
            }
            if (rightBuzz)
            {
                VRSession.VibrateController(XRNode.RightHand, amplitude, seconds);
            }
        }
        catch (Exception ex)
        {
            Plugin.ReportOnce("push haptics", ex);
        }
    }

    private static void Track(ref Hand hand, Vector3 position, Vector3 root, float dt)
    {
        if (!hand.valid)
        {
            hand.valid = true;
            hand.lastPosition = position;
            hand.lastRoot = root;
            hand.velocity = Vector3.zero;
            return;
        }
        // The root's own movement is subtracted, so walking or being carried does not count as a
        // swing.
        var delta = (position - hand.lastPosition) - (root - hand.lastRoot);
        hand.lastPosition = position;
        hand.lastRoot = root;
        // More than 0.35 m in one frame is treated as a jump in position rather than a swing.
        if (delta.sqrMagnitude > 0.35f * 0.35f)
        {
            hand.velocity = Vector3.zero;     // a teleport or a respawn
            return;
        }
        // Halfway smoothing toward this frame's speed. At 90 fps, the 2.2 m/s threshold is about
        // 2.4 cm per frame.
        hand.velocity = Vector3.Lerp(hand.velocity, delta / dt, 0.5f);
    }

    private static GameNetcodeStuff.PlayerControllerB Touching(StartOfRound round, GameNetcodeStuff.PlayerControllerB local,
                                                               Vector3 hand, Vector3 velocity)
    {
        float speed = velocity.magnitude;
        // The cheap speed gate comes before the player loop.
        if (speed < HandSpeed)
        {
            return null;
        }

        var players = round.allPlayerScripts;
        if (players == null)
        {
            return null;
        }
        foreach (var player in players)
        {
            if (player == null || player == local || !player.isPlayerControlled || player.isPlayerDead
                || player.lowerSpine == null || player.upperSpine == null)
            {
                continue;
            }
            // 9 is 3 m squared, a coarse cut before the capsule test.
            if ((player.transform.position - hand).sqrMagnitude > 9f)
            {
                continue;
            }
            // Players still cooling down are skipped, so a swing can fall through to someone
            // behind them.
            if (Time.time < nextPushAllowed[player.playerClientId & 255])
            {
                continue;
            }

            // One capsule from just below the lower spine to just above the upper spine.
            var bottom = player.lowerSpine.position - Vector3.up * 0.15f;
            // The capsule runs from 0.15 m below the lower spine to 0.25 m above the upper spine,
            // with a 0.45 m radius.
            var top = player.upperSpine.position + Vector3.up * 0.25f;
            var closest = ClosestOnSegment(bottom, top, hand);
            if ((hand - closest).sqrMagnitude > TorsoRadius * TorsoRadius)
            {
                continue;
            }

            // Still heading at them, rather than at something behind or through them.
            var toward = closest - hand;
            // If the hand sits on the capsule axis, the line between the two players' roots is
            // used instead.
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.0001f)
            {
                toward = player.transform.position - local.transform.position;
                toward.y = 0f;
            }
            // 0.3 allows about 72° between the swing and the horizontal line to the spine. The
            // velocity keeps its y, so a mostly vertical swing fails.
            if (Vector3.Dot(velocity / speed, toward.normalized) < 0.3f)
            {
                continue;
            }
            // The first match in allPlayerScripts order wins.
            return player;
        }
        return null;
    }

    private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 point)
    {
        var ab = b - a;
        float lengthSquared = ab.sqrMagnitude;
        // A capsule of near-zero length degenerates to a point.
        if (lengthSquared < 0.0001f)
        {
            return a;
        }
        // t is clamped to 0..1, so a hand above or below the capsule measures to the nearest end.
        float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared);
        return a + ab * t;
    }

    private struct Hand
    {
        public bool valid;
        public Vector3 lastPosition;
        public Vector3 lastRoot;
        public Vector3 velocity;
    }
}

internal class PushRunner : MonoBehaviour
{
    private float nextChannelCheck;

    private void Update()
    {
        if (Time.unscaledTime >= nextChannelCheck)
        {
            // Unscaled time and no VR check, so players not in VR still open the channel and can
            // be pushed.
            nextChannelCheck = Time.unscaledTime + 0.5f;
            try { Push.EnsureChannel(); } catch (Exception ex) { Plugin.ReportOnce("push channel", ex); }
        }
        if (!Push.Sending || !VRSession.InVR)
        {
            return;
        }
        try
        {
            Push.Detect();
        }
        catch (Exception ex)
        {
            Plugin.ReportOnce("push detection", ex);
        }
    }

    private void LateUpdate()
    {
        try
        {
            Push.ApplyPending();
        }
        catch (Exception ex)
        {
            Plugin.ReportOnce("applying a push", ex);
        }
    }
}
