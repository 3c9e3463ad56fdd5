// Body grab points and the wrist inventory, through the game's and LCVR's grabs, the controllers and frames.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LCVR.Input;
using LCVR.Managers;
using LCVR.Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LCVRFixes.Tests;

/// <summary>
/// This class shares the "World" collection with the other test classes. Because of that, its
/// changes to the local player, the camera and the settings must be undone by Keep.
/// </summary>
[Collection("World")]
public class InteractionTests
{
    /// <summary>
    /// These are objects the tests create. Keep destroys them and clears the list after each test.
    /// </summary>
    static readonly List<Object> made = new List<Object>();
    /// <summary>
    /// These are the camera rotation and the right hand's local pose, saved by Keep at the start of
    /// each test. Away and some tests use them to return.
    /// </summary>
    static Quaternion look;
    static (Vector3, Quaternion) home;

    static PlayerControllerB Player => StartOfRound.Instance.localPlayerController;
    static Transform Cam => Player.gameplayCamera.transform;
    static VRPlayer Vr => VRSession.Instance.LocalPlayer;
    /// <summary>
    /// Single throws unless exactly one controller has the name "Left Controller" or "Right
    /// Controller".
    /// </summary>
    static Transform Hand(string side) => Vr.GetComponentsInChildren<VRController>().Single(c => c.name == side + " Controller").transform;
    /// <summary>
    /// Inactive canvases are included, because the strip is hidden until the player looks at the
    /// forearm.
    /// </summary>
    static Transform Strip => Object.FindObjectsOfType(typeof(Canvas), true).Cast<Canvas>().Single(c => c.name == "LCVRFixes Wrist Inventory").transform;
    static ConfigEntryBase Entry(string section, string key) =>
        Chainloader.PluginInfos["jalviria.lcvrfixes"].Instance.Config[new ConfigDefinition(section, key)];
    static ConfigEntry<T> Wrist<T>(string key) => (ConfigEntry<T>)Entry("Wrist inventory", key);

    // Runs a test, then puts back the player's slots, camera, hands, menu, HUD and settings, destroys what it made
    // and has the strip rebuilt.
    static void Keep(Action test)
    {
        var p = Player;
        // Both the slots array and a copy are kept. Restoring copies the contents back into the
        // same array and reassigns it, so anything still holding that array sees the restored
        // slots.
        var (slots, copy) = (p.ItemSlots, (GrabbableObject[])p.ItemSlots.Clone());
        var state = (p.currentItemSlot, p.currentlyHeldObjectServer, p.isHoldingObject, p.twoHanded, p.quickMenuManager.isMenuOpen);
        // List lengths are saved here so that only requests added during the test are removed
        // afterward.
        int asked = p.serverSlotRequests.Count, cancels = ShipBuildModeManager.Instance.cancelRequests.Count;
        var icons = HUDManager.Instance.itemSlotIcons;
        // The placement, saved pose and body-grab settings are saved as boxed values, so one loop
        // can restore entries of different types.
        var settings = new[] { "Placement", "SavedPosition", "SavedRotation" }.Select(k => Entry("Wrist inventory", k))
            .Append(Entry("Interactions", "BodyGrabPoints")).ToArray();
        var values = settings.Select(e => e.BoxedValue).ToArray();
        var hands = new[] { Hand("Left"), Hand("Right") };
        var poses = hands.Select(h => (h.localPosition, h.localRotation)).ToArray();
        (home, look) = (poses[1], Cam.localRotation);
        try { test(); }
        finally
        {
            Controllers.Reset();
            for (int i = 0; i < 2; i++)
                (hands[i].localPosition, hands[i].localRotation) = poses[i];
            Cam.localRotation = look;
            Array.Copy(copy, slots, copy.Length);
            p.ItemSlots = slots;
            (p.currentItemSlot, p.currentlyHeldObjectServer, p.isHoldingObject, p.twoHanded, p.quickMenuManager.isMenuOpen) = state;
            p.serverSlotRequests.RemoveRange(asked, p.serverSlotRequests.Count - asked);
            ShipBuildModeManager.Instance.cancelRequests.RemoveRange(cancels, ShipBuildModeManager.Instance.cancelRequests.Count - cancels);
            for (int i = 0; i < settings.Length; i++)
                settings[i].BoxedValue = values[i];
            HUDManager.Instance.itemSlotIcons = icons;
            // The strip is destroyed along with the test's objects, so the next test gets a
            // freshly built one.
            made.Add(Strip.gameObject);
            made.ForEach(o => { if (o != null) Object.Destroy(o); });
            made.Clear();
            // The 0.2 s wait lets the destroys take effect and the strip be rebuilt before the
            // next test.
            World.Seconds(0.2f);
        }
    }

    // A body lying in front of the player: head, left/right arm, left/right leg, chest (the default limb); a grab box over the chest.
    static (DeadBodyInfo, RagdollGrabbableObject) MakeBody()
    {
        var body = new GameObject("Test body").AddComponent<DeadBodyInfo>();
        body.transform.position = new Vector3(0f, 0f, 2.5f);
        // These are the body-local part centres, in the order head, left arm, right arm, left leg,
        // right leg, chest. The parts are 0.2 m boxes on layer 18 with a Rigidbody. For example,
        // the left leg is at (-0.15, 0.1, -0.4), which is (-0.15, 0.1, 2.1) in world space.
        float[] x = { 0f, -0.4f, 0.4f, -0.15f, 0.15f, 0f }, z = { 1f, 0.6f, 0.6f, -0.4f, -0.4f, 0.5f };
        body.bodyParts = x.Select((_, i) => Box(body.transform, 18, new Vector3(x[i], 0.1f, z[i]), Vector3.one * 0.2f)
            .gameObject.AddComponent<Rigidbody>()).ToArray();
        // The left leg's collider runs up the thigh, whose top is nearer the chest than the leg's own centre.
        var leg = body.bodyParts[3].GetComponent<BoxCollider>();
        (leg.center, leg.size) = (new Vector3(0f, 0f, 0.25f), new Vector3(0.16f, 0.16f, 0.8f));
        // The grab box is on layer 6 and centred on the chest at world (0, 0.1, 3.0). It spans z
        // from 2.8 to 3.2, so the thigh point is not inside it.
        var item = Box(null, 6, body.bodyParts[5].position, new Vector3(0.4f, 0.3f, 0.4f)).gameObject.AddComponent<RagdollGrabbableObject>();
        (item.tag, item.itemProperties, item.ragdoll, body.grabBodyObject) = ("PhysicsProp", ScriptableObject.CreateInstance<Item>(), body, item);
        item.itemProperties.name = "Body";
        made.AddRange(new Object[] { body.gameObject, item.gameObject });
        return (body, item);
    }

    static BoxCollider Box(Transform parent, int layer, Vector3 at, Vector3 size)
    {
        // The layer is set before the collider is added, and a null parent leaves the box at the
        // scene root, where localPosition is its world position.
        var box = new GameObject("Test box") { layer = layer }.AddComponent<BoxCollider>();
        box.transform.SetParent(parent, false);
        (box.transform.localPosition, box.size) = (at, size);
        return box;
    }

    /// <summary>
    /// At body-local (-0.15, 0.17, 0.22), this point lies inside the left leg's collider. That
    /// collider spans y 0.02 to 0.18 and z -0.55 to 0.25. The point is near the top end, closer to
    /// the chest than the leg's centre.
    /// </summary>
    static Vector3 Thigh(DeadBodyInfo body) => body.transform.TransformPoint(new Vector3(-0.15f, 0.17f, 0.22f));

    static void Grab(Vector3 at)
    {
        // The game's grab works from where the camera faces, so the camera is pointed at the
        // target first.
        Cam.LookAt(at);
        Player.BeginGrabObject();
    }

    // Held by `by`, or dropped (null), as the body's next Update sees it.
    static void Carry(GrabbableObject item, PlayerControllerB by)
    {
        (item.isHeld, item.playerHeldBy, item.parentObject) = (by != null, by, null);
        // A drop also gives the local player four empty slots, so the body is no longer counted as
        // in hand.
        if (by == null)
            (Player.ItemSlots, Player.currentlyHeldObjectServer, Player.isHoldingObject) = (new GrabbableObject[4], null, false);
        World.Frame();
    }

    [Fact]
    public void AimingAtTheLeftLegCarriesTheBodyByThatLegAndPutsTheGrabBoxBack() => Keep(() =>
    {
        var (body, item) = MakeBody();
        Vector3 box = item.transform.position;
        // Aiming at the thigh must still pick up the body item. The grab box must end up back
        // where it was, within 1e-5 m.
        Grab(Thigh(body));
        Assert.Same(item, Player.currentlyHeldObjectServer);
        Assert.True((item.transform.position - box).magnitude < 1e-5f);
        World.Frame();
        // The limb is assigned on the body's next Update, so it is checked only after a frame.
        Assert.Same(body.bodyParts[3], body.attachedLimb);
    });

    [Fact]
    public void InVRAHandInsideTheBodysArmPicksTheArmWhenTheRayMisses() => Keep(() =>
    {
        var (body, item) = MakeBody();
        var hand = Hand("Right");
        // Pointing up, out of the arm: the grab's ray hits nothing.
        hand.SetPositionAndRotation(body.bodyParts[1].position, Quaternion.LookRotation(Vector3.up, Vector3.forward));
        hand.GetComponent<VRController>().BeginGrabObject();
        (hand.localPosition, hand.localRotation) = home;
        Assert.Same(Player, item.playerHeldBy);
        World.Frame();
        Assert.Same(body.bodyParts[1], body.attachedLimb);
    });

    [Fact]
    public void AHitOnABodyColliderWithoutAPartsRigidbodyPicksThePartNearestTheHit() => Keep(() =>
    {
        var body = MakeBody().Item1;
        // This collider is on the body's layer but has no part Rigidbody. It is centred at
        // body-local (0.45, 0.15, 0.8). The nearest part is the right arm at (0.4, 0.1, 0.6),
        // about 0.21 m away, while the head and chest are about 0.5 m away.
        var bag = Box(body.transform, 18, new Vector3(0.45f, 0.15f, 0.8f), new Vector3(0.2f, 0.3f, 0.2f));
        Grab(bag.transform.TransformPoint(new Vector3(0f, 0.1f, 0f)));
        World.Frame();
        Assert.Same(body.bodyParts[2], body.attachedLimb);
    });

    [Fact]
    public void AStaleAimAHeldBodyOrTheSettingOffLeaveTheGamesDefaultLimb() => Keep(() =>
    {
        var (body, item) = MakeBody();
        var chest = body.bodyParts[RagdollGrabbableObject.DefaultLimb];
        // The carry begins more than 2 s after the aim.
        Grab(Thigh(body));
        // The item is disabled while 2.1 s pass, so the carry starts only after the aim is older
        // than 2 s.
        item.enabled = false;
        World.Seconds(2.1f);
        item.enabled = true;
        Carry(item, Player);
        Assert.Same(chest, body.attachedLimb);
        Carry(item, null);
        // Aimed at while another player holds it; carried by this player right after they drop it.
        Carry(item, StartOfRound.Instance.allPlayerScripts[1]);
        Grab(Thigh(body));
        Carry(item, null);
        Carry(item, Player);
        Assert.Same(chest, body.attachedLimb);
        Carry(item, null);
        // The setting off at the aim or by the carry: the game's own ray goes past the leg into the grab box.
        var setting = (ConfigEntry<bool>)Entry("Interactions", "BodyGrabPoints");
        // Both orders are tried. First the setting is off at the aim and on by the carry, then on
        // at the aim and off by the carry. Either way the chest is kept.
        foreach (bool atAim in new[] { false, true })
        {
            setting.Value = atAim;
            Grab(Thigh(body));
            setting.Value = !atAim;
            World.Frame();
            Assert.Same(Player, item.playerHeldBy);
            Assert.Same(chest, body.attachedLimb);
            Carry(item, null);
        }
    });

    static void Look()
    {
        Cam.LookAt(Strip.position);
        // The 0.3 s wait is the time these tests allow for the strip to show after the camera
        // turns to it.
        World.Seconds(0.3f);
    }

    // Puts the right index fingertip on the strip at (0, y) in its millimetre units, pointing into it, for `seconds`.
    static void Tip(float y, float seconds = 0.1f)
    {
        var hand = Vr.Bones.LocalRightHand;
        // This finds the index fingertip's offset in the hand bone's space.
        var tip = hand.InverseTransformPoint(hand.Find("finger2.R").GetChild(0).GetChild(0).position);
        // Subtracting the rotated offset places the fingertip, not the controller origin, on the
        // strip point. Using the strip's rotation keeps it pointing the same way as the strip.
        Hand("Right").SetPositionAndRotation(Strip.TransformPoint(new Vector3(0f, y, 0f)) - Strip.rotation * tip, Strip.rotation);
        World.Seconds(seconds);
    }

    static void Away(float until = 0f)
    {
        (Hand("Right").localPosition, Hand("Right").localRotation) = home;
        // The do-while runs at least one frame, even when `until` has already passed.
        do World.Frame(); while (Time.time < until);
    }

    [Fact]
    public void LookingAtTheForearmShowsTheStripAndAPokeOnSlot2SwitchesToItOnce() => Keep(() =>
    {
        // The AudioSource lets the test check that the item's grab sound is played when it is
        // switched to.
        var item = new GameObject("Test slot item", typeof(AudioSource)).AddComponent<GrabbableObject>();
        made.Add(item.gameObject);
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        (item.itemProperties.name, item.itemProperties.grabSFX) = ("Test item", new AudioClip());
        // Only slot 2 holds an item, so a switch to it is easy to tell apart.
        Player.ItemSlots = new[] { null, null, item, null };
        Player.SwitchToItemSlot(0);
        int asked = Player.serverSlotRequests.Count;
        World.Seconds(0.3f);
        Assert.False(Strip.gameObject.activeSelf);
        Look();
        Assert.True(Strip.gameObject.activeSelf);
        // The strip has one image named "Slot " per item slot, four in all.
        Assert.Equal(4, Strip.GetComponentsInChildren<Image>().Count(i => i.name.StartsWith("Slot ")));

        // On this strip, y = 20 lands on slot 2. The next test shows y = -20 lands on slot 1.
        Tip(20f);
        Assert.Equal(2, Player.currentItemSlot);
        // Exactly one slot request, for slot 2, is sent to the server, and the grab sound is
        // played once.
        Assert.Equal(new[] { 2 }, Player.serverSlotRequests.Skip(asked));
        Assert.Same(item.itemProperties.grabSFX, item.GetComponent<AudioSource>().playedClips.Single().clip);
        // The game switches back (scroll wheel) while the finger stays on slot 2.
        Player.SwitchToItemSlot(0);
        World.Seconds(1f);
        Assert.Equal(0, Player.currentItemSlot);
        // With the finger still resting on slot 2, no second switch or request follows within 1 s.
        Assert.Single(Player.serverSlotRequests.Skip(asked));

        // Turning the camera back hides the strip again.
        Cam.localRotation = look;
        World.Seconds(0.3f);
        Assert.False(Strip.gameObject.activeSelf);
    });

    [Fact]
    public void APokeDoesNothingWhileTheMenuIsOpenOrWithinTheCooldown() => Keep(() =>
    {
        Player.ItemSlots = new GrabbableObject[4];
        Player.SwitchToItemSlot(0);
        Look();
        // While the quick menu is open, a poke changes nothing.
        Player.quickMenuManager.isMenuOpen = true;
        Tip(-20f);
        Assert.Equal(0, Player.currentItemSlot);
        Player.quickMenuManager.isMenuOpen = false;
        Away();
        Tip(-20f, 0f);
        // The loop waits up to 1 s for the poke to switch the slot. It stops as soon as the switch
        // happens, so that time can be recorded.
        for (float end = Time.time + 1f; Player.currentItemSlot != 1 && Time.time < end;)
            World.Frame();
        Assert.Equal(1, Player.currentItemSlot);
        // Past the game's 0.3 s switch timer, still within the 0.4 s cooldown.
        float switched = Time.time;
        // The hand stays away until 0.31 s after the switch, then pokes for 0.07 s. That totals
        // about 0.38 s, still inside the 0.4 s cooldown.
        Away(switched + 0.31f);
        Tip(20f, 0.07f);
        Assert.Equal(1, Player.currentItemSlot);
        Away();
        // A poke made later, after another step away, switches to slot 2.
        Tip(20f);
        Assert.Equal(2, Player.currentItemSlot);
    });

    [Fact]
    public void GrabbingTheHandleCarriesTheStripAndDroppingItFixesItOnTheForearmUntilReset() => Keep(() =>
    {
        Look();
        var strip = Strip;
        var forearm = Vr.Bones.LocalLeftLowerArm;
        var right = Hand("Right");
        // The hand on the handle, fingers along the forearm, away from the slots.
        right.SetPositionAndRotation(strip.Find("Handle").position, Quaternion.LookRotation(strip.up, -strip.forward));
        Controllers.Right.Grip = 1f;
        // `hold` is half of GrabHoldSeconds. The hand moves 3 cm halfway through the hold, and the
        // strip must not follow it.
        float hold = Wrist<float>("GrabHoldSeconds").Value / 2f;
        Vector3 before = strip.position;
        World.Seconds(hold);
        right.position += Vector3.up * 0.03f;
        World.Seconds(hold + 0.1f);
        Assert.True((strip.position - before).magnitude < 1e-4f);
        // Once the full hold time has passed, a 10 cm move carries the strip by more than 8 cm.
        right.position += Vector3.up * 0.1f;
        World.Seconds(0.1f);
        Assert.True(strip.position.y - before.y > 0.08f);

        // Letting go sets placement to Fixed and saves a non-empty pose.
        Controllers.Right.Grip = 0f;
        World.Seconds(0.1f);
        Assert.Equal(WristPlacement.Fixed, Wrist<WristPlacement>("Placement").Value);
        Assert.NotEqual("", Wrist<string>("SavedPosition").Value + Wrist<string>("SavedRotation").Value);
        // This position is measured in the forearm's space. It must stay the same within 1e-4
        // after the left hand moves 5 cm.
        Vector3 onArm = forearm.InverseTransformPoint(strip.position);
        Away();
        Hand("Left").position += new Vector3(0.05f, 0.05f, 0f);
        Look();
        Assert.True((forearm.InverseTransformPoint(strip.position) - onArm).magnitude < 1e-4f);

        // The red reset button sits below the first slot.
        Tip(-88f);
        // Pressing the reset button returns placement to FollowEyes.
        Assert.Equal(WristPlacement.FollowEyes, Wrist<WristPlacement>("Placement").Value);
    });

    static int Rebuilt()
    {
        // The strip is destroyed and then rebuilt during the short wait. Inactive slot images are
        // counted too, because the strip may be hidden.
        Object.Destroy(Strip.gameObject);
        World.Seconds(0.05f);
        return Strip.GetComponentsInChildren<Image>(true).Count(i => i.name.StartsWith("Slot "));
    }

    [Fact]
    public void TheStripCapsItsSlotsAndFollowsTheEyesWhenTheSavedPoseDoesNotParse() => Keep(() =>
    {
        Player.ItemSlots = new GrabbableObject[3];
        // Three item slots give three slot images.
        Assert.Equal(3, Rebuilt());
        (Player.ItemSlots, HUDManager.Instance.itemSlotIcons) = (new GrabbableObject[4], HUDManager.Instance.itemSlotIcons.Take(2).ToArray());
        // With four slots but only two HUD icons, the strip builds just two slot images.
        Assert.Equal(2, Rebuilt());
        Look();
        Vector3 eyes = Strip.position;
        Wrist<WristPlacement>("Placement").Value = WristPlacement.Fixed;
        Wrist<string>("SavedRotation").Value = "0,0,0,1";
        // Both saved positions fail to parse, one with too few numbers and one with a non-number.
        // In each case the strip stays shown and keeps its follow-the-eyes position.
        foreach (string bad in new[] { "0.1,0.2", "0.1,x,0.2" })
        {
            Wrist<string>("SavedPosition").Value = bad;
            World.Seconds(0.1f);
            Assert.True(Strip.gameObject.activeSelf);
            Assert.True((Strip.position - eyes).magnitude < 1e-5f);
        }
    });
}
