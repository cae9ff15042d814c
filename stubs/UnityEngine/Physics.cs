// Stand-in for the game engine's physics (UnityEngine): box colliders on layered game objects,
// layer masks by name and raycasts that report the nearest hit.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] layers = { "Default", "World" };

        public static int NameToLayer(string name) => Array.IndexOf(layers, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    /// <summary>
    /// An axis-aligned box of the given size around the object's position.
    /// </summary>
    public sealed class BoxCollider : Component
    {
        public Vector3 size = Vector3.one;
    }

    public sealed class Rigidbody : Component { }

    public static class Physics
    {
        /// <summary>
        /// Boxes in this stub ignore the object's rotation and scale and have no center offset, and
        /// a ray starting inside a box hits it at distance 0, unlike Unity, whose raycast does not
        /// report colliders that contain its origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var obj in Engine.FindAll<BoxCollider>())
            {
                if (!obj.gameObject.activeInHierarchy || (layerMask & (1 << obj.gameObject.layer)) == 0) continue;
                Vector3 min = obj.transform.position - obj.size * 0.5f, max = min + obj.size;
                if (!Intersect(origin, dir, min, max, out float distance) || distance > maxDistance || distance >= best) continue;
                best = distance;
                hitInfo = new RaycastHit { point = origin + dir * distance };
            }
            return best != float.MaxValue;
        }

        static bool Intersect(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) { distance = 0; return false; }
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }
}
