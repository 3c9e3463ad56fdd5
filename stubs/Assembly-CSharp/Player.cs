// Stands in for the game's player controller, its quick menu and the voice chat's player state (plain, no network).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : MonoBehaviour
    {
        // The layers the game's grab ray sees (props, room, interactable objects, vehicles).
        const int InteractableObjectsMask = (1 << 6) | (1 << 8) | (1 << 9) | (1 << 30);

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public ulong playerClientId;
        public string playerUsername;
        public Dissonance.VoicePlayerState voicePlayerState;

        public bool inSpecialInteractAnimation;
        public bool isClimbingLadder;
        public bool inTerminalMenu;
        public EnemyAI inAnimationWithEnemy;
        public bool inVehicleAnimation;
        public bool jetpackControls;
        public bool disablingJetpackControls;
        public bool isTypingChat;
        public bool isUnderwater;

        public CharacterController thisController;
        public Vector3 externalForceAutoFade;
        public float jumpForce = 5f;
        public float fallValue;
        public float fallValueUncapped;
        public bool isFallingNoJump;
        public bool takingFallDamage;

        public Transform lowerSpine;
        public Transform upperSpine;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public AudioSource currentVoiceChatAudioSource;
        public QuickMenuManager quickMenuManager;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool isGrabbingObjectAnimation;
        public bool twoHanded;
        public bool activatingItem;
        public float grabDistance = 3.7f;

        // Stand-in: every slot the server was asked to switch to, in order.
        public List<int> serverSlotRequests = new List<int>();

        private bool throwingObject;
        private float timeSinceSwitchingSlots;

        private void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
        }

        // Makes `slot` the current one and holds its item (after putting `fillSlotWithItem` there, when given).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null)
                ItemSlots[slot] = fillSlotWithItem;

            var previous = currentlyHeldObjectServer;
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;

            if (previous != null && previous != currentlyHeldObjectServer && previous.isHeld)
                previous.PocketItem();

            var held = currentlyHeldObjectServer;
            if (held != null)
                held.isPocketed = false;
            twoHanded = held != null && held.itemProperties != null && held.itemProperties.twoHanded;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToSlotServerRpc(int slot)
        {
            // Only records the slot; nothing reaches a server or changes the held item, whereas a
            // ServerRpc under Unity Netcode for GameObjects is sent to the server and run there.
            serverSlotRequests.Add(slot);
        }

        // Casts from the camera over grabDistance and picks up the grabbable object hit, into the current
        // slot (or the first free one).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (twoHanded || gameplayCamera == null)
                return;

            var cam = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(cam.position, cam.forward), out var hit, grabDistance, InteractableObjectsMask))
                return;

            var item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.heldByEnemy)
                return;

            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0)
                return;

            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            SwitchToItemSlot(slot, item);
        }

        // The footstep surface: the index of the terrain layer that weighs most under the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCurrentMaterialStandingOn()
        {
            var terrain = Terrain.activeTerrain;
            var data = terrain.terrainData;
            Vector3 local = transform.position - terrain.transform.position;
            int x = Mathf.Clamp((int)(local.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
            int z = Mathf.Clamp((int)(local.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);
            float[,,] weights = data.GetAlphamaps(x, z, 1, 1);

            int best = 0;
            for (int i = 1; i < weights.GetLength(2); i++)
                if (weights[0, 0, i] > weights[0, 0, best])
                    best = i;
            return best;
        }
    }
}

public partial class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu()
    {
        isMenuOpen = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseQuickMenu()
    {
        isMenuOpen = false;
    }
}

namespace Dissonance
{
    public partial class VoicePlayerState
    {
        public VoicePlayerState(string name) { Name = name; }

        public string Name { get; }
    }
}
