/*
 * Each frame while separate-eye rendering is active, Guard's LateUpdate runs Sweep, which disables
 * active terrains that have outlived the grace period or survived a level load, queues them, and
 * converts one per frame. Convert builds a ground mesh through TerraMesh or the built-in builder,
 * then starts CopyTrees on the Guard so trees are copied across later frames. The shared sets keep
 * a terrain from being queued twice: seen holds first-sighting records, busy marks queued or
 * converting terrains, and done marks finished ones. LevelLoaded prunes destroyed terrains from
 * these sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LCVR.Managers;
using UnityEngine;
using UnityEngine.XR.OpenXR;

namespace LCVRFixes;

/// <summary>
/// While each eye renders separately, draws moon terrain as a mesh so both eyes show it.
/// Terrain that has been active past a grace period (or that was present across a level load)
/// is disabled and converted with TerraMesh, or a built-in heightmap mesh when TerraMesh is
/// missing or fails; its trees are copied over afterwards.
/// </summary>
internal static class TerrainMeshes
{
    /// <summary>
    /// Vertex cap handed to TerraMesh; the built-in builder does not receive it.
    /// </summary>
    private const int MaxVertices = 150_000;
    private const int TreesPerFrame = 100;
    /// <summary>How long a terrain must have been seen before it's converted.</summary>
    private const float Grace = 5f;

    private static bool hasTerraMesh;
    private static int levelLoadedFrame = -1;

    private const bool Forced = false;

    /// <summary>Use the simpler built-in heightmap mesh even when TerraMesh is installed.</summary>
    private const bool ForceBuiltIn = false;

    private static readonly List<Terrain> drawing = new();
    private static readonly List<Terrain> gone = new();
    private static readonly Dictionary<Terrain, Seen> seen = new();
    private static readonly HashSet<Terrain> busy = new();
    private static readonly HashSet<Terrain> done = new();
    private static readonly Queue<Waiting> waiting = new();

    /// <summary>
    /// Same conditions RenderEyesSeparately needs before it switches to multi-pass, so terrain is
    /// only replaced when each eye really renders alone.
    /// </summary>
    private static bool Active =>
        VRSession.InVR
        && Plugin.RenderEyesSeparatelyToggle.Value
        && OpenXRSettings.Instance.renderMode == OpenXRSettings.RenderMode.MultiPass;

    public static void Apply()
    {
        // Checks BepInEx's loaded plugins by GUID, so TerraMeshBuilder is only called when
        // TerraMesh is present.
        hasTerraMesh = Chainloader.PluginInfos.ContainsKey("voxx.TerraMesh");
        if (!hasTerraMesh)
            Plugin.Log.LogInfo("TerraMesh isn't installed; terrain will use the simpler built-in mesh");

        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(StartOfRound), "SceneManager_OnLoadComplete1"),
            postfix: new HarmonyMethod(typeof(TerrainMeshes), nameof(LevelLoaded)));

        // Footstep material lookup throws NullReferenceException once no terrain is active.
        Plugin.Harmony.Patch(
            AccessTools.Method(typeof(PlayerControllerB), "GetCurrentMaterialStandingOn"),
            finalizer: new HarmonyMethod(typeof(TerrainMeshes), nameof(FootstepFinalizer)));
    }

    /// <summary>
    /// Returning null from a Harmony finalizer swallows the exception; any other exception, or a
    /// null-reference while some terrain is still active, is rethrown unchanged.
    /// </summary>
    private static Exception? FootstepFinalizer(Exception? __exception)
    {
        if (__exception is NullReferenceException && Terrain.activeTerrain == null)
            return null;
        return __exception;
    }

    /// <summary>Forgets destroyed terrains after a level load.</summary>
    private static void LevelLoaded()
    {
        // Sweep compares this against each terrain's first-seen frame. A terrain first seen at
        // frame 500 with a load at frame 520 is converted at frame 521 without waiting out the
        // grace period.
        levelLoadedFrame = Time.frameCount;
        // Destroyed keys are gathered into a scratch list first because a dictionary can't be
        // changed while its keys are enumerated; Unity's == null is true for destroyed objects
        // still held as keys.
        gone.Clear();
        foreach (var terrain in seen.Keys)
            if (terrain == null)
                gone.Add(terrain);
        foreach (var terrain in gone)
            seen.Remove(terrain);
        gone.Clear();
        done.RemoveWhere(terrain => terrain == null);
    }

    private static void Sweep(MonoBehaviour host)
    {
        // The list is reused each sweep and cleared afterwards so it carries no stale terrains
        // into the next frame.
        Terrain.GetActiveTerrains(drawing);
        foreach (var terrain in drawing)
        {
            if (terrain == null)
                continue;

            // Terrains without data can't be meshed, so they are only disabled and never queued.
            if (terrain.terrainData == null)
            {
                terrain.enabled = false;
                continue;
            }

            if (!seen.TryGetValue(terrain, out var record))
                seen[terrain] = record = new Seen { frame = Time.frameCount, time = Time.unscaledTime };

            // Terrains already queued or finished skip the grace check, so if something re-enables
            // them they are disabled again on the next sweep.
            bool handled = done.Contains(terrain) || busy.Contains(terrain);
            bool survivedLoad = levelLoadedFrame >= record.frame && Time.frameCount > levelLoadedFrame;
            if (!handled && !survivedLoad && Time.unscaledTime - record.time < Grace)
                continue;

            // Draw flags are read before disabling so the queued work knows whether to build
            // ground, trees or both.
            bool drawGround = terrain.drawHeightmap, drawTrees = terrain.drawTreesAndFoliage;
            terrain.enabled = false;
            // HashSet.Add returns false for a terrain already in busy, so each terrain is queued
            // at most once.
            if (!handled && busy.Add(terrain))
                waiting.Enqueue(new Waiting { terrain = terrain, ground = drawGround, trees = drawTrees });
        }
        drawing.Clear();

        // One conversion per frame.
        if (waiting.Count > 0)
        {
            var next = waiting.Dequeue();
            if (next.terrain != null)
            {
                Convert(next.terrain, host, next.ground, next.trees);
                return;
            }
            // A dequeued terrain that was destroyed while waiting is dropped, and destroyed
            // entries are purged from busy.
            busy.RemoveWhere(terrain => terrain == null);
        }
    }

    private static void Convert(Terrain terrain, MonoBehaviour host, bool ground, bool trees)
    {
        string name = terrain.name;
        try
        {
            GameObject? mesh = null;

            if (ground)
            {
                if (hasTerraMesh)
                {
                    try
                    {
                        mesh = TerraMeshBuilder.Build(terrain, MaxVertices);
                    }
                    catch (Exception exception)
                    {
                        Plugin.Log.LogWarning($"TerraMesh couldn't convert terrain '{name}' ({exception.GetType().Name}: {exception.Message}); using the built-in mesh");
                    }

                    // Checked after the TerraMesh attempt: if the terrain is gone, any built mesh
                    // is destroyed and nothing else runs, though finally still clears busy.
                    if (terrain == null)
                    {
                        if (mesh != null)
                            UnityEngine.Object.Destroy(mesh);
                        return;
                    }
                }

                bool builtIn = mesh == null;
                if (builtIn)
                    mesh = BuiltInTerrainMesh.Build(terrain);
                Plugin.Log.LogInfo($"Drew terrain '{name}' as a mesh so both eyes show it" + (builtIn ? " (built-in mesh)" : ""));
            }

            // Added even when ground wasn't built, so a tree-only terrain is not queued again.
            done.Add(terrain);

            // Trees go under the new mesh, or, with no mesh, under the terrain's parent (or the
            // terrain itself when it has no parent).
            if (trees && terrain.terrainData.treeInstanceCount > 0 && host != null)
                host.StartCoroutine(CopyTrees(terrain, mesh != null
                    ? mesh.transform
                    : (terrain.transform.parent ?? terrain.transform)));
        }
        catch (Exception exception)
        {
            // On failure the terrain is still marked done, so it stays disabled and is not retried
            // every frame.
            if (terrain != null)
                done.Add(terrain);
            Plugin.Log.LogError($"Couldn't draw terrain '{name}' as a mesh, so its ground is invisible on this moon (both eyes keep working): {exception}");
        }
        finally
        {
            busy.Remove(terrain);
        }
    }

    /// <summary>
    /// Spawns a copy of each of the terrain's trees, chunked across frames.
    /// </summary>
    private static IEnumerator CopyTrees(Terrain source, Transform parent)
    {
        var name = source.name;
        var data = source.terrainData;
        var prototypes = data.treePrototypes;
        var trees = data.treeInstances;
        var origin = source.transform.position;
        var size = data.size;

        var root = new GameObject("Trees").transform;
        root.SetParent(parent, false);
        root.position = origin;
        root.rotation = Quaternion.identity;

        int count = 0;
        for (int i = 0; i < trees.Length; i++)
        {
            // A destroyed root means the copies are gone too, so the coroutine stops instead of
            // spawning orphans.
            if (root == null)
                yield break;   // the map scene unloaded mid-copy

            var instance = trees[i];
            var prototype = instance.prototypeIndex >= 0 && instance.prototypeIndex < prototypes.Length
                ? prototypes[instance.prototypeIndex].prefab : null;
            if (prototype == null)
                continue;

            try
            {
                var copy = UnityEngine.Object.Instantiate(prototype, root);
                // Tree positions are normalised to the terrain size. Position (0.5, 0, 0.25) with
                // size (1000, 600, 1000) and origin (-500, 0, -500) gives (0, 0, -250).
                copy.transform.position = Vector3.Scale(instance.position, size) + origin;
                // Instance rotation is stored in radians about the vertical axis.
                copy.transform.rotation = Quaternion.Euler(0f, instance.rotation * Mathf.Rad2Deg, 0f);
                copy.transform.localScale = Vector3.Scale(prototype.transform.localScale,
                    new Vector3(instance.widthScale, instance.heightScale, instance.widthScale));

                // Colliders are removed so the copies are purely visual.
                foreach (var collider in copy.GetComponentsInChildren<Collider>())
                    UnityEngine.Object.Destroy(collider);
                ++count;
            }
            catch (Exception exception)
            {
                Plugin.ReportOnce("terrain as mesh (trees)", exception);
                // The first failed copy ends the whole copy for this terrain; trees already
                // spawned remain.
                yield break;
            }

            // Only successful copies count, so the coroutine yields after every 100 trees actually
            // spawned, not every 100 instances scanned.
            if (count % TreesPerFrame == 0)
                yield return null;
        }
        Plugin.Log.LogInfo($"Copied {count} trees from terrain '{name}'");
    }

    /// <summary>
    /// Exceptions are caught and reported once, so a failing sweep doesn't throw every frame.
    /// </summary>
    internal class Guard : MonoBehaviour
    {
        private void LateUpdate()
        {
            try
            {
                if (Active)
                    Sweep(this);
            }
            catch (Exception exception)
            {
                Plugin.ReportOnce("terrain as mesh", exception);
            }
        }
    }

    /// <summary>
    /// Unscaled time keeps the grace period independent of Time.timeScale.
    /// </summary>
    private struct Seen { public int frame; public float time; }
    private struct Waiting { public Terrain terrain; public bool ground, trees; }
}
