// Stand-in for the Unity engine: box colliders, rigidbodies, layers and ray casts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "NoLocomotion", 8 }, { "LocomotionOnly", 9 }, { "Ragdoll", 10 }, { "Item", 11 },
        };

        public static int NameToLayer(string layerName) =>
            layerName != null && layers.TryGetValue(layerName, out int l) ? l : -1;
    }

    /// <summary>
    /// This base Collider carries a box's center and size and casts as a box, unlike Unity, where
    /// the base class has no shape and BoxCollider holds these.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (destroyed || !enabled) return false;
            return Cast(ray.origin, ray.direction.normalized, maxDistance, 0f, false, out hitInfo);
        }

        // Ray against the box grown by inflate (world units); an origin inside counts only if allowInside (distance 0).
        internal bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float inflate, bool allowInside, out RaycastHit hit)
        {
            hit = default;
            if (dir.sqrMagnitude == 0f) return false;
            Quaternion rot = transform.rotation, inv = Quaternion.Inverse(rot);
            Vector3 scale = transform.lossyScale;
            Vector3 c = transform.TransformPoint(center);
            Vector3 half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f
                + new Vector3(inflate, inflate, inflate);
            Vector3 o = inv * (origin - c), d = inv * dir;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-12f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i]) return false;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin < 0f)
            {
                if (!allowInside) return false;
                hit = new RaycastHit { point = origin, normal = -dir, distance = 0f, collider = this };
                return true;
            }
            if (tmin > maxDistance || axis < 0) return false;
            var n = Vector3.zero;
            float sign = ds[axis] > 0f ? -1f : 1f;
            if (axis == 0) n.x = sign; else if (axis == 1) n.y = sign; else n.z = sign;
            Vector3 worldN = rot * n;
            hit = new RaycastHit { point = origin + dir * tmin - worldN * inflate, normal = worldN, distance = tmin, collider = this };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        /// <summary>
        /// This is always the transform's position in this stub, unlike Unity, which derives it
        /// from the rigidbody's centre of mass.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // The velocity changes at once in this stub, unlike Unity, which applies the force
            // during the next physics step.
            if (!isKinematic) velocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        Vector3 Change(Vector3 f, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
    }

    public static class Physics
    {
        internal const int DefaultRaycastLayers = -5;

        /// <summary>
        /// Read-only here, unlike Unity, where Physics.gravity can be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask,
            QueryTriggerInteraction qti, bool allowInside)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            foreach (var c in EngineLoop.Live())
            {
                if (!(c is Collider col) || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if ((mask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                if (col.Cast(origin, dir, maxDistance, radius, allowInside, out RaycastHit h)) hits.Add(h);
            }
            // An endless ground plane at y 0, whose hits have no collider, answers any query that
            // includes the Default layer; Unity has no such plane.
            if ((mask & 1) != 0)
            {
                float height = origin.y - radius;
                if (allowInside && height < 0f && origin.y > -radius)
                    hits.Add(new RaycastHit { point = new Vector3(origin.x, 0f, origin.z), normal = Vector3.up, distance = 0f });
                else if (Math.Abs(dir.y) > 1e-9f)
                {
                    float plane = origin.y >= 0f ? radius : -radius;
                    float t = (plane - origin.y) / dir.y;
                    if (t >= 0f && t <= maxDistance)
                    {
                        Vector3 p = origin + dir * t;
                        hits.Add(new RaycastHit
                        {
                            point = new Vector3(p.x, 0f, p.z),
                            normal = origin.y >= 0f ? Vector3.up : Vector3.down,
                            distance = t,
                        });
                    }
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
