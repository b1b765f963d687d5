// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction (part of the UnityEngine
// stand-in, see README). Queries test enabled colliders on active objects against their world AABBs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        Collider m_Collider;
        Vector3 m_Point, m_Normal;
        float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; m_Point = point; m_Normal = normal; m_Distance = distance;
        }

        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public static class Physics
    {
        static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        static Physics() => EngineLoop.Resetting += () => gravity = DefaultGravity;

        public static Vector3 gravity { get; set; } = DefaultGravity;

        /// <summary>Live colliders in the mask; triggers only with Collide (UseGlobal counts as Collide).</summary>
        internal static IEnumerable<(Collider col, Bounds box)> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Collider.all.ToArray())
            {
                if (!c.IsLive || (layerMask & (1 << c.m_GameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                yield return (c, c.WorldBounds());
            }
        }

        /// <summary>Nearest hit of the ray; a collider the ray starts inside is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            bool found = false;
            foreach (var (c, b) in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!RayBox(origin, d, b.min, b.max, out float t, out int axis) || t > maxDistance || (found && t >= hitInfo.distance)) continue;
                Vector3 n = Vector3.zero, p = origin + d * t;
                n[axis] = d[axis] > 0f ? -1f : 1f;
                p[axis] = d[axis] > 0f ? b.min[axis] : b.max[axis];
                hitInfo = new RaycastHit(c, p, n, t);
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Slab test from outside the box: t is the entry distance (>= 0) and axis the face entered.
        /// False when the origin is inside the box or the ray misses it.
        /// </summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float t, out int axis)
        {
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            t = 0f; axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                double t1 = (lo[i] - o[i]) / (double)d[i], t2 = (hi[i] - o[i]) / (double)d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                if (t2 < tMax) tMax = t2;
            }
            if (tMin > tMax || tMin < 0.0) return false;
            t = (float)tMin;
            return true;
        }

        /// <summary>
        /// Sweeps a sphere along the ray; results are unordered. A collider the sphere overlaps at
        /// the start is reported with distance 0, point at the origin and normal against the direction.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            int n = 0;
            foreach (var (c, b) in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (b.SqrDistance(origin) <= radius * radius) { results[n++] = new RaycastHit(c, origin, -d, 0f); continue; }
                if (d == Vector3.zero || !SweepSphere(origin, d, radius, b, maxDistance, out float t)) continue;
                Vector3 center = origin + d * t, p = b.ClosestPoint(center), normal = (center - p).normalized;
                results[n++] = new RaycastHit(c, p, normal == Vector3.zero ? -d : normal, t);
            }
            return n;
        }

        /// <summary>
        /// First t in [0, maxDistance] where a sphere moving from outside the box touches it. The distance
        /// from the centre to the box minus the radius is convex along the ray: find its minimum, then its first root.
        /// </summary>
        static bool SweepSphere(Vector3 o, Vector3 d, float r, Bounds b, float maxDistance, out float t)
        {
            t = 0f;
            Bounds grown = b;
            grown.Expand(2f * r);
            if (!RayBox(o, d, grown.min, grown.max, out float enter, out _) || enter > maxDistance) return false;
            double F(double s) => Math.Sqrt(b.SqrDistance(o + d * (float)s)) - r;
            double lo = enter, hi = maxDistance;
            if (F(lo) <= 1e-6) { t = enter; return true; }
            double a = lo, z = hi;
            for (int i = 0; i < 80 && z - a > 1e-6; i++)
            {
                double m1 = a + (z - a) / 3, m2 = z - (z - a) / 3;
                if (F(m1) < F(m2)) z = m2; else a = m1;
            }
            double best = (a + z) * 0.5;
            if (F(best) > 1e-6) return false;
            hi = best;
            for (int i = 0; i < 60 && hi - lo > 1e-7; i++)
            {
                double mid = (lo + hi) * 0.5;
                if (F(mid) > 0) lo = mid; else hi = mid;
            }
            t = (float)hi;
            return true;
        }

        /// <summary>Colliders whose AABB is within radius of position; results are unordered.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (var (c, b) in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (b.SqrDistance(position) <= radius * radius) results[n++] = c;
            }
            return n;
        }

        /// <summary>Colliders whose AABB overlaps the oriented box (exact separating-axis test).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var list = new List<Collider>();
            Vector3[] u = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            foreach (var (c, b) in Candidates(layerMask, queryTriggerInteraction))
                if (ObbOverlapsAabb(center, halfExtents, u, b)) list.Add(c);
            return list.ToArray();
        }

        static bool ObbOverlapsAabb(Vector3 center, Vector3 h, Vector3[] u, Bounds b)
        {
            Vector3 delta = center - b.center, e = b.extents;
            Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-10f) return false;
                float ra = Mathf.Abs(axis.x) * e.x + Mathf.Abs(axis.y) * e.y + Mathf.Abs(axis.z) * e.z;
                float rb = Mathf.Abs(Vector3.Dot(axis, u[0])) * h.x + Mathf.Abs(Vector3.Dot(axis, u[1])) * h.y + Mathf.Abs(Vector3.Dot(axis, u[2])) * h.z;
                return Mathf.Abs(Vector3.Dot(axis, delta)) > ra + rb;
            }
            for (int i = 0; i < 3; i++)
            {
                if (Separated(world[i]) || Separated(u[i])) return false;
                for (int j = 0; j < 3; j++)
                    if (Separated(Vector3.Cross(world[i], u[j]))) return false;
            }
            return true;
        }
    }
}
