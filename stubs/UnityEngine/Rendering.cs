// Stand-in for the Unity engine's renderers, meshes, materials, shaders and textures (plain data, nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] materials = new Material[0];

        public uint renderingLayerMask { get; set; }

        // Like Unity: the getter hands out a new array, so edits count only when assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                var copy = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                copy[0] = value;
                materials = copy;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        // Like Unity, arrays go in and out as copies, and bad input is logged and ignored.
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16-bit indices.");
                else
                    m_Vertices = (Vector3[])value.Clone();
            }
        }

        /// <summary>
        /// The length is not checked against the vertex count, unlike Unity, which logs an error
        /// when the uv count and vertex count differ.
        /// </summary>
        public Vector2[] uv { get; set; }

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                if (value.Length % 3 != 0 || Array.Exists(value, i => i < 0 || i >= m_Vertices.Length))
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                else
                    m_Triangles = (int[])value.Clone();
            }
        }

        // Nothing reads normals, tangents or bounds here.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public partial class Shader : Object
    {
        static readonly List<Shader> loaded = new List<Shader>();

        // Stand-in: a shader exists once made; Find sees it until it is destroyed.
        public Shader(string name, int renderQueue = 2000)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            lock (loaded) loaded.Add(this);
        }

        public int renderQueue { get; }

        public static Shader Find(string name)
        {
            lock (loaded)
                return loaded.Find(s => s != null && s.name == name);
        }

        protected internal override void OnObjectDestroyed()
        {
            lock (loaded) loaded.Remove(this);
        }
    }

    public partial class Material : Object
    {
        Shader m_Shader;
        int m_RenderQueue = -1;
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();

        public Material(Shader shader) { m_Shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            CopyProperties(source);
        }

        // Assigning a shader drops a custom queue, so the queue follows the new shader.
        public Shader shader
        {
            get => m_Shader;
            set { m_Shader = value; m_RenderQueue = -1; }
        }

        // -1 means "the shader's queue".
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        // Floats and colours are not read back.
        public void SetFloat(string name, float value) { }
        public void SetColor(string name, Color value) { }
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out var v) ? v : new Vector2(1f, 1f);

        void CopyProperties(Material source)
        {
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Material)base.CloneForInstantiate();
            copy.CopyProperties(this);
            return copy;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Clamp }

    public partial class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels are not read back.
    public partial class Texture2D : Texture
    {
        /// <summary>
        /// Width, height, format and mip chain are all ignored, and the texture keeps no size.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public partial class Sprite : Object
    {
        /// <summary>
        /// Texture, rect and pivot are ignored and an empty sprite is returned, unlike Unity, whose
        /// sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }
}
