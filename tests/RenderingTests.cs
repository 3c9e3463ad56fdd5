/*
 * Tests that per-eye rendering is kept in the HDRP pipeline asset while in VR, and that terrains
 * are converted into meshes when rendering per eye, on the shared World. SinglePass reads the
 * asset's private setting, and RenderPipelineManager.RestartCount shows whether the pipeline was
 * rebuilt. Terrain tests build small terrains with MakeTerrain, advance time or call LevelLoaded,
 * then check that the terrain was disabled and a mesh object added. Remove destroys every object
 * and asset a test made. SettingsTests boots fresh hosts over old plugin configs and checks which
 * settings are carried over.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LCVR.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.XR.OpenXR;
using Xunit;

namespace LCVRFixes.Tests;

[Collection("World")]
public class RenderingTests
{
    /// <summary>
    /// Setting this toggle takes effect at once, as the assertions right after each change show.
    /// </summary>
    static ConfigEntry<bool> PerEye => (ConfigEntry<bool>)Chainloader.PluginInfos["jalviria.lcvrfixes"].Instance
        .Config[new ConfigDefinition("Rendering", "RenderEyesSeparately")];

    /// <summary>
    /// Reads xrSettings.singlePass from the current quality pipeline asset through its private
    /// settings field.
    /// </summary>
    static bool SinglePass() => ((RenderPipelineSettings)typeof(HDRenderPipelineAsset)
        .GetField("m_RenderPipelineSettings", BindingFlags.NonPublic | BindingFlags.Instance)
        .GetValue(QualitySettings.renderPipeline)).xrSettings.singlePass;

    [Fact]
    public void EyesRenderSeparatelyAfterLcvrAppliesItsSettingsAndFollowTheToggle()
    {
        Assert.True(VRSession.InVR);
        Assert.Equal(OpenXRSettings.RenderMode.MultiPass, OpenXRSettings.Instance.renderMode);
        var scale = LCVR.Plugin.Config.CameraResolution;
        float old = scale.Value;
        int restarts = RenderPipelineManager.RestartCount;
        try
        {
            // Any changed LCVR setting makes LCVR re-apply its settings; single pass must still
            // end up off, at the cost of exactly one rebuild. Picking a value unlike the old one
            // guarantees a change.
            scale.Value = old == 0.8f ? 0.9f : 0.8f; // LCVR re-applies its settings
            Assert.False(SinglePass());
            Assert.Equal(restarts + 1, RenderPipelineManager.RestartCount);
            World.Frame();
            // After a frame the live pipeline is not single-pass either.
            Assert.False(((HDRenderPipeline)RenderPipelineManager.currentPipeline).singlePass);

            // Turning the toggle off switches single pass back on, with a second rebuild.
            PerEye.Value = false;
            Assert.True(SinglePass());
            Assert.Equal(restarts + 2, RenderPipelineManager.RestartCount);
        }
        finally
        {
            PerEye.Value = true;
            scale.Value = old;
        }
        Assert.False(SinglePass());
    }

    [Fact]
    public void WithOpenXRLeftSinglePassBothEyesStayInOnePassWithAWarning()
    {
        int mark = World.Mark(), restarts = RenderPipelineManager.RestartCount;
        // With OpenXR in single-pass instanced mode, per-eye rendering is not applied: the asset
        // keeps single pass, and since nothing changes, nothing is rebuilt.
        OpenXRSettings.Instance.renderMode = OpenXRSettings.RenderMode.SinglePassInstanced;
        try
        {
            LCVR.Config.ApplySettings();
            Assert.True(SinglePass());
            Assert.Equal(restarts, RenderPipelineManager.RestartCount); // unchanged mode: no rebuild
            Assert.Contains("OpenXR wasn't set up for it", World.LogSince(mark));
        }
        finally
        {
            OpenXRSettings.Instance.renderMode = OpenXRSettings.RenderMode.MultiPass;
            LCVR.Config.ApplySettings();
        }
        Assert.False(SinglePass());
    }

    [Fact]
    public void OutsideVRThePipelineAssetIsNotTouched()
    {
        // Outside VR the toggle must neither change the asset nor rebuild the pipeline.
        VRSession.StopVR();
        World.Frame();
        int restarts = RenderPipelineManager.RestartCount;
        try
        {
            PerEye.Value = false;
            Assert.False(SinglePass());
            Assert.Equal(restarts, RenderPipelineManager.RestartCount);
        }
        finally
        {
            PerEye.Value = true;
            VRSession.StartVR(StartOfRound.Instance);
            World.Frame();
        }
        Assert.False(SinglePass()); // starting VR applies LCVR's settings, then the fix
    }

    // A terrain of the given heightmap size; layer 2 covers most of it, and with trees a prefab with a collider.
    static Terrain MakeTerrain(string name, int resolution, int trees = 0)
    {
        var data = new TerrainData { heightmapResolution = resolution, name = name + "Data" };
        // Layer 0 gets weight 0.3, layer 1 none and layer 2 0.7, which makes layer 2 the most
        // used.
        data.terrainLayers = new[] { Layer(), Layer(), Layer() };
        var map = new float[data.alphamapHeight, data.alphamapWidth, 3];
        for (int y = 0; y < data.alphamapHeight; y++)
            for (int x = 0; x < data.alphamapWidth; x++)
                (map[y, x, 0], map[y, x, 2]) = (0.3f, 0.7f);
        data.SetAlphamaps(0, 0, map);
        if (trees > 0)
        {
            // The prefab carries a BoxCollider so the test can check that the copied trees drop
            // it.
            var prefab = new GameObject(name + "Tree", typeof(BoxCollider));
            data.treePrototypes = new[] { new TreePrototype { prefab = prefab } };
            var instances = new TreeInstance[trees];
            for (int i = 0; i < trees; i++)
                instances[i] = new TreeInstance { position = new Vector3(0.2f * i, 0f, 0.5f), widthScale = 1, heightScale = 1 };
            data.treeInstances = instances;
        }
        var terrain = new GameObject(name).AddComponent<Terrain>();
        terrain.terrainData = data;
        return terrain;
    }

    static TerrainLayer Layer() => new TerrainLayer { diffuseTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false), tileSize = new Vector2(20f, 25f) };

    static void Remove(Terrain terrain, params GameObject[] more)
    {
        var data = terrain.terrainData;
        foreach (var proto in data.treePrototypes)
            UnityEngine.Object.Destroy(proto.prefab);
        foreach (var layer in data.terrainLayers)
            UnityEngine.Object.Destroy(layer.diffuseTexture);
        foreach (var root in more.Append(terrain.gameObject).Where(root => root != null))
        {
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true)) // the meshes the fix made
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
                UnityEngine.Object.Destroy(filter.GetComponent<MeshRenderer>()?.sharedMaterial);
            }
            UnityEngine.Object.Destroy(root);
        }
        UnityEngine.Object.Destroy(data);
        World.Frame();
    }

    /// <summary>
    /// Calls the game's load-complete handler directly, as if a level had just loaded.
    /// </summary>
    static void LevelLoaded() => StartOfRound.Instance.SceneManager_OnLoadComplete1(0, StartOfRound.Instance.currentSceneName);

    [Fact]
    public void TerrainIsReplacedByTerraMeshAfterFiveSecondsAndItsTreesAreCopiedWithoutColliders()
    {
        var terrain = MakeTerrain("Plains", 17, trees: 3);
        GameObject mesh = null;
        try
        {
            // At 4.5 s the terrain is still in place; one more second passes the five-second
            // delay.
            World.Seconds(4.5f);
            Assert.True(terrain.enabled);
            Assert.Null(GameObject.Find("Plains_TerraMesh"));
            World.Seconds(1f);
            Assert.False(terrain.enabled);
            mesh = GameObject.Find("Plains_TerraMesh");
            // 17 × 17 vertices is one per heightmap sample.
            Assert.Equal(17 * 17, mesh.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
            Transform trees = mesh.transform.Find("Trees");
            Assert.Equal(3, trees.childCount);
            Assert.Empty(trees.GetComponentsInChildren<Collider>());
        }
        finally
        {
            Remove(terrain, mesh);
        }
    }

    [Fact]
    public void WhenTerraMeshThrowsTheBuiltInMeshLeavesOutTheHoleAndUsesTheMostUsedLayer()
    {
        var terrain = MakeTerrain("Crater", 400); // 400² vertices is over TerraMesh's cap
        // Cuts a one-cell hole at 101, 101.
        terrain.terrainData.SetHoles(101, 101, new bool[1, 1]);
        int mark = World.Mark();
        try
        {
            World.Frame();
            LevelLoaded(); // present across a level load: converted at once
            World.Frame();
            Assert.False(terrain.enabled);
            Assert.Contains("TerraMesh couldn't convert terrain 'Crater'", World.LogSince(mark));
            var built = terrain.transform.Find("MeshTerrain_Crater");
            Mesh mesh = built.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(201 * 201, mesh.vertices.Length); // 2 samples per quad: 200 quads a side
            // 200 × 200 quads at six indices each, less the single quad under the hole.
            Assert.Equal((200 * 200 - 1) * 6, mesh.triangles.Length);
            Material material = built.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Same(terrain.terrainData.terrainLayers[2].diffuseTexture, material.GetTexture("_BaseColorMap"));
            // The tiling is the terrain's width over the layer's 20 by 25 tile size, so 50 × 20
            // and 40 × 25 both equal 1000.
            Assert.Equal(new Vector2(50f, 40f), material.GetTextureScale("_BaseColorMap"));
        }
        finally
        {
            Remove(terrain);
        }
    }

    [Fact]
    public void ALevelLoadAfterTerrainsWereDestroyedConvertsTheSurvivingOneAtOnce()
    {
        var gone = MakeTerrain("Gone", 9);
        Terrain kept = null;
        GameObject mesh = null;
        try
        {
            World.Frame();
            // Gone exists across this load, so it is converted at once.
            LevelLoaded();
            World.Frame(); // Gone is converted at once
            Remove(gone, GameObject.Find("Gone_TerraMesh"));
            kept = MakeTerrain("Kept", 9);
            // Kept is created after the load and, one frame later, is not yet converted.
            World.Frame();
            Assert.True(kept.enabled);
            LevelLoaded(); // forgets Gone, which it had seen and converted
            World.Frame();
            Assert.False(kept.enabled);
            mesh = GameObject.Find("Kept_TerraMesh");
            Assert.NotNull(mesh);
        }
        finally
        {
            Remove(gone, GameObject.Find("Gone_TerraMesh")); // harmless when already gone
            if (kept != null)
                Remove(kept, mesh);
        }
    }

    [Fact]
    public void FootstepLookupWithNoActiveTerrainNoLongerThrows()
    {
        PlayerControllerB player = StartOfRound.Instance.localPlayerController;
        // There is no terrain in the scene, so the lookup returns 0 instead of throwing.
        Assert.Null(Terrain.activeTerrain);
        Assert.Equal(0, player.GetCurrentMaterialStandingOn());

        var empty = new GameObject("NoData").AddComponent<Terrain>(); // other errors still surface
        try
        {
            Assert.Throws<NullReferenceException>(() => player.GetCurrentMaterialStandingOn());
        }
        finally
        {
            UnityEngine.Object.Destroy(empty.gameObject);
            World.Frame();
        }
    }

    [Fact]
    public void WithPerEyeRenderingOffTerrainIsLeftAlone()
    {
        var terrain = MakeTerrain("Untouched", 9);
        // The toggle is off before any conversion; neither a load nor 5.5 s may then touch the
        // terrain.
        PerEye.Value = false;
        try
        {
            World.Frame();
            LevelLoaded();
            World.Seconds(5.5f);
            Assert.True(terrain.enabled);
            Assert.Null(GameObject.Find("Untouched_TerraMesh"));
        }
        finally
        {
            Remove(terrain);
            PerEye.Value = true;
        }
    }
}

[Collection("World")]
public class SettingsTests
{
    static string Boot(string newConfig)
    {
        // The old plugin config holds two known keys and one unknown key; the old shader config
        // holds FixItems under General.
        string root = World.NewFolder(), config = Path.Combine(root, "config");
        File.WriteAllText(Path.Combine(config, "jdoe.lcvrfixes.cfg"),
            "[Arms]\nArmReach = 0.8\n\n[Interactions]\nBodyGrabPoints = true\nNoSuchSetting = 3\n");
        File.WriteAllText(Path.Combine(config, "jdoe.vrshaderfix.cfg"), "[General]\nFixItems = false\n");
        if (newConfig != null)
            File.WriteAllText(Path.Combine(config, "jalviria.lcvrfixes.cfg"), newConfig);
        string log = World.RunHost(root);
        // The log is prepended to the config text so one string serves both kinds of assertion,
        // and blank lines are collapsed.
        return log + File.ReadAllText(Path.Combine(config, "jalviria.lcvrfixes.cfg")).Replace("\n\n", "\n");
    }

    [Fact]
    public void FirstBootCopiesTheOldPluginsSettingsAndTheFixesUseThem()
    {
        string result = Boot(null);
        // 3 counts ArmReach, BodyGrabPoints and FixItems; the unknown key is dropped, and FixItems
        // moves to the Shaders section.
        Assert.Contains("Copied 3 setting(s)", result);
        Assert.Matches(@"\[Arms\][^\[]*\nArmReach = 0\.8\n", result);
        Assert.Matches(@"\[Interactions\][^\[]*\nBodyGrabPoints = true\n", result);
        Assert.Matches(@"\[Shaders\][^\[]*\nFixItems = false\n", result);
        Assert.DoesNotContain("NoSuchSetting", result);
        // The copied BodyGrabPoints true is already in use at this boot.
        Assert.Contains("Applied body grab points", result);
    }

    [Fact]
    public void AnExistingConfigIsNotOverwrittenByTheOldOnes()
    {
        // With a new config already present, nothing is copied, so BodyGrabPoints keeps its
        // default false.
        string result = Boot("[Arms]\nArmReach = 0.5\n");
        Assert.DoesNotContain("from the old LCVRFixes", result);
        Assert.Matches(@"\nArmReach = 0\.5\n", result);
        Assert.Matches(@"\nBodyGrabPoints = false\n", result);
        Assert.DoesNotContain("Applied body grab points", result);
    }
}
