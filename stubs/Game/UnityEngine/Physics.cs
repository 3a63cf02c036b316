// Stand-in for the Unity engine's physics: rigidbodies hold mass and velocities, and ray and
// overlap queries test collider bounds and the flight scene's flat ground. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Rigidbodies only store forces and velocity changes without integrating them. Colliders
    /// reduce to world axis-aligned boxes around their local bounds. Physics queries test those
    /// boxes, plus an optional flat ground that is hit only when the mask includes layer 0.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f, drag;
        public Vector3 velocity, angularVelocity, centerOfMass, inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public CollisionDetectionMode collisionDetectionMode;
        // Forces applied this step, read by the host's vehicle motion.
        public Vector3 AccumulatedForce;
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode) { if (mode == ForceMode.Force) AccumulatedForce += force; else if (mode == ForceMode.Acceleration) AccumulatedForce += force * mass; else if (mode == ForceMode.Impulse) velocity += force / mass; else velocity += force; }
        /// <summary>
        /// The position is ignored, so no torque results, unlike Unity, which also turns the body
        /// when the force acts away from its center of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForce(force);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);
        public Vector3 GetPointVelocity(Vector3 world) => velocity + Vector3.Cross(angularVelocity, world - worldCenterOfMass);
        public void Sleep() { }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                Bounds l = LocalBounds; var b = new Bounds(transform.TransformPoint(l.center), Vector3.zero);
                // Sphere, capsule and mesh colliders are tested as this box, so a ray can hit a
                // sphere's corner region where Unity's exact shape would miss.
                for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float max) { hit = default; if (!bounds.IntersectRay(ray, out float d) || d > max) return false; hit = Physics.Hit(this, ray, d); return true; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public sealed class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
    }
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh; public bool convex;
        internal override Bounds LocalBounds { get { Mesh m = sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh; if (m == null) return base.LocalBounds; m.RecalculateBounds(); return m.bounds; } }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        // The ground of the flight scene: a flat plane at this height when set, and its collider.
        public static float? GroundHeight;
        public static Collider GroundCollider;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        internal static RaycastHit Hit(Collider c, Ray ray, float d)
        {
            Vector3 p = ray.GetPoint(d); Bounds b = c.bounds; Vector3 local = p - b.center, n = Vector3.up; float best = -1f;
            for (int i = 0; i < 3; i++) { float f = Math.Abs(local[i]) / Math.Max(1e-6f, b.extents[i]); if (f > best) { best = f; n = Vector3.zero; n[i] = Math.Sign(local[i]) == 0 ? 1 : Math.Sign(local[i]); } }
            return new RaycastHit { point = p, normal = n, distance = d, collider = c };
        }
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Hits come back sorted nearest first, while Unity gives RaycastAll hits in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction); var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(mask, triggers)) if (c.Raycast(ray, out RaycastHit h, max)) hits.Add(h);
            if (GroundHeight.HasValue && ray.direction.y < -1e-6f && origin.y >= GroundHeight.Value && (mask & 1) != 0)
            {
                float d = (origin.y - GroundHeight.Value) / -ray.direction.y;
                if (d <= max) hits.Add(new RaycastHit { point = ray.GetPoint(d), normal = Vector3.up, distance = d, collider = GroundCollider });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float max = Mathf.Infinity, int mask = -1) => RaycastAll(ray.origin, ray.direction, max, mask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, max, mask, triggers);
            hit = all.FirstOrDefault(); return all.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float max = Mathf.Infinity, int mask = -1) => Raycast(ray.origin, ray.direction, out hit, max, mask);
        public static bool Raycast(Vector3 origin, Vector3 direction, float max = Mathf.Infinity, int mask = -1) => Raycast(origin, direction, out _, max, mask);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            // The rotated box is widened to an axis-aligned one, so it can report colliders that
            // Unity's oriented box test would not.
            for (int i = 0; i < 8; i++) box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            var list = Colliders(mask, triggers).Where(c => c.bounds.Intersects(box)).ToList();
            if (GroundHeight.HasValue && GroundCollider != null && box.min.y <= GroundHeight.Value && (mask & 1) != 0) list.Add(GroundCollider);
            return list.ToArray();
        }
        public static void SyncTransforms() { }
    }
}
