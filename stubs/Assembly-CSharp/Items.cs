// Stands in for the game's items: item data, grabbable objects, the shovel, the flashlight and dead bodies (plain).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public partial class Item : ScriptableObject
{
    public int itemId;
    public AudioClip grabSFX;
    public bool twoHanded;
    // Where the item sits relative to the transform it is held by.
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
}

public partial class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool heldByEnemy;
    public bool isBeingUsed;
    public PlayerControllerB playerHeldBy;
    // The transform a held item follows (e.g. a hand); none means it stays where it is.
    public Transform parentObject;

    // The held item's per-frame update: it follows what holds it, at its item's offsets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!isHeld || parentObject == null)
            return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PocketItem()
    {
        isPocketed = true;
    }
}

public partial class Shovel : GrabbableObject
{
}

public partial class FlashlightItem : GrabbableObject
{
    // A pocketed flashlight that is on lights the holder's helmet instead.
    public bool usingPlayerHelmetLight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        if (!on)
            usingPlayerHelmetLight = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PocketItem()
    {
        base.PocketItem();
        usingPlayerHelmetLight = isBeingUsed;
    }
}

public partial class RagdollGrabbableObject : GrabbableObject
{
    // The limb a body is carried by unless something else is chosen (the chest).
    public const int DefaultLimb = 5;

    public DeadBodyInfo ragdoll;
    private bool bodySetToHold;

    // Once held, the body is set to be carried by its default limb; dropped, it is let go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ragdoll == null)
            return;

        if (isHeld && !bodySetToHold)
        {
            bodySetToHold = true;
            ragdoll.attachedLimb = ragdoll.bodyParts[Mathf.Min(DefaultLimb, ragdoll.bodyParts.Length - 1)];
        }
        else if (!isHeld && bodySetToHold)
        {
            bodySetToHold = false;
            ragdoll.attachedLimb = null;
        }
    }
}

public partial class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public Rigidbody attachedLimb;
    public GrabbableObject grabBodyObject;
    public bool deactivated;
}
