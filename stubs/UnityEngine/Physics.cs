// Stand-in for the engine's physics (UnityEngine): box colliders, rigid bodies and the queries over the colliders in the world.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An axis-aligned box around the object's position; rotation does not turn it.</summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        internal Vector3 pendingAcceleration;
        /// <summary>Whether the last physics step left the body resting on something below it.</summary>
        internal bool grounded;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Acceleration: pendingAcceleration += force; break;
                case ForceMode.Force: pendingAcceleration += force / mass; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }

        public void WakeUp()
        {
            // Bodies never sleep here, so there is nothing to wake.
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private const float ContactGap = 0.001f;
        private const float GroundFriction = 10f;

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, ~0, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// layerMask and queryTriggerInteraction are ignored, so every collider in the world is
        /// tested. Unity filters colliders by layer and by the trigger setting.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Engine.FindAll<Collider>())
            {
                if ((ClosestPoint(collider.bounds, position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }

        /// <summary>The sphere is swept as a cube of the same radius. Colliders it overlaps at the start are hit at distance 0.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // As in OverlapSphere, layerMask and queryTriggerInteraction are ignored, so every
            // collider can be hit.
            Vector3 path = direction.normalized * maxDistance;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Engine.FindAll<Collider>())
            {
                Bounds bounds = collider.bounds;
                Bounds expanded = new Bounds(bounds.center, bounds.size + Vector3.one * (2f * radius));
                if (Sweep(origin, path, expanded, out float t, out _))
                {
                    // For a collider overlapped at the start, the point is the spot on its box
                    // closest to the origin. Unity gives the zero vector as the point of such a
                    // hit.
                    Vector3 point = origin + path * Mathf.Max(t, 0f);
                    hits.Add(new RaycastHit { collider = collider, distance = Mathf.Max(t, 0f) * maxDistance, point = ClosestPoint(bounds, point) });
                }
            }
            return hits.ToArray();
        }

        private static Vector3 ClosestPoint(Bounds bounds, Vector3 point) => new Vector3(
            Mathf.Clamp(point.x, bounds.min.x, bounds.max.x), Mathf.Clamp(point.y, bounds.min.y, bounds.max.y), Mathf.Clamp(point.z, bounds.min.z, bounds.max.z));

        /// <summary>
        /// Slab test of the segment origin..origin+path against a box. t is the entry fraction, negative when the
        /// origin starts inside; normal is the face entered.
        /// </summary>
        private static bool Sweep(Vector3 origin, Vector3 path, Bounds box, out float t, out Vector3 normal)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(path, axis), min = Axis(box.min, axis), max = Axis(box.max, axis);
                if (MathF.Abs(d) < 1e-9f)
                {
                    if (o < min || o > max)
                    {
                        t = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    normal = Unit(axis, d > 0f ? -1f : 1f);
                }
                exit = MathF.Min(exit, far);
            }
            t = enter;
            return enter <= exit && exit >= 0f && enter <= 1f;
        }

        /// <summary>A body that starts inside an obstacle leaves it by the shortest way out.</summary>
        private static Vector3 PushOut(Rigidbody body, Vector3 position, Bounds obstacle)
        {
            Vector3 min = obstacle.min, max = obstacle.max;
            if (position.x <= min.x || position.x >= max.x || position.y <= min.y || position.y >= max.y || position.z <= min.z || position.z >= max.z)
            {
                return position;
            }
            float bestDepth = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float below = Axis(position, axis) - Axis(min, axis), above = Axis(max, axis) - Axis(position, axis);
                if (below < bestDepth) { bestDepth = below; bestNormal = Unit(axis, -1f); }
                if (above < bestDepth) { bestDepth = above; bestNormal = Unit(axis, 1f); }
            }
            body.linearVelocity -= bestNormal * Mathf.Min(0f, Vector3.Dot(body.linearVelocity, bestNormal));
            body.grounded |= bestNormal.y > 0.5f;
            return position + bestNormal * (bestDepth + ContactGap);
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        private static Vector3 Unit(int axis, float sign) => axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);

        /// <summary>
        /// Integrates every moving body and stops it at the surface of any collider that no moving body carries,
        /// sliding along it; a body resting on a surface below loses horizontal speed to friction.
        /// </summary>
        internal static void Step(float deltaTime)
        {
            List<Collider> colliders = Engine.FindAll<Collider>();
            foreach (Rigidbody body in Engine.FindAll<Rigidbody>())
            {
                if (body.isKinematic)
                {
                    body.pendingAcceleration = Vector3.zero;
                    continue;
                }
                Vector3 acceleration = body.pendingAcceleration + (body.useGravity ? gravity : Vector3.zero);
                body.pendingAcceleration = Vector3.zero;
                body.linearVelocity += acceleration * deltaTime;
                body.grounded = false;
                Collider? own = body.GetComponent<Collider>();
                Vector3 extents = own != null ? own.size * 0.5f : Vector3.zero;
                Vector3 offset = own != null ? own.center : Vector3.zero;
                Vector3 position = body.transform.position + offset;
                Vector3 motion = body.linearVelocity * deltaTime;
                List<Bounds> obstacles = new List<Bounds>();
                foreach (Collider collider in colliders)
                {
                    Rigidbody? carrier = collider.GetComponentInParent<Rigidbody>();
                    if (!collider.transform.IsChildOf(body.transform) && (carrier == null || carrier.isKinematic))
                    {
                        Bounds bounds = collider.bounds;
                        obstacles.Add(new Bounds(bounds.center, bounds.size + extents * 2f));
                    }
                }
                foreach (Bounds obstacle in obstacles)
                {
                    position = PushOut(body, position, obstacle);
                }
                for (int iteration = 0; iteration < 4 && motion.sqrMagnitude > 0f; iteration++)
                {
                    float first = 1f;
                    Vector3 firstNormal = Vector3.zero;
                    foreach (Bounds obstacle in obstacles)
                    {
                        if (Sweep(position, motion, obstacle, out float t, out Vector3 normal) && t >= -ContactGap && t < first && Vector3.Dot(normal, motion) < 0f)
                        {
                            first = Mathf.Max(t, 0f);
                            firstNormal = normal;
                        }
                    }
                    if (firstNormal.sqrMagnitude == 0f)
                    {
                        position += motion;
                        break;
                    }
                    position += motion * first + firstNormal * ContactGap;
                    motion = motion * (1f - first);
                    motion -= firstNormal * Vector3.Dot(motion, firstNormal);
                    body.linearVelocity -= firstNormal * Vector3.Dot(body.linearVelocity, firstNormal);
                    if (firstNormal.y > 0.5f)
                    {
                        body.grounded = true;
                    }
                }
                if (body.grounded)
                {
                    Vector3 velocity = body.linearVelocity;
                    Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
                    float speed = horizontal.magnitude;
                    float slowed = Mathf.Max(0f, speed - GroundFriction * deltaTime);
                    body.linearVelocity = new Vector3(0f, velocity.y, 0f) + (speed > 0f ? horizontal * (slowed / speed) : Vector3.zero);
                    // angularVelocity is only damped here and never turns the transform. Unity
                    // integrates it into the body's rotation.
                    body.angularVelocity *= 0.8f;
                }
                body.transform.position = position - offset;
            }
        }
    }
}
