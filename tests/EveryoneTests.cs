// Announce VR, item errors, player ID mix-up, stuck lever and gear stick, muffle fixes, late-join hands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using LCVR.Managers;
using LCVR.Networking;
using LCVR.Patches;
using LCVR.Physics.Interactions;
using LCVR.Physics.Interactions.Car;
using LCVR.UI.Spectating;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LCVRFixes.Tests;

/// <summary>
/// These tests share the "World" collection, so they run one at a time against the same static
/// network, players and VR session. Each test restores what it changes.
/// </summary>
[Collection("World")]
public class EveryoneTests
{
    // Voice ids never equal client ids here (LCVR looks players up by voice id, the game by client id).
    static NetworkSystem Net => NetworkSystem.Instance;
    /// <summary>
    /// Slot 0 is used below as the local player, and slots 1 to 3 stand for remote players.
    /// </summary>
    static PlayerControllerB P(int slot) => StartOfRound.Instance.allPlayerScripts[slot];

    // A loop, not a lambda: a closure holding an LCVR enum would load LCVR during test discovery, before the patcher boots.
    static List<NetworkSystem.SentPacket> Sent(int from, PacketType type)
    {
        // Only packets at or after outbox index `from` are counted, so a test sees just what it
        // caused since its own start mark.
        var sent = new List<NetworkSystem.SentPacket>();
        foreach (var p in Net.Outbox.Skip(from))
            if (p.Type == type)
                sent.Add(p);
        return sent;
    }

    /// <summary>
    /// This writes the property through reflection so a test can force it off or on and later put
    /// back the value it found.
    /// </summary>
    static void SetInitialized(bool value) => typeof(NetworkSystem).GetProperty("Initialized").SetValue(Net, value);

    /// <summary>
    /// This reads the MuffleManager's private set of muffled voice ids. Tests check it directly,
    /// and cleanup removes their own ids from it.
    /// </summary>
    static HashSet<ushort> Muffled() => (HashSet<ushort>)typeof(MuffleManager)
        .GetField("muffledPlayers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(VRSession.Instance.MuffleManager);

    /// <summary>
    /// Split yields one more piece than there are matches. For example, "aXbX" split on "X" gives 3
    /// pieces, so the count is 2.
    /// </summary>
    static int Count(string text, string line) => text.Split(line).Length - 1;

    /// <summary>
    /// This makes a new object marked as held by `holder`, which may be null. A null itemName
    /// leaves itemProperties unset, to cover items with no data. Callers must pass the result to
    /// CleanUp.
    /// </summary>
    static T Held<T>(PlayerControllerB holder, string itemName) where T : GrabbableObject
    {
        var item = new GameObject("EveryoneTests item").AddComponent<T>();
        if (itemName != null)
        {
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.name = itemName;
        }
        item.isHeld = true;
        item.playerHeldBy = holder;
        return item;
    }

    // Removes the clients and objects a test added, lets destroys take effect and drops the packets it caused.
    static void CleanUp(int outboxStart, ushort[] voiceIds, params Component[] made)
    {
        // Clients are removed first, so their leaving is handled in the same frame as the destroys
        // below.
        foreach (ushort id in voiceIds)
            Net.RemoveClient(id);
        foreach (Component c in made)
        {
            // OffsetAppliedBy is static and keyed by item, so a test's entries would otherwise
            // outlive its destroyed items.
            if (c is GrabbableObject item)
                UniversalItemPatches.OffsetAppliedBy.Remove(item);
            if (c != null)
                Object.Destroy(c.gameObject);
        }
        // Object.Destroy takes effect at the end of a frame, so one frame runs before the next
        // test starts.
        World.Frame();
        // Packets sent since outboxStart are dropped, including any caused by the removals and
        // destroys above.
        Net.Outbox.RemoveRange(outboxStart, Net.Outbox.Count - outboxStart);
    }

    // Frames until a VR announcement appears after outbox index `from` (-1 if none within 500).
    static int FramesUntilAnnounce(int from)
    {
        // The loop allows 500 frames, about 5.6 s at 90 fps, which is longer than one 5 s announce
        // period.
        for (int i = 1; i <= 500; i++)
        {
            World.Frame();
            if (Sent(from, PacketType.HandshakeResponse).Any())
                return i;
        }
        return -1;
    }

    [Fact]
    public void VRIsAnnouncedToEveryClientEveryFiveSeconds()
    {
        bool wasInitialized = Net.Initialized;
        int start = Net.Outbox.Count;
        Net.Initialize();
        Net.AddClient(41, P(1), false);
        Net.AddClient(42, P(2), false);
        try
        {
            // The first announcement must come within one period (450 frames) plus a frame of
            // slack, whatever phase the timer was in.
            Assert.InRange(FramesUntilAnnounce(start), 1, 451);
            var packet = Sent(start, PacketType.HandshakeResponse).Single();
            // A single announcement packet reaches both clients, and its payload is the single
            // byte 1.
            Assert.Equal(new byte[] { 1 }, packet.Payload);
            // Recipients are sorted first, so the check does not depend on their order.
            Assert.Equal(new ushort[] { 41, 42 }, packet.Recipients.OrderBy(id => id));
            // Counting starts right after the first announcement, so the gap to the next one must
            // be one period, within a frame either way.
            Assert.InRange(FramesUntilAnnounce(Net.Outbox.Count), 449, 451); // 5 s at 90 fps
        }
        finally
        {
            SetInitialized(wasInitialized);
            CleanUp(start, new ushort[] { 41, 42 });
        }
    }

    [Fact]
    public void VRIsNotAnnouncedBeforeTheNetworkIsUpWithoutClientsOrOutsideVR()
    {
        bool wasInitialized = Net.Initialized;
        int start = Net.Outbox.Count;
        try
        {
            // The test runs three phases of just over 5 s each. First a client is present but the
            // network is not initialized. Then the network is up with no clients. Last a client is
            // present but VR is stopped. No phase may send an announcement.
            SetInitialized(false);
            Net.AddClient(43, P(1), false);
            World.Seconds(5.1f);
            Net.RemoveClient(43);
            Net.Initialize();
            World.Seconds(5.1f);
            Net.AddClient(43, P(1), false);
            VRSession.StopVR();
            World.Seconds(5.1f);
            Assert.Empty(Sent(start, PacketType.HandshakeResponse));
        }
        finally
        {
            // VR is restarted only if this test stopped it, because the other tests expect an
            // active VR session.
            if (!VRSession.InVR)
                VRSession.StartVR(StartOfRound.Instance);
            SetInitialized(wasInitialized);
            CleanUp(start, new ushort[] { 43 });
        }
    }

    [Fact]
    public void HeldItemsWithMissingOrDestroyedDataUpdateWithoutErrors()
    {
        // This sets up three cases. The first item has no itemProperties. The second has destroyed
        // ones, which compare equal to null in Unity although the field still holds a reference.
        // The third is a shovel.
        var none = Held<GrabbableObject>(P(1), null);
        var gone = Held<GrabbableObject>(P(1), "Flask");
        Object.DestroyImmediate(gone.itemProperties);
        var shovel = Held<Shovel>(P(1), "Shovel"); // LCVR knows it, but it has no VRShovelItem
        int mark = World.Mark();
        try
        {
            for (int i = 0; i < 3; i++)
                World.Frame();
            // Three frames let the held-item updates run. Any "Exception" logged since the mark
            // fails the test.
            Assert.DoesNotContain("Exception", World.LogSince(mark));
            // No VR offset may be recorded for the shovel.
            Assert.False(UniversalItemPatches.OffsetAppliedBy.ContainsKey(shovel));
        }
        finally
        {
            CleanUp(Net.Outbox.Count, new ushort[0], none, gone, shovel);
        }
    }

    [Fact]
    public void BrokenItemErrorsAreReportedOncePerSpot()
    {
        var local = P(0);
        // The modulo wraps the other slot index. With 4 slots, slot 3 gives 0.
        int slot = local.currentItemSlot, other = (slot + 1) % local.ItemSlots.Length;
        var broken = Held<GrabbableObject>(local, null);
        var light = Held<FlashlightItem>(null, "Flashlight"); // no holder: LCVR's pocket hook throws
        try
        {
            // Each of the three rounds triggers both errors from the same spots. The counts below
            // cover the whole log, so each error may appear only once in the entire run.
            for (int i = 0; i < 3; i++)
            {
                // Switching with `broken` as the item places it in the other slot as the held
                // object. That item has no itemProperties.
                local.SwitchToItemSlot(other, broken);
                Assert.Same(broken, local.currentlyHeldObjectServer);
                local.SwitchToItemSlot(slot);
                light.PocketItem();
            }
            Assert.Equal(1, Count(World.Log, "Suppressed error in LCVR slot switch"));
            Assert.Equal(1, Count(World.Log, "Suppressed error in LCVR pocketed flashlight sync"));
        }
        finally
        {
            // The broken item is taken out of the slot before the switch back, so no later switch
            // touches it before it is destroyed.
            local.ItemSlots[other] = null;
            local.SwitchToItemSlot(slot);
            CleanUp(Net.Outbox.Count, new ushort[0], broken, light);
        }
    }

    [Fact]
    public void VRItemOffsetAndSpectatorStateFollowTheHoldersClientId()
    {
        int start = Net.Outbox.Count;
        // Voice id 1 maps to VR player slot 2, and voice id 2 maps to non-VR player slot 1.
        // Looking a holder up by client id through the voice-id table would swap the two players'
        // VR flags.
        Net.AddClient(1, P(2), true); // voice ids swapped against client ids
        Net.AddClient(2, P(1), false);
        var vrHeld = Held<GrabbableObject>(P(2), "Flask");
        var plainHeld = Held<GrabbableObject>(P(1), "Flask");
        var vrEntry = new GameObject("EveryoneTests entry").AddComponent<SpectatingPlayer>();
        var plainEntry = new GameObject("EveryoneTests entry").AddComponent<SpectatingPlayer>();
        vrEntry.player = P(2);
        plainEntry.player = P(1);
        try
        {
            // One frame lets the item and spectator updates run.
            World.Frame();
            var remote = P(2).GetComponent<VRNetPlayer>();
            Assert.NotNull(remote);
            // The VR holder's item records that holder's VRNetPlayer as having applied the offset.
            // The non-VR holder's item gets no entry.
            Assert.Same(remote, UniversalItemPatches.OffsetAppliedBy.GetValueOrDefault(vrHeld));
            Assert.False(UniversalItemPatches.OffsetAppliedBy.ContainsKey(plainHeld));
            Assert.True(vrEntry.isVR);
            Assert.Same(remote, vrEntry.vrPlayer);
            Assert.False(plainEntry.isVR);
        }
        finally
        {
            CleanUp(start, new ushort[] { 1, 2 }, vrHeld, plainHeld, vrEntry, plainEntry);
        }
    }

    [Fact]
    public void LeverAndGearStickAreReleasedOnlyWhenTheirHolderLeaves()
    {
        int start = Net.Outbox.Count;
        Net.AddClient(11, P(1), true);
        Net.AddClient(12, P(2), true);
        var stick = new GameObject("EveryoneTests stick").AddComponent<GearStick>();
        var lever = new GameObject("EveryoneTests lever").AddComponent<ShipLever>();
        try
        {
            // Client 12 is connected, so its VR player must exist before its hand can take the
            // lever.
            Assert.True(Net.TryGetPlayer(12, out var leverHolder));
            // A GearStick channel message from client 11 records 11 as the stick's holder. The
            // assertion below shows the stick as held.
            Net.DeliverChannel(11, ChannelType.GearStick, new byte[] { 1 });
            lever.GrabByVR(leverHolder.Bones.RightHand);
            // Each one-second wait gives the per-frame checks time to react to the change just
            // made.
            World.Seconds(1f);
            Assert.True(stick.isHeld);

            // Client 11 holds the stick, so its leaving releases only the stick.
            Net.RemoveClient(11); // the stick's holder leaves; another VR player stays
            World.Seconds(1f);
            Assert.False(stick.isHeld);
            // The lever stays with its VR holder: the actor is still VR, it still turns toward
            // 12's right hand and its animator stays off.
            Assert.Equal(ShipLever.Actor.VR, lever.currentActor);
            Assert.Same(leverHolder.Bones.RightHand, lever.rotateTo);
            Assert.False(lever.animator.enabled);

            // Once the lever's holder leaves, the lever is released and returns to its animator.
            Net.RemoveClient(12);
            World.Seconds(1f);
            Assert.Equal(ShipLever.Actor.Released, lever.currentActor);
            Assert.Null(lever.rotateTo);
            Assert.True(lever.animator.enabled);
        }
        finally
        {
            CleanUp(start, new ushort[] { 11, 12 }, stick, lever);
        }
    }

    [Fact]
    public void GearStickWithNoRecordedHolderIsReleasedOnlyWhenNoVRPlayerIsConnected()
    {
        int start = Net.Outbox.Count;
        Net.AddClient(13, P(3), true);
        var stick = new GameObject("EveryoneTests stick").AddComponent<GearStick>();
        stick.isHeld = true; // its grab packet was never seen here
        try
        {
            // The stick stays held while any VR client, here 13, is connected.
            World.Seconds(1f);
            Assert.True(stick.isHeld);
            Net.RemoveClient(13);
            World.Seconds(1f);
            Assert.False(stick.isHeld);
        }
        finally
        {
            CleanUp(start, new ushort[] { 13 }, stick);
        }
    }

    [Fact]
    public void MuffledLivingRemoteVRPlayersAreLowPassedAndForgottenWhenTheyLeave()
    {
        int start = Net.Outbox.Count;
        Net.AddClient(21, P(1), true);
        Net.AddClient(22, P(2), true);
        // Player slot 2 is dead, so its muffle message must not change its audio.
        P(2).isPlayerDead = true;
        var alive = P(1).currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
        var dead = P(2).currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
        // The original low-pass values are saved so that the alive player's can be put back and
        // the dead player's can be checked unchanged.
        float aliveLowPass = alive.lowPassOverride, deadLowPass = dead.lowPassOverride;
        var muffler = new GameObject("EveryoneTests muffler").AddComponent<Muffler>();
        try
        {
            // Both VR clients send a Muffle channel message with payload 1.
            Net.DeliverChannel(21, ChannelType.Muffle, new byte[] { 1 });
            Net.DeliverChannel(22, ChannelType.Muffle, new byte[] { 1 });
            World.Frame();
            // Only the living player's voice gets the override, with a cutoff of 1000.
            Assert.True(alive.overridingLowPass);
            Assert.Equal(1000f, alive.lowPassOverride);
            Assert.False(dead.overridingLowPass);
            Assert.Equal(deadLowPass, dead.lowPassOverride);

            // Leaving removes 21 from the muffled set. The dead player 22 is still recorded,
            // because its message was kept even though it was not applied.
            Net.RemoveClient(21);
            World.Frame();
            Assert.Equal(new ushort[] { 22 }, Muffled().ToArray());

            // The local muffled state follows HandOverMouth within one frame, both on and off.
            muffler.HandOverMouth = true;
            World.Frame();
            Assert.True(VRSession.Instance.MuffleManager.LocalMuffled);
            muffler.HandOverMouth = false;
            World.Frame();
            Assert.False(VRSession.Instance.MuffleManager.LocalMuffled);
        }
        finally
        {
            P(2).isPlayerDead = false;
            alive.lowPassOverride = aliveLowPass;
            // The test's ids are cleared from the private set, and local muffling is reset, so
            // neither carries into later tests.
            Muffled().ExceptWith(new ushort[] { 21, 22 });
            VRSession.Instance.MuffleManager.SetLocalMuffled(false);
            CleanUp(start, new ushort[] { 21, 22 }, muffler);
        }
    }

    [Fact]
    public void HandshakeFromAKnownNonSubscriberIsAnsweredWithOurOwnRequest()
    {
        int start = Net.Outbox.Count;
        Net.AddClient(31, P(3), false);
        Net.AddClient(32, P(2), true); // a VR client is already a subscriber
        try
        {
            // Client 31 is known but not a subscriber, so its request with value 9 is answered
            // with one request sent to 31 alone.
            Net.DeliverHandshakeRequest(31, 9);
            var request = Sent(start, PacketType.HandshakeRequest).Single();
            // The answer carries the same ushort 9, encoded as bytes by BitConverter.
            Assert.Equal(BitConverter.GetBytes((ushort)9), request.Payload);
            Assert.Equal(new ushort[] { 31 }, request.Recipients);

            int after = Net.Outbox.Count;
            // Three later requests all go unanswered: a repeat from 31 with another value, one
            // from VR subscriber 32 and one from id 40, which is not a connected client.
            Net.DeliverHandshakeRequest(31, 8);
            Net.DeliverHandshakeRequest(32, 9);
            Net.DeliverHandshakeRequest(40, 9); // not a known client
            Assert.Empty(Sent(after, PacketType.HandshakeRequest));
        }
        finally
        {
            CleanUp(start, new ushort[] { 31, 32 });
        }
    }
}
