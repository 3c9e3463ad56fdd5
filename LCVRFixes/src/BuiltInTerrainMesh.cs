using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LCVRFixes;

/// <summary>
/// A mesh built from a Terrain's own data: its heights, its holes and its most-used
/// layer.
/// </summary>
internal static class BuiltInTerrainMesh
{
    /// <summary>
    /// The most mesh quads per side.
    /// </summary>
    const int MaxQuads = 255;

    public static GameObject Build(Terrain terrain)
    {
        var data = terrain.terrainData;
        int resolution = data.heightmapResolution;
        var size = data.size;
        var heights = data.GetHeights(0, 0, resolution, resolution);

        // This is the number of heightmap samples per mesh quad, chosen so no side exceeds
        // MaxQuads. E.g. resolution 513: 512 / 255 rounds up to 3, quadsPerSide = 171, side = 172
        // vertices.
        int samplesPerQuad = Mathf.Max(1, Mathf.CeilToInt((resolution - 1) / (float)MaxQuads));
        int quadsPerSide = Mathf.CeilToInt((resolution - 1f) / samplesPerQuad);
        int side = quadsPerSide + 1;
        var vertices = new Vector3[side * side];
        var uvs = new Vector2[side * side];

        for (int z = 0; z < side; z++)
        {
            // The last row and column are clamped to the edge, so the last quad can be shorter:
            // column 171 would read sample 513 and reads 512 instead.
            int hz = Mathf.Min(z * samplesPerQuad, resolution - 1);

            for (int x = 0; x < side; x++)
            {
                int hx = Mathf.Min(x * samplesPerQuad, resolution - 1);
                float u = hx / (float)(resolution - 1), v = hz / (float)(resolution - 1);

                vertices[z * side + x] = new Vector3(u * size.x, heights[hz, hx] * size.y, v * size.z);
                uvs[z * side + x] = new Vector2(u, v);
            }
        }

        int holes = data.holesResolution;
        var holed = holes > 0 ? data.GetHoles(0, 0, holes, holes) : null;
        var triangles = new List<int>(quadsPerSide * quadsPerSide * 6);

        for (int cz = 0; cz < quadsPerSide; cz++)
        for (int cx = 0; cx < quadsPerSide; cx++)
        {
            if (holed != null)
            {
                // the terrain's holes are left out
                int hx = Mathf.Min(cx * samplesPerQuad + samplesPerQuad / 2, holes - 1);
                int hz = Mathf.Min(cz * samplesPerQuad + samplesPerQuad / 2, holes - 1);

                // GetHoles gives false where there is a hole, so such quads get no triangles.
                if (!holed[hz, hx])
                    continue;
            }

            int i = cz * side + cx;

            // Triangles wind clockwise seen from above, Unity's front face, so the surface faces
            // up.
            triangles.Add(i); triangles.Add(i + side); triangles.Add(i + 1);
            triangles.Add(i + 1); triangles.Add(i + side); triangles.Add(i + side + 1);
        }

        // Indices are 32-bit because up to 256 × 256 vertices is more than 16-bit indices address.
        var mesh = new Mesh
        {
            name = "MeshTerrain_" + terrain.name,
            indexFormat = IndexFormat.UInt32,
        };
        mesh.vertices = vertices;
        mesh.uv = uvs;
        // Triangles are set after the vertices they index; tangents come after the normals and UVs
        // they are computed from.
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        var go = new GameObject("MeshTerrain_" + terrain.name)
        {
            // the terrain's heights are local to its position
            transform = { position = terrain.transform.position },
        };

        go.transform.SetParent(terrain.transform.parent ?? terrain.transform, true);
        go.layer = terrain.gameObject.layer;
        go.tag = terrain.gameObject.tag;

        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = GroundMaterial(data, size);
        renderer.renderingLayerMask = terrain.renderingLayerMask; // HDRP terrain lighting layers

        return go;
    }

    /// <summary>
    /// HDRP/Lit with the most-painted layer repeated across it, or a plain ground
    /// colour when there is no such layer.
    /// </summary>
    static Material GroundMaterial(TerrainData data, Vector3 size)
    {
        var lit = Shader.Find("HDRP/Lit")
            ?? throw new System.InvalidOperationException("The HDRP/Lit shader is missing");

        var material = new Material(lit) { name = "MeshTerrain (built-in)" };
        material.SetFloat("_Smoothness", 0);
        material.SetFloat("_Metallic", 0);

        var layer = MostUsedLayer(data);

        // E.g. a 1000 m wide terrain with 15 m tiles repeats 66.7 times. Tile sizes of 0.01 or
        // less repeat once, avoiding a divide by near zero.
        if (layer != null && layer.diffuseTexture != null)
        {
            // tileSize is metres per repeat; the texture scale is repeats across the terrain
            var tiling = new Vector2(
                layer.tileSize.x > 0.01f ? size.x / layer.tileSize.x : 1,
                layer.tileSize.y > 0.01f ? size.z / layer.tileSize.y : 1);

            material.SetTexture("_BaseColorMap", layer.diffuseTexture);
            material.SetTextureScale("_BaseColorMap", tiling);
        }
        else
            material.SetColor("_BaseColor", new Color(0.35f, 0.33f, 0.30f));

        return material;
    }

    static TerrainLayer MostUsedLayer(TerrainData data)
    {
        var layers = data.terrainLayers;

        if (layers == null || layers.Length == 0)
            return null;

        if (layers.Length == 1 || data.alphamapWidth <= 0 || data.alphamapHeight <= 0)
            return layers[0];

        // coverage summed over the alphamap, sampled on a grid of about 64 a side
        var alphamaps = data.GetAlphamaps(0, 0, data.alphamapWidth, data.alphamapHeight);
        // This guards against the alphamap having fewer layers than terrainLayers.
        int count = Mathf.Min(layers.Length, alphamaps.GetLength(2));
        var coverage = new float[count];
        // Width 512 gives step 8, so 64 × 64 samples; the same step is used on both axes.
        int step = Mathf.Max(1, data.alphamapWidth / 64);

        for (int y = 0; y < alphamaps.GetLength(0); y += step)
        for (int x = 0; x < alphamaps.GetLength(1); x += step)
        for (int i = 0; i < count; i++)
            coverage[i] += alphamaps[y, x, i];

        int best = 0;

        // Ties keep the earlier layer.
        for (int i = 1; i < count; i++)
            if (coverage[i] > coverage[best])
                best = i;

        return layers[best];
    }
}
