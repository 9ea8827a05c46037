// Stand-in for the engine's physics: colliders and bodies hold what is set (a box's bounds are its
// size around its position). Queries treat each enabled collider as a ball of its radius (0.5 m for
// a box or mesh) around its position: RaycastNonAlloc hits those balls (a box where the ray enters
// its bounds, with that face's normal), Raycast and Linecast take the nearest hit, OverlapSphere
// finds the balls that reach into the sphere; CheckBox finds nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        /// <summary>
        /// Colliders other than a box get zero-size bounds here, and a box's center and size ignore
        /// the transform's rotation and scale, unlike Unity, whose bounds enclose the collider's
        /// world-space shape.
        /// </summary>
        public Bounds bounds { get { return this is BoxCollider box ? new Bounds(transform.position + box.center, box.size) : new Bounds(transform.position, Vector3.zero); } }

        internal float Radius { get { return this is SphereCollider sphere ? sphere.radius : this is CapsuleCollider capsule ? capsule.radius : this is CharacterController controller ? controller.radius : 0.5f; } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class MeshCollider : Collider
    {
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Never assigned in this stub, so it stays zero, unlike Unity, where it reflects the
        /// controller's last movement.
        /// </summary>
        public Vector3 velocity { get; private set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public struct LayerMask
    {
        static readonly string[] Names = new string[32];

        int _mask;
        public int value { get { return _mask; } set { _mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask._mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { _mask = intVal }; }

        // Layer names: the engine's built-ins.
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? Names[layer] ?? "" : ""; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(Names, layerName); }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            // The nearest of RaycastNonAlloc's hits.
            RaycastHit[] hits = new RaycastHit[Object.FindObjectsOfType<Collider>().Length];
            int count = RaycastNonAlloc(origin, direction, hits, maxDistance, layerMask, q);
            hitInfo = default(RaycastHit);
            for (int i = 0; i < count; i++)
                if (i == 0 || hits[i].distance < hitInfo.distance) hitInfo = hits[i];
            return count > 0;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            int count = 0;
            Vector3 look = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length) break;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if (c is BoxCollider)
                {
                    if (EntersBox(c.bounds, origin, look, maxDistance, out float at, out Vector3 face))
                        results[count++] = new RaycastHit { collider = c, distance = at, point = origin + look * at, normal = face };
                    continue;
                }
                float radius = c.Radius;
                // Only the transform's position counts: a sphere or capsule's center offset and
                // the transform's scale are ignored, unlike Unity, which applies both.
                Vector3 center = c.transform.position;
                float along = Vector3.Dot(center - origin, look);
                Vector3 nearest = origin + look * along;
                float side = (center - nearest).magnitude;
                if (side > radius) continue;
                float distance = along - Mathf.Sqrt(radius * radius - side * side);
                if (distance < 0f || distance > maxDistance) continue;
                // A ball hit reports the reversed ray direction as its normal, unlike Unity, which
                // gives the surface normal at the hit point.
                results[count++] = new RaycastHit { collider = c, distance = distance, point = origin + look * distance, normal = -look };
            }
            return count;
        }
        // Where a ray enters a box within maxDistance, and the face it enters by; a ray that starts
        // inside or on the box enters no face.
        static bool EntersBox(Bounds box, Vector3 origin, Vector3 look, float maxDistance, out float distance, out Vector3 normal)
        {
            float[] from = { origin.x, origin.y, origin.z }, way = { look.x, look.y, look.z };
            float[] min = { box.min.x, box.min.y, box.min.z }, max = { box.max.x, box.max.y, box.max.z };
            distance = 0f;
            normal = Vector3.zero;
            float leave = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                if (way[axis] == 0f)
                {
                    if (from[axis] < min[axis] || from[axis] > max[axis]) return false;
                    continue;
                }
                float near = ((way[axis] > 0f ? min[axis] : max[axis]) - from[axis]) / way[axis];
                float far = ((way[axis] > 0f ? max[axis] : min[axis]) - from[axis]) / way[axis];
                if (near > distance)
                {
                    distance = near;
                    float side = way[axis] > 0f ? -1f : 1f;
                    normal = new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
                }
                leave = Mathf.Min(leave, far);
            }
            return normal != Vector3.zero && distance <= leave;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return Linecast(start, end, out _, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) { return Linecast(start, end, out _, layerMask, q); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q) { return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && Vector3.Distance(c.transform.position, position) <= radius + c.Radius) found.Add(c);
            return found.ToArray();
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q) { return false; }
    }
}
