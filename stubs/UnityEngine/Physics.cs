// Stand-in for the Unity engine's physics (Physics queries, colliders, Rigidbody): only what the plug-in and the
// other stand-ins call. The physics world is the list of live colliders (each collider joins it when it is made and
// leaves it when destroyed); a query looks at those that are enabled on an active object, on a layer of the mask,
// and triggers only where the query takes them. Every shape answers as its world bounds (an axis-aligned box around
// the box, sphere, capsule or mesh, as its transform places it). A ray that starts inside a shape does not hit it.
// No rigid bodies move: no forces, no gravity, no collisions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }

        private const int DefaultRaycastLayers = -1;
        /// <summary>Nothing to do: queries read the transforms as they are.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>The nearest hit along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (collider.RayHit(origin, direction, maxDistance, out RaycastHit hit) && (!any || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    any = true;
                }
            }
            return any;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (collider.RayHit(origin, direction, maxDistance, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>The hits along the ray, nearest first, as many as the array holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>Whether anything lies on the line from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 line = end - start;
            return Raycast(start, line, out hitInfo, line.magnitude, layerMask, queryTriggerInteraction);
        }
        /// <summary>The colliders that reach into the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (collider.bounds.SqrDistance(position) <= radius * radius)
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        /// <summary>The colliders that reach into the box (a turned box counts as the box around it).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // default(Quaternion) is all zeros: no turn
            Quaternion turn = orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f ? Quaternion.identity : orientation;
            Bounds box = Renderer.ToWorld(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, turn, Vector3.one));
            var found = new List<Collider>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds other = collider.bounds;
                Vector3 a = Vector3.Max(box.min, other.min), b = Vector3.Min(box.max, other.max);
                if (a.x <= b.x && a.y <= b.y && a.z <= b.z)
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        /// <summary>Whether any collider reaches into the capsule around the segment from start to end.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds box = collider.bounds;
                // the distance to the box along the segment has one low point: narrow down to it
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (box.SqrDistance(Vector3.Lerp(start, end, m1)) <= box.SqrDistance(Vector3.Lerp(start, end, m2))) hi = m2;
                    else lo = m1;
                }
                if (box.SqrDistance(Vector3.Lerp(start, end, (lo + hi) * 0.5f)) <= radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The live colliders a query looks at: enabled, on an active object, on a layer of the mask, triggers as asked.</summary>
        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            var list = new List<Collider>();
            foreach (Collider collider in Collider.s_all)
            {
                if (collider.m_gameObject != null && (layerMask & (1 << collider.m_gameObject.layer)) != 0
                    && (withTriggers || !collider.isTrigger) && collider.InWorld)
                {
                    list.Add(collider);
                }
            }
            return list;
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int count = Math.Min(found.Length, results?.Length ?? 0);
            Array.Copy(found, results ?? Array.Empty<T>(), count);
            return count;
        }
    }

    public partial class Collider : Component
    {
        /// <summary>Every collider made and not yet destroyed: the physics world of the queries.</summary>
        internal static readonly List<Collider> s_all = new();

        public Collider() { s_all.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>Enabled, on an active object, not destroyed.</summary>
        internal bool InWorld => !m_destroyed && enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        /// <summary>World-space box around the shape (from the transform; no physics world is needed).</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabled || m_gameObject == null || !m_gameObject.activeInHierarchy) return default;
                var local = LocalBounds();
                return Renderer.ToWorld(local, transform.localToWorldMatrix);
            }
        }
        internal virtual Bounds LocalBounds() => new(Vector3.zero, Vector3.zero);

        /// <summary>A ray against this collider alone (its layer and trigger setting do not matter).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return InWorld && RayHit(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        /// <summary>
        /// Where a ray enters the world bounds, within the distance; no hit for a ray that starts inside them. The normal
        /// is the one of the side entered.
        /// </summary>
        internal bool RayHit(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            Bounds box = bounds;
            Vector3 min = box.min, max = box.max;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int side = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (dir[axis] == 0f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / dir[axis], t2 = (max[axis] - origin[axis]) / dir[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; side = axis; }
                exit = Math.Min(exit, t2);
            }
            if (enter > exit || enter < 0f || enter > maxDistance) return false;
            var normal = Vector3.zero;
            normal[side] = dir[side] > 0f ? -1f : 1f;
            hit = new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = this };
            return true;
        }
    }


    public class PhysicsMaterial : Object { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new(center, Vector3.one * (2f * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds()
        {
            var size = Vector3.one * (2f * radius);
            size[direction] = Math.Max(height, 2f * radius);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : base.LocalBounds();
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // velocity change as the engine would apply it over one fixed step
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            linearVelocity += mode switch
            {
                ForceMode.Force => force * (dt / m),
                ForceMode.Impulse => force / m,
                ForceMode.Acceleration => force * dt,
                _ => force,
            };
        }
        public void Sleep() { }
        public bool IsSleeping() => false;
    }
}
