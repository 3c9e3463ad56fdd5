// Smooth remote hands, pushing players (sending), being pushed (receiving).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LCVR.Managers;
using LCVR.Networking;
using LCVR.Player;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace LCVRFixes.Tests;

[Collection("World")]
public class RemotePlayerTests
{
    /// <summary>
    /// Swing filters the outbox by this channel, and Deliver injects packets on it.
    /// </summary>
    const ChannelType PushChannel = (ChannelType)183;
    static NetworkSystem Net => NetworkSystem.Instance;
    static PlayerControllerB P(int slot) => StartOfRound.Instance.allPlayerScripts[slot];

    // A plugin setting by "Section/Key".
    static ConfigEntryBase Entry(string path) => Chainloader.PluginInfos["jalviria.lcvrfixes"].Instance.Config[
        new ConfigDefinition(path.Split('/')[0], path.Split('/')[1])];

    /// <summary>
    /// The cast throws if T differs from the entry's setting type.
    /// </summary>
    static ConfigEntry<T> Setting<T>(string path) => (ConfigEntry<T>)Entry(path);

    // Runs `body`, then puts the given settings back.
    static void Restoring(Action body, params string[] keys)
    {
        // Values are snapshotted before body runs, so changes survive neither a passing body nor a
        // failed assertion.
        var entries = keys.Select(Entry).ToList();
        var old = entries.Select(e => e.BoxedValue).ToList();
        try { body(); }
        finally { for (int i = 0; i < entries.Count; i++) entries[i].BoxedValue = old[i]; }
    }

    /// <summary>
    /// A 1 mm tolerance absorbs float error from transforms and smoothing.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} vs {actual}");

    /// <summary>
    /// The left hand is fixed and the left curls are zero; the right hand, all five right curls and
    /// the model offset's x come from the arguments.
    /// </summary>
    static VRNetPlayer.Rig Rig(Vector3 right, float curl, float offset) => new VRNetPlayer.Rig
    {
        leftHandPosition = new Vector3(-0.3f, 1.2f, 0.3f), rightHandPosition = right,
        modelOffset = new Vector3(offset, 0f, 0f),
        leftFingerCurls = new float[5], rightFingerCurls = Enumerable.Repeat(curl, 5).ToArray(),
    };

    // The remote avatar's right hand, in the player's own space.
    static Vector3 Hand(VRNetPlayer remote) => remote.transform.InverseTransformPoint(remote.Bones.RightHand.position);

    // Sends a rig sample, runs one frame and returns how far (0..1) the hand got toward it.
    static float OneFrame(VRNetPlayer remote, Vector3 target, float curl)
    {
        Vector3 from = Hand(remote);
        Net.DeliverRig(101, Rig(target, curl, 0f));
        World.Frame();
        // The fraction is distance moved over distance to the target; a glide at rate r over one
        // 1/90 s frame should cover 1 - exp(-r / 90).
        return Vector3.Distance(from, Hand(remote)) / Vector3.Distance(from, target);
    }

    // Runs `body` with slot `slot` joined as a remote VR player (voice 101); removes it and puts its root back after.
    static void WithRemote(int slot, Action<VRNetPlayer> body)
    {
        // Bodies may move the root, so its position is restored in finally, together with removing
        // voice 101 and running a frame.
        var root = P(slot).transform;
        Vector3 home = root.position;
        Net.AddClient(101, P(slot), true);
        try { Assert.True(Net.TryGetPlayer(101, out var remote)); body(remote); }
        finally { root.position = home; Net.RemoveClient(101); World.Frame(); }
    }

    [Fact]
    public void RemoteHandsAndFingersGlideToNewSamplesAndSnapOnTeleports() => Restoring(() => WithRemote(1, remote =>
    {
        var hands = Setting<float>("Remote hands/HandSmoothing");
        // At rate 18 one frame covers 1 - exp(-0.2) ≈ 0.181 of the way; the fingers at rate 30
        // cover 1 - exp(-1/3) ≈ 0.283.
        hands.Value = 18f;
        Setting<float>("Remote hands/FingerSmoothing").Value = 30f;
        var a = new Vector3(0.3f, 1.2f, 0.4f);
        Net.DeliverRig(101, Rig(a, 0f, 0f));
        World.Frame();
        // After one frame the hand already sits at a, so the first sample is not smoothed.
        Near(a, Hand(remote));

        var b = a + new Vector3(0.5f, 0f, 0f);
        float slow = OneFrame(remote, b, 1f);
        Assert.Equal(1f - Mathf.Exp(-18f / 90f), slow, 2);
        Assert.Equal(1f - Mathf.Exp(-30f / 90f), remote.RightFingerCurler.indexFinger.curl, 2);
        // A second of frames brings the hand within 1 mm of b and the curls to 1.
        World.Seconds(1f);
        Near(b, Hand(remote));
        Assert.Equal(1f, remote.RightFingerCurler.pinkyFinger.curl, 3);

        // Rate 60 covers 1 - exp(-2/3) ≈ 0.487 in a frame, well over 0.181 + 0.2.
        hands.Value = 60f;
        Assert.True(OneFrame(remote, a, 1f) > slow + 0.2f);
        World.Seconds(1f);
        Near(a, Hand(remote));

        Assert.Equal(1f, OneFrame(remote, a + new Vector3(2f, 0f, 0f), 1f), 3);   // 2 m: taken at once
    }), "Remote hands/HandSmoothing", "Remote hands/FingerSmoothing");

    [Fact]
    public void CollapsedModelOffsetIsCarriedShrinksWithRootTravelAndIsGoneWithinASecond() => WithRemote(2, remote =>
    {
        var hand = new Vector3(0.3f, 1.2f, 0.4f);
        // A 0.5 m offset arrives and is applied as is; the 0.1 that follows does not snap the body
        // back.
        Net.DeliverRig(101, Rig(hand, 0f, 0.5f));
        World.Frame();
        Assert.Equal(0.5f, remote.Bones.Body.localPosition.x, 3);
        Net.DeliverRig(101, Rig(hand, 0f, 0.1f));
        World.Frame();
        Assert.Equal(0.5f, remote.Bones.Body.localPosition.x, 3);   // the 0.4 m gap is carried
        remote.transform.position += new Vector3(0.3f, 0f, 0f);
        World.Frame();
        Assert.Equal(0.3f, remote.Bones.Body.localPosition.x, 3);   // 0.3 m of root travel takes 0.2 m off
        // Within a second the remaining 0.2 m gap closes and the body reaches the sample's 0.1.
        World.Seconds(1f);
        Assert.Equal(0.1f, remote.Bones.Body.localPosition.x, 3);
    });

    /// <summary>
    /// The private controller objects of the local VR player are read by field name; moving their
    /// transforms fakes hand motion.
    /// </summary>
    static Transform Controller(string field) => ((GameObject)typeof(VRPlayer)
        .GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(VRSession.Instance.LocalPlayer)).transform;

    // Swings VR hands along +x at `speed` into a player at x = 1, waits 0.3 s: push packets, buzzes, packets before the wait.
    static (List<byte[]> packets, List<VRSession.Vibration> buzz, int early) Swing(bool useLeft, bool useRight, float speed)
    {
        // Only the requested hands move, and moving[0] drives the loop, so at least one hand must
        // be requested.
        var moving = new[] { useLeft ? "leftController" : null, useRight ? "rightController" : null }
            .Where(n => n != null).Select(Controller).ToList();
        var saved = moving.Select(t => t.localPosition).ToArray();
        try
        {
            for (int i = 0; i < moving.Count; i++)
                moving[i].position = new Vector3(0.1f, 1.15f, moving[i].name.StartsWith("Left") ? -0.1f : 0.1f);
            World.Seconds(0.2f);
            // These counts limit the returned packets and vibrations to this swing.
            int sent = Net.Outbox.Count, buzzed = VRSession.Vibrations.Count;
            Func<List<byte[]>> packets = () => Net.Outbox.Skip(sent)
                .Where(p => p.Type == PacketType.Channel && p.Channel == PushChannel).Select(p => p.Payload).ToList();
            // Each frame moves speed / 90 m until x reaches 0.65; at speed 3 that is 17 frames
            // from 0.1.
            for (; moving[0].position.x < 0.65f; World.Frame())
                moving.ForEach(t => t.position += new Vector3(speed / 90f, 0f, 0f));
            // Packets already out when the hands stop; the push is expected only after a window,
            // so tests see zero here.
            int early = packets().Count;
            World.Seconds(0.3f);
            return (packets(), VRSession.Vibrations.Skip(buzzed).ToList(), early);
        }
        finally { for (int i = 0; i < moving.Count; i++) moving[i].localPosition = saved[i]; }
    }

    // Runs `body` with player 1 standing 1 m from the local player, once earlier cooldowns and receive gaps are over.
    static void OneMetreApart(Action body)
    {
        // 2.1 s outlasts the 2 s send cooldown and the 0.6 s receive gap that earlier tests may
        // have started.
        World.Seconds(2.1f);
        var other = P(1);
        Vector3 home = other.transform.position;
        other.transform.position = new Vector3(1f, 0f, 0f);
        try { body(); }
        finally { other.isPlayerDead = false; other.transform.position = home; }
    }

    [Fact]
    public void RightHandSwungIntoAChestSendsOneOneHandPushAfterTheWindowAndBuzzes() => OneMetreApart(() =>
    {
        var (packets, buzz, early) = Swing(false, true, 3f);
        Assert.Equal(0, early);
        var packet = Assert.Single(packets);
        Assert.Equal(12, packet.Length);
        // Header as Packet names it: version 1, kind 1 for one hand, target slot 1, sender slot 0.
        // The floats that follow, 1 and 0, point along +x from the local player toward player 1.
        Assert.Equal(new byte[] { 1, 1, 1, 0 }, packet.Take(4).ToArray());
        Assert.Equal(1f, BitConverter.ToSingle(packet, 4), 3);
        Assert.Equal(0f, BitConverter.ToSingle(packet, 8), 3);
        Assert.Equal(XRNode.RightHand, Assert.Single(buzz).node);
    });

    [Fact]
    public void BothHandsSendOneTwoHandPushWhileSlowHandsDeadTargetsAndCooldownsSendNothing() => OneMetreApart(() =>
    {
        // At 1 m/s the swing is too slow to count: no packet and no buzz.
        var slow = Swing(false, true, 1f);
        Assert.Empty(slow.packets);
        Assert.Empty(slow.buzz);
        // A dead target is skipped even at push speed.
        P(1).isPlayerDead = true;
        Assert.Empty(Swing(false, true, 3f).packets);
        P(1).isPlayerDead = false;

        // Both hands send one packet of kind 2 and buzz each hand.
        var (packets, buzz, _) = Swing(true, true, 3f);
        Assert.Equal(new byte[] { 1, 2, 1, 0 }, Assert.Single(packets).Take(4).ToArray());
        Assert.Equal(new[] { XRNode.LeftHand, XRNode.RightHand }, buzz.Select(v => v.node).OrderBy(n => n).ToArray());

        Assert.Empty(Swing(false, true, 3f).packets);   // still inside the 2 s cooldown
    });

    /// <summary>
    /// The defaults make a valid one-hand push from slot 1 to the local slot 0, with floats -1 and
    /// 0 pointing along -x, away from the pusher at x 1.
    /// </summary>
    static byte[] Packet(byte version = 1, byte kind = 1, byte target = 0, byte sender = 1) =>
        new byte[] { version, kind, target, sender }.Concat(BitConverter.GetBytes(-1f)).Concat(BitConverter.GetBytes(0f)).ToArray();

    /// <summary>
    /// Voice 201 belongs to slot 1, the pusher; a zero force means the packet was rejected.
    /// </summary>
    static void Ignored(byte[] packet, ushort voice = 201) => Assert.Equal(Vector3.zero, Deliver(voice, packet));

    // Delivers a push packet, runs a frame and returns the force it left; then clears it and waits out the receive gap.
    static Vector3 Deliver(ushort voice, byte[] packet, float wait = 0.7f)
    {
        var me = P(0);
        // The force is cleared first so the result holds only this packet's push.
        me.externalForceAutoFade = Vector3.zero;
        int mark = World.Mark();
        Net.DeliverChannel(voice, PushChannel, packet);
        // Delivery alone changes nothing; the force shows only after a frame.
        Assert.Equal(Vector3.zero, me.externalForceAutoFade);
        World.Frame();
        // A swallowed exception would also leave zero force, so the log separates rejection from a
        // crash.
        Assert.DoesNotContain("Suppressed error", World.LogSince(mark));
        Vector3 force = me.externalForceAutoFade;
        me.externalForceAutoFade = Vector3.zero;
        // The default 0.7 s outlasts the 0.6 s receive gap, so each delivery is judged on its own.
        World.Seconds(wait);
        return force;
    }

    // Runs `body` with the pusher (slot 1, voice 201) 1 m away and voice 202 (slot 2) joined; restores all after.
    static void Pushed(Action<PlayerControllerB, PlayerControllerB> body) => Restoring(() => OneMetreApart(() =>
    {
        var me = P(0);
        // These fields are changed by pushes and the fall guard, and are restored in finally.
        var saved = (me.externalForceAutoFade, me.fallValue, me.fallValueUncapped, me.isFallingNoJump, me.takingFallDamage, me.thisController.isGrounded);
        Net.AddClient(201, P(1), false);
        Net.AddClient(202, P(2), false);
        try { body(me, P(1)); }
        finally
        {
            Net.RemoveClient(201);
            Net.RemoveClient(202);
            me.isClimbingLadder = me.inTerminalMenu = false;
            (me.externalForceAutoFade, me.fallValue, me.fallValueUncapped, me.isFallingNoJump, me.takingFallDamage, me.thisController.isGrounded) = saved;
        }
    }), "Interactions/PushStrength", "Interactions/AllowBeingPushed");

    [Fact]
    public void OneHandPushFromAPlayerOneMetreAwayAddsPushStrengthToExternalForce() => Pushed((me, pusher) =>
    {
        Setting<float>("Interactions/PushStrength").Value = 1.2f;
        // -2.4 is the packet's -1 x times strength 1.2 times 2, the same factor of 2 the two-hand
        // test expects.
        Near(new Vector3(-2.4f, 0f, 0f), Deliver(201, Packet()));
    });

    [Fact]
    public void PushPacketsFailingAnyCheckChangeNothing() => Pushed((me, pusher) =>
    {
        // 11 bytes, one short of the 12-byte packet.
        Ignored(Packet().Take(11).ToArray());
        Ignored(Packet(version: 2));
        // Target slot 2 is not the local player.
        Ignored(Packet(target: 2));
        Ignored(Packet(), 202);   // the voice of slot 2 claiming slot 1
        // At 3 m the pusher is out of reach.
        pusher.transform.position = new Vector3(3f, 0f, 0f);
        Ignored(Packet());
        pusher.transform.position = new Vector3(1f, 0f, 0f);
        me.isClimbingLadder = true;
        Ignored(Packet());
        me.isClimbingLadder = false;
        me.inTerminalMenu = true;
        Ignored(Packet());
        me.inTerminalMenu = false;
        var allow = Setting<bool>("Interactions/AllowBeingPushed");
        allow.Value = false;
        Ignored(Packet());
        allow.Value = true;

        // This one is accepted but only 0.3 s is waited out, so the next identical packet lands
        // inside the gap.
        Assert.NotEqual(Vector3.zero, Deliver(201, Packet(), 0.3f));
        Ignored(Packet());   // 0.3 s later: inside the 0.6 s gap
    });

    [Fact]
    public void TwoHandPushOnTheGroundLiftsAndGuardsTheFallUntilLanding() => Pushed((me, pusher) =>
    {
        // The test reads the current settings instead of setting them, so the expectations follow
        // whatever they hold.
        float lift = Setting<float>("Interactions/TwoHandPushLift").Value;
        float strength = Setting<float>("Interactions/TwoHandPushStrength").Value;
        Net.DeliverChannel(201, PushChannel, Packet(kind: 2));
        World.Frame();
        // The lift starts a fall at jumpForce; what the lift exceeds jumpForce by, capped at 5,
        // becomes upward force.
        Assert.Equal(me.jumpForce, me.fallValue, 3);   // the lift up to jumpForce starts a fall ...
        Assert.True(me.isFallingNoJump);
        Near(new Vector3(-strength * 2f, Mathf.Min(lift - me.jumpForce, 5f), 0f), me.externalForceAutoFade);   // ... the rest goes up

        // While the guard lasts, takingFallDamage is cleared every frame.
        me.takingFallDamage = true;
        World.Frame();
        Assert.False(me.takingFallDamage);
        me.thisController.isGrounded = false;
        // The guard clamps -50 to -30.
        me.fallValueUncapped = -50f;
        me.takingFallDamage = true;
        World.Frame();
        Assert.False(me.takingFallDamage);
        Assert.Equal(-30f, me.fallValueUncapped, 3);

        me.thisController.isGrounded = true;   // landing ends the guard
        me.takingFallDamage = true;
        World.Frame();
        // Two frames after landing, a newly set fall-damage flag is left alone.
        World.Frame();
        Assert.True(me.takingFallDamage);
    });
}
