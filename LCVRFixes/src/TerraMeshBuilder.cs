using TerraMesh;
using TerraMesh.Utils;
using UnityEngine;

namespace LCVRFixes;

/// <summary>
/// Bridges to TerraMesh (optional), kept separate so TerraMesh is only needed when it's installed.
/// </summary>
internal static class TerraMeshBuilder
{
    /// <summary>
    /// References TerraMesh types, so callers must check TerraMesh is installed first.
    /// </summary>
    public static GameObject Build(Terrain terrain, int maxVertices) =>
        terrain.Meshify(new TerraMeshConfig(
            null, false, true, true, 5f, true, 1, false, false, 0u, 1, 32, 3f,
            maxVertices, true, true, false, false, false, false, 1023, null));
}
