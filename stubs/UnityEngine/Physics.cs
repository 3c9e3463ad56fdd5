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
                // Every collider is tested as its world axis-aligned box, so a rotated BoxCollider
                // is hit anywhere inside the box that encloses it. Unity tests each collider's
                // real shape instead.
                if (box.Contains(ray.origin) || !box.IntersectRay(ray, out float distance) || distance > maxDistance)
                    continue;
                if (found && distance >= hitInfo.distance)
                    continue;
                var point = ray.GetPoint(distance);
                hitInfo = new RaycastHit { collider = collider, point = point, distance = distance };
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
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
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

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public partial class Collider : Component
    {
        public bool enabled { get; } = true;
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
        public Vector3 position => transform.position;
    }

    public partial class CharacterController : Collider
    {
        /// <summary>
        /// Here it can be set and is never computed; in Unity it is read-only and updated by
        /// CharacterController.Move.
        /// </summary>
        public bool isGrounded { get; set; }
    }
}
