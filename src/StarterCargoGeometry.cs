/*
 * Computes axis-aligned bounds for a ship item's colliders as though the item were turned to a
 * given rotation, and checks whether an item is a single solid box, returning a level stacking
 * rotation for it. TryBounds picks a collision root, passes every collider under it to Include,
 * and merges the results through Add. Include turns each supported collider into bounds around the
 * item's current position. SimpleBox uses the same root and child filter to accept only items
 * whose one solid collider is a BoxCollider; IsUprightBox and TryTabletopRotation depend on it.
 */
using UnityEngine;

namespace NewBeginnings
{
    internal static class StarterCargoGeometry
    {
        internal static bool TryBounds(ShipItem item, Quaternion rotation, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (item == null) return false;

            ItemRigidbody rb = SafeItemRigidbody(item);
            Transform collisionRoot = rb != null &&
                (rb.GetComponent<BoxCollider>() != null || rb.GetComponent<MeshCollider>() != null || rb.GetComponent<CapsuleCollider>() != null)
                ? rb.transform : item.transform;
            // Maps the root's current orientation onto the requested one, so offsets measured from
            // root.position are re-expressed as if the item faced rotation.
            Quaternion turn = rotation * Quaternion.Inverse(collisionRoot.rotation);
            bool found = false;
            Collider[] rootColliders = collisionRoot.GetComponents<Collider>();
            for (int i = 0; i < rootColliders.Length; i++)
                Include(rootColliders[i], collisionRoot, item.transform.position, turn, ref bounds, ref found);
            foreach (Transform child in collisionRoot)
            {
                // With the item itself as root, only children tagged ItemSubcollider count; under
                // a rigidbody root every child counts, and inactive colliders are included.
                if (collisionRoot == item.transform && !child.CompareTag("ItemSubcollider")) continue;
                Collider[] colliders = child.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                    Include(colliders[i], collisionRoot, item.transform.position, turn, ref bounds, ref found);
            }
            // False when no supported collider was found; bounds is then left at its default.
            return found;
        }

        internal static bool IsUprightBox(ShipItem item, Quaternion rotation)
        {
            // A y of at least 0.995 allows about 5.7 degrees of tilt from world up.
            return (rotation * Vector3.up).y >= 0.995f && SimpleBox(item) != null;
        }

        internal static bool TryTabletopRotation(ShipItem item, Quaternion rotation, out Quaternion stackRotation)
        {
            stackRotation = rotation;
            BoxCollider box = SimpleBox(item);
            if (box == null) return false;

            Vector3[] axes = new Vector3[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            // Uses the box's current lossy scale; only its orientation comes from rotation.
            Vector3 scale = Vector3.Scale(box.size, box.transform.lossyScale);
            float[] dimensions = new float[] { Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z) };
            int vertical = -1;
            // Either sign counts, so an upside-down box still has a vertical axis; none within
            // tolerance means it is tilted.
            for (int i = 0; i < axes.Length; i++)
                if (Mathf.Abs(axes[i].y) >= 0.995f) vertical = i;
            if (vertical < 0) return false;

            // Takes the longer of the two horizontal axes, keeping the first on a tie. Example:
            // vertical 1 with dimensions (0.4, 0.3, 1.2) compares z (1.2) against x (0.4), so z is
            // the long side.
            int longSide = (vertical + 1) % 3;
            int shortSide = (vertical + 2) % 3;
            if (dimensions[shortSide] > dimensions[longSide])
                longSide = shortSide;

            Vector3 forward = axes[longSide];
            forward.y = 0f;
            // The flattened long axis crossed with up gives a horizontal look direction, so the
            // result is a pure yaw whose local right axis lies along the long side.
            stackRotation = Quaternion.LookRotation(Vector3.Cross(forward, Vector3.up));
            return true;
        }

        private static BoxCollider SimpleBox(ShipItem item)
        {
            ItemRigidbody rb = SafeItemRigidbody(item);
            // Unlike TryBounds, the rigidbody is used as root only when it carries a BoxCollider.
            Transform root = rb != null && rb.GetComponent<BoxCollider>() != null ? rb.transform : item.transform;
            BoxCollider box = root.GetComponent<BoxCollider>();
            // Trigger colliders are ignored, but any other solid collider on the root or on a
            // counted child disqualifies the item.
            if (box == null || box.isTrigger) return null;
            Collider[] rootColliders = root.GetComponents<Collider>();
            for (int i = 0; i < rootColliders.Length; i++)
                if (rootColliders[i] != box && !rootColliders[i].isTrigger) return null;
            foreach (Transform child in root)
            {
                if (root == item.transform && !child.CompareTag("ItemSubcollider")) continue;
                Collider[] colliders = child.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                    if (!colliders[i].isTrigger) return null;
            }
            return box;
        }

        private static void Include(Collider collider, Transform root,
            Vector3 position, Quaternion turn, ref Bounds result, ref bool found)
        {
            Bounds local;
            // Box and mesh colliders give local bounds that the corner loop transforms. Capsules
            // and spheres are placed directly, and other types add nothing.
            if (collider is BoxCollider box)
            {
                local = new Bounds(box.center, box.size);
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
            {
                local = mesh.sharedMesh.bounds;
            }
            else if (collider is CapsuleCollider capsule)
            {
                Vector3 scale = collider.transform.lossyScale;
                scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                float height = capsule.direction == 0 ? scale.x : capsule.direction == 1 ? scale.y : scale.z;
                float radiusScale = capsule.direction == 0 ? Mathf.Max(scale.y, scale.z) :
                    capsule.direction == 1 ? Mathf.Max(scale.x, scale.z) : Mathf.Max(scale.x, scale.y);
                float radius = capsule.radius * radiusScale;
                // Half the distance between the end-cap centres, clamped at zero. Example: height
                // 2, radius 0.5, scale 1 gives 0.5.
                float segment = Mathf.Max(0f, capsule.height * height * 0.5f - radius);
                Vector3 center = position + turn * (collider.transform.TransformPoint(capsule.center) - root.position);
                Vector3 worldAxis = turn * collider.transform.rotation * axis * segment;
                // Per-axis reach of the rotated half-segment plus the radius. Example: an upright
                // capsule with segment 0.5 and radius 0.5 gets extents (0.5, 1, 0.5).
                Vector3 extent = new Vector3(Mathf.Abs(worldAxis.x), Mathf.Abs(worldAxis.y), Mathf.Abs(worldAxis.z)) + Vector3.one * radius;
                Add(new Bounds(center, extent * 2f), ref result, ref found);
                return;
            }
            else if (collider is SphereCollider sphere)
            {
                Vector3 scale = collider.transform.lossyScale;
                // Radius is scaled by the largest absolute scale component.
                float radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                Vector3 center = position + turn * (collider.transform.TransformPoint(sphere.center) - root.position);
                Add(new Bounds(center, Vector3.one * radius * 2f), ref result, ref found);
                return;
            }
            else return;

            Bounds transformed = new Bounds();
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the x, y and z sign, covering all eight corners.
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 world = position + turn * (collider.transform.TransformPoint(corner) - root.position);
                // The first corner seeds a zero-size bounds, so the default bounds at the origin
                // never enters the result.
                if (i == 0) transformed = new Bounds(world, Vector3.zero);
                else transformed.Encapsulate(world);
            }
            Add(transformed, ref result, ref found);
        }

        private static ItemRigidbody SafeItemRigidbody(ShipItem item)
        {
            if (item == null) return null;
            // Only NullReferenceException is caught; other exceptions still propagate.
            try { return item.GetItemRigidbody(); }
            catch (System.NullReferenceException) { return null; }
        }

        private static void Add(Bounds bounds, ref Bounds result, ref bool found)
        {
            // The first bounds replaces the default value instead of encapsulating it, so the
            // world origin is not pulled in.
            if (!found) result = bounds; else result.Encapsulate(bounds);
            found = true;
        }
    }
}
