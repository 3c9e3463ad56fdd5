// Jobs 22 (body grab points) and 23 (wrist inventory), driven through the game's and LCVR's grabs, the controllers and frames.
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

[Collection("World")]
public class InteractionTests
{
    static readonly List<Object> made = new List<Object>();
    static Quaternion look;
    static (Vector3, Quaternion) rightHome;

    static PlayerControllerB Player => StartOfRound.Instance.localPlayerController;
    static Transform Cam => Player.gameplayCamera.transform;
    static VRPlayer Vr => VRSession.Instance.LocalPlayer;
    static Transform Hand(string side) => Vr.GetComponentsInChildren<VRController>().Single(c => c.name == side + " Controller").transform;
    static Canvas Strip => Object.FindObjectsOfType(typeof(Canvas), true).Cast<Canvas>().Single(c => c.name == "LCVRFixes Wrist Inventory");
    static ConfigEntryBase Entry(string section, string key) =>
        Chainloader.PluginInfos["jalviria.lcvrfixes"].Instance.Config[new ConfigDefinition(section, key)];
    static ConfigEntry<T> Wrist<T>(string key) => (ConfigEntry<T>)Entry("Wrist inventory", key);

    // Runs a test, then puts back the player's slots, camera, hands, menu, settings and destroys what it made.
    static void Keep(Action test)
    {
        var p = Player;
        var slots = p.ItemSlots;
        var copy = (GrabbableObject[])slots.Clone();
        var (slot, held, holding, two, menu) = (p.currentItemSlot, p.currentlyHeldObjectServer, p.isHoldingObject, p.twoHanded, p.quickMenuManager.isMenuOpen);
        int asked = p.serverSlotRequests.Count, cancels = ShipBuildModeManager.Instance.cancelRequests.Count;
        var settings = new[] { "Placement", "SavedPosition", "SavedRotation", "Slots" }.Select(k => Entry("Wrist inventory", k))
            .Append(Entry("Interactions", "BodyGrabPoints")).ToArray();
        var values = settings.Select(e => e.BoxedValue).ToArray();
        var hands = new[] { Hand("Left"), Hand("Right") };
        var poses = hands.Select(h => (h.localPosition, h.localRotation)).ToArray();
        rightHome = poses[1];
        look = Cam.localRotation;
        try { test(); }
        finally
        {
            Controllers.Reset();
            for (int i = 0; i < 2; i++)
                (hands[i].localPosition, hands[i].localRotation) = poses[i];
            Cam.localRotation = look;
            Array.Copy(copy, slots, copy.Length);
            p.ItemSlots = slots;
            (p.currentItemSlot, p.currentlyHeldObjectServer, p.isHoldingObject, p.twoHanded, p.quickMenuManager.isMenuOpen) = (slot, held, holding, two, menu);
            p.serverSlotRequests.RemoveRange(asked, p.serverSlotRequests.Count - asked);
            ShipBuildModeManager.Instance.cancelRequests.RemoveRange(cancels, ShipBuildModeManager.Instance.cancelRequests.Count - cancels);
            for (int i = 0; i < settings.Length; i++)
                settings[i].BoxedValue = values[i];
            made.ForEach(o => { if (o != null) Object.Destroy(o); });
            made.Clear();
            World.Seconds(0.2f);
        }
    }

    // A body lying in front of the player: head, left/right arm, left/right leg, chest (the default limb), a grab box over the chest.
    static DeadBodyInfo MakeBody()
    {
        var root = new GameObject("Test body");
        root.transform.position = new Vector3(0f, 0f, 2.5f);
        var body = root.AddComponent<DeadBodyInfo>();
        float[] x = { 0f, -0.4f, 0.4f, -0.15f, 0.15f, 0f }, z = { 1f, 0.6f, 0.6f, -0.4f, -0.4f, 0.5f };
        body.bodyParts = new Rigidbody[6];
        for (int i = 0; i < 6; i++)
            body.bodyParts[i] = Box(root.transform, 18, new Vector3(x[i], 0.1f, z[i]), Vector3.one * 0.2f).gameObject.AddComponent<Rigidbody>();
        // The left leg's collider runs up the thigh, whose top is nearer the chest than the leg's own centre.
        var leg = body.bodyParts[3].GetComponent<BoxCollider>();
        (leg.center, leg.size) = (new Vector3(0f, 0f, 0.25f), new Vector3(0.16f, 0.16f, 0.8f));
        var grab = Box(null, 6, body.bodyParts[5].position, new Vector3(0.4f, 0.3f, 0.4f)).gameObject;
        grab.tag = "PhysicsProp";
        var item = grab.AddComponent<RagdollGrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.name = "Body";
        (item.ragdoll, body.grabBodyObject) = (body, item);
        made.Add(root);
        made.Add(grab);
        return body;
    }

    static BoxCollider Box(Transform parent, int layer, Vector3 at, Vector3 size)
    {
        var go = new GameObject("Test box " + layer) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    static RagdollGrabbableObject Item(DeadBodyInfo body) => (RagdollGrabbableObject)body.grabBodyObject;

    static void Grab(Vector3 at)
    {
        Cam.LookAt(at);
        Player.BeginGrabObject();
    }

    static void Carry(GrabbableObject item, PlayerControllerB by)
    {
        (item.isHeld, item.playerHeldBy) = (by != null, by);
        if (by == null)
        {
            item.parentObject = null;
            Player.ItemSlots = Player.ItemSlots.Select(s => s == item ? null : s).ToArray();
            (Player.currentlyHeldObjectServer, Player.isHoldingObject) = (null, false);
        }
        World.Frame();
    }

    static Vector3 Thigh(DeadBodyInfo body) => body.transform.TransformPoint(new Vector3(-0.15f, 0.17f, 0.22f));

    [Fact]
    public void AimingAtTheLeftLegCarriesTheBodyByThatLegAndPutsTheGrabBoxBack() => Keep(() =>
    {
        var body = MakeBody();
        var item = Item(body);
        Vector3 box = item.transform.position;
        Grab(Thigh(body));
        Assert.Same(item, Player.currentlyHeldObjectServer);
        Assert.Same(Player, item.playerHeldBy);
        Assert.True((item.transform.position - box).magnitude < 1e-5f);
        World.Frame();
        Assert.Same(body.bodyParts[3], body.attachedLimb);
    });

    [Fact]
    public void InVRAHandInsideTheBodysArmPicksTheArmWhenTheRayMisses() => Keep(() =>
    {
        var body = MakeBody();
        var hand = Hand("Right");
        // Pointing up, out of the arm: the grab's ray hits nothing.
        hand.SetPositionAndRotation(body.bodyParts[1].position, Quaternion.LookRotation(Vector3.up, Vector3.forward));
        hand.GetComponent<VRController>().BeginGrabObject();
        (hand.localPosition, hand.localRotation) = rightHome;
        Assert.Same(Player, Item(body).playerHeldBy);
        World.Frame();
        Assert.Same(body.bodyParts[1], body.attachedLimb);
    });

    [Fact]
    public void AHitOnABodyColliderWithoutAPartsRigidbodyPicksThePartNearestTheHit() => Keep(() =>
    {
        var body = MakeBody();
        var bag = Box(body.transform, 18, new Vector3(0.45f, 0.15f, 0.8f), new Vector3(0.2f, 0.3f, 0.2f));
        Grab(bag.transform.TransformPoint(new Vector3(0f, 0.1f, 0f)));
        World.Frame();
        Assert.Same(body.bodyParts[2], body.attachedLimb);
    });

    [Fact]
    public void AStaleAimAHeldBodyOrTheSettingOffLeaveTheGamesDefaultLimb() => Keep(() =>
    {
        var body = MakeBody();
        var item = Item(body);
        var chest = body.bodyParts[RagdollGrabbableObject.DefaultLimb];
        // The carry begins more than 2 s after the aim.
        Grab(Thigh(body));
        item.enabled = false;
        World.Seconds(2.1f);
        item.enabled = true;
        World.Frame();
        Assert.Same(chest, body.attachedLimb);
        Carry(item, null);
        // Aimed at while another player holds it; carried by this player right after they drop it.
        Carry(item, StartOfRound.Instance.allPlayerScripts[1]);
        Grab(Thigh(body));
        Carry(item, null);
        Carry(item, Player);
        Assert.Same(chest, body.attachedLimb);
        Carry(item, null);
        // Off: the game's own ray goes past the leg into the grab box.
        ((ConfigEntry<bool>)Entry("Interactions", "BodyGrabPoints")).Value = false;
        Grab(Thigh(body));
        World.Frame();
        Assert.Same(Player, item.playerHeldBy);
        Assert.Same(chest, body.attachedLimb);
    });

    static void Look(float seconds = 0.3f)
    {
        Cam.LookAt(Strip.transform.position);
        World.Seconds(seconds);
    }

    // Puts the right index fingertip at (0, y, z) on the strip (in its millimetre units), pointing into it.
    static void Tip(float y, float z = 0f)
    {
        var strip = Strip.transform;
        var hand = Vr.Bones.LocalRightHand;
        var tip = hand.Find("finger2.R").GetChild(0).GetChild(0);
        Hand("Right").SetPositionAndRotation(strip.TransformPoint(new Vector3(0f, y, z)) - strip.rotation * hand.InverseTransformPoint(tip.position), strip.rotation);
    }

    static void Away() => (Hand("Right").localPosition, Hand("Right").localRotation) = rightHome;

    static void Until(float time)
    {
        while (Time.time < time)
            World.Frame();
    }

    [Fact]
    public void LookingAtTheForearmShowsTheStripAndAPokeOnSlot2SwitchesToItOnce() => Keep(() =>
    {
        var item = new GameObject("Test slot item").AddComponent<GrabbableObject>();
        made.Add(item.gameObject);
        var sound = item.gameObject.AddComponent<AudioSource>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        (item.itemProperties.name, item.itemProperties.grabSFX) = ("Test item", new AudioClip());
        Player.ItemSlots = new GrabbableObject[4];
        Player.SwitchToItemSlot(0);
        Player.ItemSlots[2] = item;
        int asked = Player.serverSlotRequests.Count;
        World.Seconds(0.3f);
        Assert.False(Strip.gameObject.activeSelf);
        Look();
        Assert.True(Strip.gameObject.activeSelf);
        Assert.Equal(4, Strip.GetComponentsInChildren<Image>().Count(i => i.name.StartsWith("Slot ")));

        Tip(20f);
        World.Seconds(0.1f);
        Assert.Equal(2, Player.currentItemSlot);
        Assert.Same(item, Player.currentlyHeldObjectServer);
        Assert.Equal(new[] { 2 }, Player.serverSlotRequests.Skip(asked));
        Assert.Same(item.itemProperties.grabSFX, sound.playedClips.Single().clip);
        // The game switches back (scroll wheel) while the finger stays on slot 2.
        Player.SwitchToItemSlot(0);
        World.Seconds(1f);
        Assert.Equal(0, Player.currentItemSlot);
        Assert.Single(Player.serverSlotRequests.Skip(asked));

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
        Player.quickMenuManager.isMenuOpen = true;
        Tip(-20f);
        World.Seconds(0.1f);
        Assert.Equal(0, Player.currentItemSlot);
        Player.quickMenuManager.isMenuOpen = false;
        Away();
        World.Seconds(0.1f);

        Tip(-20f);
        while (Player.currentItemSlot != 1)
            World.Frame();
        float switched = Time.time;
        Away();
        // Past the game's 0.3 s switch timer, still within the 0.4 s cooldown.
        Until(switched + 0.31f);
        Tip(20f);
        Until(switched + 0.39f);
        Assert.Equal(1, Player.currentItemSlot);
        Away();
        World.Seconds(0.1f);
        Tip(20f);
        World.Seconds(0.1f);
        Assert.Equal(2, Player.currentItemSlot);
    });

    [Fact]
    public void GrabbingTheHandleCarriesTheStripAndDroppingItFixesItOnTheForearmUntilReset() => Keep(() =>
    {
        Look();
        var strip = Strip.transform;
        var forearm = Vr.Bones.LocalLeftLowerArm;
        var right = Hand("Right");
        // The hand on the handle, fingers along the forearm, away from the slots.
        right.SetPositionAndRotation(strip.Find("Handle").position, Quaternion.LookRotation(strip.up, -strip.forward));
        Controllers.Right.Grip = 1f;
        World.Seconds(Wrist<float>("GrabHoldSeconds").Value + 0.1f);
        Vector3 before = strip.position;
        right.position += Vector3.up * 0.1f;
        World.Seconds(0.1f);
        Assert.True(strip.position.y - before.y > 0.08f);

        Controllers.Right.Grip = 0f;
        World.Seconds(0.1f);
        Assert.Equal(WristPlacement.Fixed, Wrist<WristPlacement>("Placement").Value);
        Assert.NotEqual("", Wrist<string>("SavedPosition").Value);
        Assert.NotEqual("", Wrist<string>("SavedRotation").Value);
        Vector3 onArm = forearm.InverseTransformPoint(strip.position);
        Away();
        Hand("Left").position += new Vector3(0.05f, 0.05f, 0f);
        Look();
        Assert.True((forearm.InverseTransformPoint(strip.position) - onArm).magnitude < 1e-4f);
        Assert.True((strip.position - before).magnitude > 0.05f);

        // The red reset button sits below the first slot.
        Tip(-88f);
        World.Seconds(0.1f);
        Assert.Equal(WristPlacement.FollowEyes, Wrist<WristPlacement>("Placement").Value);
    });

    static int Rebuilt()
    {
        Object.Destroy(Strip.gameObject);
        World.Seconds(0.05f);
        return Strip.GetComponentsInChildren<Image>(true).Count(i => i.name.StartsWith("Slot "));
    }

    [Fact]
    public void TheStripCapsItsSlotsAndFollowsTheEyesWhenTheSavedPoseDoesNotParse() => Keep(() =>
    {
        var hud = HUDManager.Instance;
        var icons = hud.itemSlotIcons;
        try
        {
            Wrist<int>("Slots").Value = 6;
            Player.ItemSlots = new GrabbableObject[3];
            Assert.Equal(3, Rebuilt());
            Player.ItemSlots = new GrabbableObject[4];
            hud.itemSlotIcons = icons.Take(2).ToArray();
            Assert.Equal(2, Rebuilt());
        }
        finally
        {
            hud.itemSlotIcons = icons;
            Wrist<int>("Slots").Value = 4;
            Rebuilt();
        }

        Look();
        Vector3 eyes = Strip.transform.position;
        Wrist<WristPlacement>("Placement").Value = WristPlacement.Fixed;
        Wrist<string>("SavedRotation").Value = "0,0,0,1";
        foreach (string bad in new[] { "0.1,0.2", "0.1,x,0.2" })
        {
            Wrist<string>("SavedPosition").Value = bad;
            World.Seconds(0.1f);
            Assert.True(Strip.gameObject.activeSelf);
            Assert.True((Strip.transform.position - eyes).magnitude < 1e-5f);
        }
    });
}
