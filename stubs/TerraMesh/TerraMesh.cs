// Stand-in for the TerraMesh mod: turns a terrain's heightmap into a mesh object, one vertex per sample.
using System;
using BepInEx;
using TerraMesh.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace TerraMesh
{
    [BepInPlugin("voxx.TerraMesh", "TerraMesh", "1.0.0")]
    public class TerraMeshPlugin : BaseUnityPlugin
    {
    }

    public static class TerraMeshExtensions
    {
        public static GameObject Meshify(this Terrain terrain, TerraMeshConfig config)
        {
            TerrainData data = terrain.terrainData;
            int res = data.heightmapResolution;
            if (res * res > config.maxVertices)
            {
                throw new InvalidOperationException($"{res * res} vertices exceed the cap of {config.maxVertices}");
            }
            float[,] heights = data.GetHeights(0, 0, res, res);
            var vertices = new Vector3[res * res];
            var triangles = new int[(res - 1) * (res - 1) * 6];
            for (int z = 0, t = 0; z < res; z++)
            {
                for (int x = 0; x < res; x++)
                {
                    vertices[z * res + x] = Vector3.Scale(data.size, new Vector3(x / (res - 1f), heights[z, x], z / (res - 1f)));
                    if (x < res - 1 && z < res - 1)
                    {
                        int i = z * res + x;
                        triangles[t++] = i; triangles[t++] = i + res; triangles[t++] = i + 1;
                        triangles[t++] = i + 1; triangles[t++] = i + res; triangles[t++] = i + res + 1;
                    }
                }
            }
            var mesh = new Mesh { name = terrain.name + "_TerraMesh", indexFormat = IndexFormat.UInt32, vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(terrain.name + "_TerraMesh");
            go.transform.SetPositionAndRotation(terrain.transform.position, terrain.transform.rotation);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }
}

namespace TerraMesh.Utils
{
    public class TerraMeshConfig
    {
        public readonly int maxVertices;

        public TerraMeshConfig(object material, bool a, bool b, bool c, float d, bool e, int f, bool g, bool h, uint i,
            int j, int k, float l, int maxVertices, bool m, bool n, bool o, bool p, bool q, bool r, int layers, object s)
        {
            this.maxVertices = maxVertices;
        }
    }
}
