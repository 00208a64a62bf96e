/*
 * Stand-in for the Unity engine's physics (colliders, Rigidbody, Mesh, RaycastHit and the
 * Physics queries), for running the plug-in outside the host game. Only the members the project
 * calls. Queries see box colliders only, read from the current transforms on every call.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }

        internal Bounds BoundsOfLocalBox(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Bounds b = new Bounds(transform.TransformPoint(center - h), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                b.Encapsulate(transform.TransformPoint(center + corner));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => BoundsOfLocalBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Abs(transform.lossyScale);
                float r = radius * Math.Max(s.x, Math.Max(s.y, s.z));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2 * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Abs(transform.lossyScale);
                float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
                float across = direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
                float r = radius * across;
                // Half the segment between the two sphere centres, along the capsule's world axis.
                float half = Math.Max(0, height * along * 0.5f - r);
                Vector3 axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
                Vector3 extents = Vector3.Abs(axis) * half + Vector3.one * r;
                return new Bounds(transform.TransformPoint(center), extents * 2);
            }
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds =>
            sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : BoundsOfLocalBox(sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Always a fixed 1 by 2 by 1 box centred on the transform position, ignoring rotation and
        /// scale. Unity's CharacterController sizes its bounds from its own height, radius and
        /// center, which this stub does not have.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position, new Vector3(1, 2, 1));
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool isKinematic { get; set; }
        /// <summary>
        /// This is only stored, and nothing in this stub moves the body by it. Unity's simulation
        /// integrates velocity every physics step for a non-kinematic body.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // World box of a box collider: centre, unit axes and half extents along them.
        private struct Box
        {
            public Vector3 c;
            public Vector3[] axes;
            public float[] half;

            public Box(Vector3 c, Quaternion rotation, Vector3 halfExtents)
            {
                this.c = c;
                axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
                half = new[] { Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z) };
            }

            public float Radius(Vector3 axis) =>
                half[0] * Math.Abs(Vector3.Dot(axes[0], axis)) + half[1] * Math.Abs(Vector3.Dot(axes[1], axis))
                + half[2] * Math.Abs(Vector3.Dot(axes[2], axis));
        }

        /// <summary>
        /// Only BoxCollider components become query candidates here. Raycasts, linecasts and
        /// OverlapBox in this stub therefore never see sphere, capsule, mesh or CharacterController
        /// colliders, whereas Unity's queries test every collider type.
        /// </summary>
        private static List<(BoxCollider, Box)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            List<(BoxCollider, Box)> list = new List<(BoxCollider, Box)>();
            foreach (GameObject go in World.objects)
            {
                if (!go.activeInHierarchy || !go.scene.isLoaded || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                {
                    if (!(c is BoxCollider b) || !b.enabled || b.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                    Transform t = b.transform;
                    list.Add((b, new Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(b.size, t.lossyScale) * 0.5f)));
                }
            }
            return list;
        }

        // Slab test in the box's frame; a ray starting inside the box does not hit it.
        private static bool Hit(Box box, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0;
            normal = Vector3.zero;
            Vector3 d = origin - box.c;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int face = -1;
            float sign = 0;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(d, box.axes[i]), v = Vector3.Dot(dir, box.axes[i]), h = box.half[i];
                inside &= Math.Abs(o) < h;
                if (Math.Abs(v) < 1e-8f)
                {
                    if (Math.Abs(o) > h) return false;
                    continue;
                }
                float t1 = (-h - o) / v, t2 = (h - o) / v;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin)
                {
                    tMin = near;
                    face = i;
                    sign = v > 0 ? -1 : 1;
                }
                tMax = Math.Min(tMax, far);
            }
            if (inside || face < 0 || tMin > tMax || tMin < 0 || tMin > maxDistance) return false;
            distance = tMin;
            normal = box.axes[face] * sign;
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits.ToArray();
            foreach ((BoxCollider collider, Box box) in Candidates(layerMask, queryTriggerInteraction))
                if (Hit(box, origin, dir, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = collider });
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (any && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                any = true;
            }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = end - start;
            return Raycast(start, dir, out hitInfo, dir.magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Box query = new Box(center, orientation, halfExtents);
            List<Collider> found = new List<Collider>();
            foreach ((BoxCollider collider, Box box) in Candidates(layerMask, queryTriggerInteraction))
                if (Overlap(query, box)) found.Add(collider);
            return found.ToArray();
        }

        // Separating axis test over the 3 + 3 face axes and 9 edge cross products.
        private static bool Overlap(Box a, Box b)
        {
            Vector3 between = b.c - a.c;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? a.axes[i] : i < 6 ? b.axes[i - 3] : Vector3.Cross(a.axes[(i - 6) / 3], b.axes[(i - 6) % 3]);
                float length = axis.magnitude;
                if (length < 1e-6f) continue;
                axis = axis / length;
                if (Math.Abs(Vector3.Dot(between, axis)) >= a.Radius(axis) + b.Radius(axis) - 1e-4f) return false;
            }
            return true;
        }

        /// <summary>
        /// Empty here, unlike Unity, where this pushes pending transform changes into the physics
        /// scene. This stub needs no such step because every query rebuilds its boxes from the
        /// current transforms.
        /// </summary>
        public static void SyncTransforms()
        {
        }
    }
}
