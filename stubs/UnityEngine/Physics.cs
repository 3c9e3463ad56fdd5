// Stand-in for the Unity engine's physics (plain: colliders are world-space boxes, no simulation).
using System;

namespace UnityEngine
{
    public static partial class Physics
    {
        // Nearest hit; colliders the ray starts inside are not hit (as in Unity).
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (var collider in Candidates(layerMask))
            {
                var box = collider.bounds;
                if (box.Contains(ray.origin) || !box.IntersectRay(ray, out float distance) || distance > maxDistance)
                    continue;
                if (found && distance >= hitInfo.distance)
                    continue;
                var point = ray.GetPoint(distance);
                hitInfo = new RaycastHit { collider = collider, point = point, distance = distance, normal = FaceNormal(box, point) };
                found = true;
            }
            return found;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (var collider in Candidates(layerMask))
            {
                if (count >= results.Length)
                    break;
                if (collider.bounds.SqrDistance(position) <= radius * radius)
                    results[count++] = collider;
            }
            return count;
        }

        // Bounds are always computed from the current transforms.
        public static void SyncTransforms() { }

        static Collider[] Candidates(int layerMask) => Array.FindAll(Object.FindObjectsOfType<Collider>(),
            c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

        static Vector3 FaceNormal(Bounds box, Vector3 p)
        {
            Vector3 lo = box.min, hi = box.max;
            float[] d = { p.x - lo.x, hi.x - p.x, p.y - lo.y, hi.y - p.y, p.z - lo.z, hi.z - p.z };
            int best = 0;
            for (int i = 1; i < 6; i++)
                if (d[i] < d[best]) best = i;
            float s = best % 2 == 0 ? -1f : 1f;
            return best < 2 ? new Vector3(s, 0f, 0f) : best < 4 ? new Vector3(0f, s, 0f) : new Vector3(0f, 0f, s);
        }
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public partial struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[3] = "Player";
            names[4] = "Water"; names[5] = "UI"; names[6] = "Props"; names[8] = "Room";
            names[9] = "InteractableObject"; names[11] = "Colliders"; names[18] = "PlayerRagdoll"; names[25] = "Terrain";
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        // World-space axis-aligned box; the base collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var t = transform;
                Vector3 h = size * 0.5f;
                var box = new Bounds(t.TransformPoint(center - h), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    box.Encapsulate(t.TransformPoint(center + new Vector3(
                        (i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
                return box;
            }
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public bool isKinematic { get; set; }
    }

    public partial class CharacterController : Collider
    {
        public bool isGrounded { get; set; }

        public void Move(Vector3 motion) => transform.position += motion;
    }
}
