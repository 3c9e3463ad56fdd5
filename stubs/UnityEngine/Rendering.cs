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
        Material instance;

        public bool enabled { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;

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

        // The first material, copied once for this renderer.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared is null || ReferenceEquals(shared, instance))
                    return shared;
                instance = new Material(shared) { name = shared.name + " (Instance)" };
                sharedMaterial = instance;
                return instance;
            }
            set => sharedMaterial = value;
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Renderer)base.CloneForInstantiate();
            copy.instance = null;
            return copy;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get => sharedMesh is null ? sharedMesh = new Mesh() : sharedMesh;
            set => sharedMesh = value;
        }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_Uv = new Vector2[0];
        int[] m_Triangles = new int[0];

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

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

        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])value.Clone(); }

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

        // Clockwise triangles face the viewer (Unity's front face).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int t = 0; t + 2 < m_Triangles.Length; t += 3)
            {
                int a = m_Triangles[t], b = m_Triangles[t + 1], c = m_Triangles[t + 2];
                var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            if (m_Uv.Length != count || m_Normals.Length != count)
                return;
            var s = new Vector3[count];
            var u = new Vector3[count];
            for (int t = 0; t + 2 < m_Triangles.Length; t += 3)
            {
                int a = m_Triangles[t], b = m_Triangles[t + 1], c = m_Triangles[t + 2];
                Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                float du1 = m_Uv[b].x - m_Uv[a].x, dv1 = m_Uv[b].y - m_Uv[a].y;
                float du2 = m_Uv[c].x - m_Uv[a].x, dv2 = m_Uv[c].y - m_Uv[a].y;
                float r = du1 * dv2 - du2 * dv1;
                if (Math.Abs(r) < 1e-12f)
                    continue;
                var sdir = (e1 * dv2 - e2 * dv1) / r;
                var udir = (e2 * du1 - e1 * du2) / r;
                s[a] += sdir; s[b] += sdir; s[c] += sdir;
                u[a] += udir; u[b] += udir; u[c] += udir;
            }
            var tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = m_Normals[i];
                var t = (s[i] - n * Vector3.Dot(n, s[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), u[i]) < 0f ? -1f : 1f;
                tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = tangents;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var box = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices)
                box.Encapsulate(v);
            bounds = box;
        }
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
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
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

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : Color.clear;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out var v) ? v : new Vector2(1f, 1f);
        public bool HasProperty(string name) =>
            floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name) || scales.ContainsKey(name);

        void CopyProperties(Material source)
        {
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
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

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        // Nothing is uploaded; the pixels stay readable.
        public void Apply() { }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            else
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return y * width + x;
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Texture2D)base.CloneForInstantiate();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };
    }
}
