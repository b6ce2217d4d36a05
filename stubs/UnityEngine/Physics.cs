// Stand-in for the game's Unity engine (UnityEngine): colliders, rigidbodies, layers and physics.
// Queries are computed from the colliders that exist; boxes stay axis-aligned in world space.
// Simulate is the little engine the host steps: gravity, velocity and push-out from static boxes.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;

        public abstract Bounds bounds { get; }

        /// <summary>Casts against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Physics.CastAgainst(this, ray.origin, 0f, ray.direction, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// The box keeps its size whatever the transform's rotation. Unity's bounds grow to the
        /// world axis-aligned box that encloses the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + transform.rotation * center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The mean centre of the body's enabled colliders, or its position without any.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                int count = 0;
                foreach (Collider collider in GetComponentsInChildren<Collider>(false))
                {
                    if (!collider.enabled) continue;
                    sum += collider.bounds.center;
                    count++;
                }
                // Every collider counts equally here. Unity derives the centre of mass from the
                // colliders' shapes, so larger colliders weigh more.
                return count > 0 ? sum / count : transform.position;
            }
        }
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }, { "Player", 8 },
        };

        /// <summary>
        /// Only the names in this table resolve, and any other name gives -1. Unity resolves every
        /// layer named in the project's settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public static class Physics
    {
        public const float Gravity = -9.81f;

        private static readonly List<RaycastHit> HitList = new List<RaycastHit>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = HitList.Count > 0 ? HitList[0] : new RaycastHit();
            return HitList.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(HitList.Count, results.Length);
            HitList.CopyTo(0, results, 0, count);
            return count;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius,
            Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Array.Length);
            Array.Copy(found, results.Array, count);
            return count;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (SegmentBoxDistance(point0, point1, collider.bounds) < radius) found.Add(collider);
            return found.ToArray();
        }

        /// <summary>Queries read the transforms directly, so there is nothing to push.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// One physics step: each dynamic body falls and moves, then its solid colliders are pushed
        /// out of the static ones along the shallowest axis, losing the velocity into that face.
        /// </summary>
        public static void Simulate(float step)
        {
            foreach (GameObject owner in GameObject.World)
            {
                foreach (Component component in owner.components)
                {
                    if (!(component is Rigidbody body) || body.isKinematic || !owner.activeInHierarchy) continue;
                    Vector3 velocity = body.velocity;
                    velocity.y += Gravity * step;
                    body.velocity = velocity;
                    body.transform.position += velocity * step;
                    foreach (Collider own in body.GetComponentsInChildren<Collider>(false))
                    {
                        if (!own.enabled || own.isTrigger) continue;
                        foreach (Collider other in Colliders(-1, QueryTriggerInteraction.Ignore))
                            if (other.GetComponentInParent<Rigidbody>() == null) PushOut(body, own, other);
                    }
                }
            }
        }

        private static void PushOut(Rigidbody body, Collider own, Collider other)
        {
            Bounds a = own.bounds, b = other.bounds;
            int axis = -1;
            float push = 0f;
            for (int i = 0; i < 3; i++)
            {
                float outUp = Axis(b.max, i) - Axis(a.min, i);
                float outDown = Axis(a.max, i) - Axis(b.min, i);
                if (outUp <= 0f || outDown <= 0f) return;
                float shallowest = outUp < outDown ? outUp : -outDown;
                if (axis < 0 || Math.Abs(shallowest) < Math.Abs(push)) { axis = i; push = shallowest; }
            }
            body.transform.position += WithAxis(Vector3.zero, axis, push);
            Vector3 velocity = body.velocity;
            if (Axis(velocity, axis) * push < 0f) body.velocity = WithAxis(velocity, axis, 0f);
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (GameObject owner in GameObject.World)
            {
                if (!owner.activeInHierarchy || ((layerMask >> owner.layer) & 1) == 0) continue;
                foreach (Component component in owner.components)
                    if (component is Collider collider && collider && collider.enabled
                        && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                        yield return collider;
            }
        }

        private static void CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            HitList.Clear();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (CastAgainst(collider, origin, radius, direction, maxDistance, out RaycastHit hit)) HitList.Add(hit);
            // The hits are sorted nearest first, so the NonAlloc queries fill their arrays in
            // distance order. Unity documents the order of those results as undefined.
            HitList.Sort((x, y) => x.distance.CompareTo(y.distance));
        }

        /// <summary>
        /// A sphere cast is a ray against the box grown by the radius; the hit point lies on the box.
        /// A ray or sphere that starts inside the box does not hit it.
        /// </summary>
        internal static bool CastAgainst(Collider collider, Vector3 origin, float radius, Vector3 direction,
            float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Bounds box = collider.bounds;
            Vector3 grow = new Vector3(radius, radius, radius);
            Vector3 min = box.min - grow, max = box.max + grow;
            Vector3 d = direction.normalized;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = Axis(origin, i), di = Axis(d, i);
                if (Math.Abs(di) < 1e-8f)
                {
                    if (o < Axis(min, i) || o > Axis(max, i)) return false;
                    continue;
                }
                float t1 = (Axis(min, i) - o) / di, t2 = (Axis(max, i) - o) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; enterAxis = i; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enterAxis < 0 || enter < 0f || enter > maxDistance) return false;

            Vector3 centre = origin + d * enter;
            hit.collider = collider;
            hit.distance = enter;
            hit.normal = WithAxis(Vector3.zero, enterAxis, Axis(d, enterAxis) > 0f ? -1f : 1f);
            hit.point = ClosestPoint(centre, box);
            return true;
        }

        private static Vector3 ClosestPoint(Vector3 p, Bounds box) => new Vector3(
            Mathf.Clamp(p.x, box.min.x, box.max.x), Mathf.Clamp(p.y, box.min.y, box.max.y), Mathf.Clamp(p.z, box.min.z, box.max.z));

        /// <summary>The distance along a segment is convex, so a ternary search finds its minimum.</summary>
        private static float SegmentBoxDistance(Vector3 a, Vector3 b, Bounds box)
        {
            float Distance(float t)
            {
                Vector3 p = a + (b - a) * t;
                return (p - ClosestPoint(p, box)).magnitude;
            }

            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(m1) <= Distance(m2)) hi = m2; else lo = m1;
            }
            return Distance((lo + hi) * 0.5f);
        }

        private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        private static Vector3 WithAxis(Vector3 v, int i, float value)
        {
            if (i == 0) v.x = value; else if (i == 1) v.y = value; else v.z = value;
            return v;
        }
    }
}
