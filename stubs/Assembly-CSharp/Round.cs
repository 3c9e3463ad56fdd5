// Stands in for the game's round, HUD, round manager, build mode and dungeon generator (plain); GameHost is stand-in only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

public partial class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject playerPrefab;
    public string currentSceneName;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (localPlayerController == null && allPlayerScripts.Length > 0)
            localPlayerController = allPlayerScripts[0];
        UpdatePlayerVoiceEffects();
    }

    private void Update()
    {
        UpdatePlayerVoiceEffects();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this))
            Instance = null;
    }

    // A level has finished loading.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SceneManager_OnLoadComplete1(ulong clientId, string sceneName)
    {
        currentSceneName = sceneName;
    }

    // The game's voice effects: every player's voice is heard plainly (no low-pass override).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects()
    {
        foreach (var player in allPlayerScripts)
        {
            if (player == null || player.currentVoiceChatAudioSource == null)
                continue;
            var occlude = player.currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
            if (occlude != null)
                occlude.overridingLowPass = false;
        }
    }
}

public partial class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public Image[] itemSlotIcons = new Image[0];
    public Image[] itemSlotIconFrames = new Image[0];

    private void Awake() => Instance = this;
    private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}

public partial class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    public bool dungeonCompletedGenerating;
    public DunGen.RuntimeDungeon dungeonGenerator;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}

public partial class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;

    // Stand-in: the argument of every CancelBuildMode call, in order.
    public List<bool> cancelRequests = new List<bool>();

    private void Awake() => Instance = this;
    private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelBuildMode(bool cancelBeforePlacement)
    {
        cancelRequests.Add(cancelBeforePlacement);
    }
}

namespace DunGen
{
    public partial class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public partial class DungeonGenerator
    {
        public GameObject Root;
        public Graph.DungeonFlow DungeonFlow;
    }
}

namespace DunGen.Graph
{
    public partial class DungeonFlow : ScriptableObject
    {
    }
}

// Stand-in only: starts a round the way the game would once a lobby loads.
public static class GameHost
{
    static readonly List<GameObject> roundObjects = new List<GameObject>();
    static Shader lit, skin;

    // Builds the round (its Start runs on the next Engine.Step). An earlier round's objects are destroyed.
    public static StartOfRound StartRound(int playerCount)
    {
        foreach (var old in roundObjects)
            if (old != null)
                Object.Destroy(old);
        roundObjects.Clear();

        var round = Root("StartOfRound").AddComponent<StartOfRound>();
        var quickMenu = Root("QuickMenu").AddComponent<QuickMenuManager>();

        round.allPlayerScripts = new PlayerControllerB[playerCount];
        for (int i = 0; i < playerCount; i++)
            round.allPlayerScripts[i] = MakePlayer(i, quickMenu);
        round.localPlayerController = playerCount > 0 ? round.allPlayerScripts[0] : null;
        round.playerPrefab = MakePlayerPrefab();

        var hud = Root("HUD").AddComponent<HUDManager>();
        hud.itemSlotIcons = new Image[4];
        hud.itemSlotIconFrames = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            hud.itemSlotIconFrames[i] = MakeImage(hud.transform, "Slot" + i);
            hud.itemSlotIcons[i] = MakeImage(hud.itemSlotIconFrames[i].transform, "Icon");
            hud.itemSlotIcons[i].enabled = false;
        }

        var manager = Root("RoundManager").AddComponent<RoundManager>();
        manager.dungeonGenerator = manager.gameObject.AddComponent<DunGen.RuntimeDungeon>();
        // The interior generated with the round: one tile on the game's lit shader.
        var interior = Root("Interior");
        interior.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(lit) { name = "Wall" } };
        manager.dungeonGenerator.Generator.Root = interior;
        manager.dungeonCompletedGenerating = true;
        Root("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        return round;
    }

    static GameObject Root(string name)
    {
        var go = new GameObject(name);
        roundObjects.Add(go);
        return go;
    }

    static Transform Child(Transform parent, string name, float height)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(0f, height, 0f);
        return t;
    }

    static PlayerControllerB MakePlayer(int slot, QuickMenuManager quickMenu)
    {
        var go = Root("Player" + slot);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = new Vector3(3f * slot, 0f, 0f);

        var controller = go.AddComponent<CharacterController>();
        // Unity's CharacterController.isGrounded is read-only and is set only by Move; assigning
        // it works with this stub's CharacterController alone, and it lets a fresh player count as
        // standing.
        controller.isGrounded = true;

        var player = go.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)slot;
        player.playerUsername = "Player" + slot;
        player.isPlayerControlled = true;
        player.voicePlayerState = new Dissonance.VoicePlayerState("Player" + slot + "Voice");
        player.thisController = controller;
        player.playerBodyAnimator = go.AddComponent<Animator>();
        player.gameplayCamera = Child(go.transform, "PlayerCamera", 1.6f).gameObject.AddComponent<Camera>();
        player.lowerSpine = Child(go.transform, "LowerSpine", 0.9f);
        player.upperSpine = Child(go.transform, "UpperSpine", 1.3f);
        var voice = Child(go.transform, "Voice", 1.6f).gameObject;
        player.currentVoiceChatAudioSource = voice.AddComponent<AudioSource>();
        voice.AddComponent<OccludeAudio>();
        player.quickMenuManager = quickMenu;
        player.ItemSlots = new GrabbableObject[4];
        player.grabDistance = 3.7f;
        return player;
    }

    // The player model asset: inactive, its renderers on the game's shaders.
    static GameObject MakePlayerPrefab()
    {
        // Unity's Shader has no public constructor (shaders come from Shader.Find or from assets);
        // here each shader is made by name once and then shared by the materials of every later
        // round.
        lit = lit != null ? lit : new Shader("HDRP/Lit");
        skin = skin != null ? skin : new Shader("Shader Graphs/Skin");

        var prefab = Root("PlayerPrefab");
        prefab.SetActive(false);
        var body = Child(prefab.transform, "Body", 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMaterials = new[] { new Material(lit) { name = "Suit" }, new Material(skin) { name = "Skin" } };
        return prefab;
    }

    static Image MakeImage(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        return go.AddComponent<Image>();
    }
}
