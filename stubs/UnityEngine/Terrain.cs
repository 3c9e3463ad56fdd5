// Stand-in for the Unity engine's terrain (plain data: heights, holes, alphamaps, layers and trees; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        /// <summary>
        /// This stub fixes this at true with no setter, while Unity's Terrain.drawHeightmap can be
        /// set.
        /// </summary>
        public bool drawHeightmap { get; } = true;
        /// <summary>
        /// This stub fixes this at true with no setter, while Unity's Terrain.drawTreesAndFoliage
        /// can be set.
        /// </summary>
        public bool drawTreesAndFoliage { get; } = true;
        /// <summary>
        /// This stub fixes this at 1 with no setter, while Unity's Terrain.renderingLayerMask can
        /// be set.
        /// </summary>
        public uint renderingLayerMask { get; } = 1;

        // The first enabled terrain on an active object.
        public static Terrain activeTerrain => Array.Find(FindObjectsOfType<Terrain>(), t => t.isActiveAndEnabled);

        public static void GetActiveTerrains(List<Terrain> terrainList)
        {
            terrainList.Clear();
            terrainList.AddRange(Array.FindAll(FindObjectsOfType<Terrain>(), t => t.isActiveAndEnabled));
        }
    }

    // Heights are [z, x] in 0..1; holes are [z, x] with true = solid; alphamaps are [y, x, layer].
    // Any heightmapResolution of 2 or more is accepted; changing it resets heights and holes.
    public partial class TerrainData : Object
    {
        int m_HeightmapResolution;
        int m_AlphamapResolution = 16;
        float[,] heights;
        bool[,] holes;
        float[,,] alphamaps = new float[0, 0, 0];
        TerrainLayer[] layers = new TerrainLayer[0];
        TreePrototype[] prototypes = new TreePrototype[0];
        TreeInstance[] trees = new TreeInstance[0];

        public TerrainData()
        {
            heightmapResolution = 33;
        }

        /// <summary>
        /// This stub fixes the size with no setter, while Unity's TerrainData.size can be set.
        /// </summary>
        public Vector3 size { get; } = new Vector3(1000f, 600f, 1000f);

        public int heightmapResolution
        {
            get => m_HeightmapResolution;
            set
            {
                // This stub keeps any value of 2 or more as given. Unity instead clamps
                // heightmapResolution to the range 33 to 4097 and rounds it to a power of two plus
                // one.
                m_HeightmapResolution = Math.Max(2, value);
                heights = new float[m_HeightmapResolution, m_HeightmapResolution];
                holes = new bool[holesResolution, holesResolution];
                for (int z = 0; z < holesResolution; z++)
                    for (int x = 0; x < holesResolution; x++)
                        holes[z, x] = true;
            }
        }

        public int holesResolution => m_HeightmapResolution - 1;

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            Check(xBase, yBase, width, height, m_HeightmapResolution, m_HeightmapResolution);
            var result = new float[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                    result[z, x] = heights[yBase + z, xBase + x];
            return result;
        }

        public bool[,] GetHoles(int xBase, int yBase, int width, int height)
        {
            Check(xBase, yBase, width, height, holesResolution, holesResolution);
            var result = new bool[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                    result[z, x] = holes[yBase + z, xBase + x];
            return result;
        }

        public void SetHoles(int xBase, int yBase, bool[,] holes)
        {
            Check(xBase, yBase, holes.GetLength(1), holes.GetLength(0), holesResolution, holesResolution);
            for (int z = 0; z < holes.GetLength(0); z++)
                for (int x = 0; x < holes.GetLength(1); x++)
                    this.holes[yBase + z, xBase + x] = holes[z, x];
        }

        public int alphamapWidth => m_AlphamapResolution;
        public int alphamapHeight => m_AlphamapResolution;
        public int alphamapLayers => alphamaps.GetLength(2);

        // New layers start empty; the first layer covers everything when there were none before.
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])layers.Clone();
            set
            {
                layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                Resize(layers.Length);
            }
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            Check(x, y, width, height, alphamapWidth, alphamapHeight);
            int count = alphamapLayers;
            var result = new float[height, width, count];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < count; l++)
                        result[j, i, l] = alphamaps[y + j, x + i, l];
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            Check(x, y, map.GetLength(1), map.GetLength(0), alphamapWidth, alphamapHeight);
            if (map.GetLength(2) != alphamapLayers)
                throw new ArgumentException("The alphamap has " + map.GetLength(2) + " layers; the terrain has " + alphamapLayers);
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < alphamapLayers; l++)
                        alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        public TreePrototype[] treePrototypes
        {
            get => (TreePrototype[])prototypes.Clone();
            set => prototypes = value != null ? (TreePrototype[])value.Clone() : new TreePrototype[0];
        }

        public TreeInstance[] treeInstances
        {
            get => (TreeInstance[])trees.Clone();
            set => trees = value != null ? (TreeInstance[])value.Clone() : new TreeInstance[0];
        }

        public int treeInstanceCount => trees.Length;

        void Resize(int layerCount)
        {
            int r = m_AlphamapResolution;
            var next = new float[r, r, layerCount];
            int kept = Math.Min(layerCount, alphamaps.GetLength(2));
            for (int j = 0; j < r; j++)
                for (int i = 0; i < r; i++)
                {
                    for (int l = 0; l < kept; l++)
                        next[j, i, l] = alphamaps[j, i, l];
                    if (kept == 0 && layerCount > 0)
                        next[j, i, 0] = 1f;
                }
            alphamaps = next;
        }

        static void Check(int x, int y, int width, int height, int limitX, int limitY)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > limitX || y + height > limitY)
                throw new ArgumentException("The area (" + x + ", " + y + ", " + width + ", " + height + ") is outside the terrain data");
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (TerrainData)base.CloneForInstantiate();
            copy.heights = (float[,])heights.Clone();
            copy.holes = (bool[,])holes.Clone();
            copy.alphamaps = (float[,,])alphamaps.Clone();
            return copy;
        }
    }

    public partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
    }

    public partial class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    public partial struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public int prototypeIndex;
    }
}
