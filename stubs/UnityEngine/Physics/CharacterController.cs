// Stand-in for UnityEngine.CharacterController (part of the UnityEngine stand-in, see README): an
// upright capsule, moved by Move against the world AABBs of the other colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        /// <summary>Contact tolerance: boxes closer than this touch rather than overlap.</summary>
        const float Eps = 1e-3f;

        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] float m_Height = 2f;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_StepOffset = 0.3f;
        [NonSerialized] bool m_IsGrounded;
        [NonSerialized] Vector3 m_Velocity;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }

        /// <summary>Whether the last Move ended on something (collided below).</summary>
        public bool isGrounded => m_IsGrounded;

        /// <summary>Displacement of the last Move divided by its Time.deltaTime.</summary>
        public Vector3 velocity => m_Velocity;

        /// <summary>The capsule stays upright: radius scales with the larger of x/z scale, height with y.</summary>
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = m_Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float h = Mathf.Max(m_Height * Mathf.Abs(s.y) * 0.5f, r);
            return new Bounds(transform.TransformPoint(m_Center), new Vector3(2f * r, 2f * h, 2f * r));
        }

        /// <summary>
        /// Moves the capsule by motion: first out of anything it is sunk into (the shortest way), then
        /// vertically (landing on tops, stopping under bottoms), then horizontally (stopping at walls and
        /// sliding along them; ledges up to stepOffset are stepped onto). Disabled controllers do not move.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive) return CollisionFlags.None;
            Bounds start = WorldBounds();
            Vector3 lo = start.min, hi = start.max;
            var flags = CollisionFlags.None;

            Bounds region = start;
            region.Encapsulate(new Bounds(start.center + motion, start.size));
            region.Expand(new Vector3(4f * Eps, 2f * m_StepOffset + 4f * Eps, 4f * Eps));
            var obstacles = new List<Bounds>();
            foreach (var (c, b) in Physics.Candidates(~0, QueryTriggerInteraction.Ignore))
                if (!c.transform.IsChildOf(transform) && b.Intersects(region)) obstacles.Add(b);

            // Out of anything the capsule is sunk into; whatever it is still inside afterwards is ignored.
            foreach (Bounds b in obstacles)
            {
                if (!Overlaps(lo, hi, b)) continue;
                Vector3 push = Vector3.zero;
                float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float up = b.max[i] - lo[i], down = hi[i] - b.min[i];
                    if (up < best) { best = up; push = Vector3.zero; push[i] = up; }
                    if (down < best) { best = down; push = Vector3.zero; push[i] = -down; }
                }
                lo += push; hi += push;
                if (push.y > 0f) flags |= CollisionFlags.Below;
            }
            obstacles.RemoveAll(b => Overlaps(lo, hi, b));

            // Vertical.
            float dy = motion.y;
            if (dy < 0f)
            {
                foreach (Bounds b in obstacles)
                    if (OverlapsXZ(lo, hi, b) && b.max.y <= lo.y + Eps && b.max.y > lo.y + dy) { dy = b.max.y - lo.y; flags |= CollisionFlags.Below; }
            }
            else if (dy > 0f)
            {
                foreach (Bounds b in obstacles)
                    if (OverlapsXZ(lo, hi, b) && b.min.y >= hi.y - Eps && b.min.y < hi.y + dy) { dy = b.min.y - hi.y; flags |= CollisionFlags.Above; }
            }
            lo.y += dy; hi.y += dy;

            // Horizontal, first treating low ledges as steppable, then as walls if there is no room on top.
            Vector3 flat = new Vector3(motion.x, 0f, motion.z);
            if (flat != Vector3.zero)
            {
                bool IsStep(Bounds b) => b.max.y - lo.y > Eps && b.max.y - lo.y <= m_StepOffset + Eps;
                if (!Slide(ref lo, ref hi, flat, obstacles, IsStep, ref flags))
                    Slide(ref lo, ref hi, flat, obstacles, null, ref flags);
            }

            // Resting on a top after the move counts as grounded unless moving up.
            if (motion.y <= 0f)
                foreach (Bounds b in obstacles)
                    if (OverlapsXZ(lo, hi, b) && Mathf.Abs(b.max.y - lo.y) <= Eps) flags |= CollisionFlags.Below;

            Vector3 delta = lo - start.min;
            transform.position += delta;
            m_Velocity = Time.deltaTime > 0f ? delta / Time.deltaTime : Vector3.zero;
            m_IsGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        /// <summary>
        /// Moves the box along flat against the obstacles not accepted by step, sliding along the walls
        /// it hits; then climbs onto the step obstacles it ends up in. False (box unchanged) when a step has no headroom.
        /// </summary>
        bool Slide(ref Vector3 lo, ref Vector3 hi, Vector3 flat, List<Bounds> obstacles, Func<Bounds, bool> step, ref CollisionFlags flags)
        {
            Vector3 l = lo, h = hi;
            var sides = CollisionFlags.None;
            for (int iter = 0; iter < 3 && flat != Vector3.zero; iter++)
            {
                float first = 1f;
                int axis = -1;
                Bounds wall = default;
                foreach (Bounds b in obstacles)
                {
                    if (!OverlapsY(l, h, b) || (step != null && step(b))) continue;
                    if (Sweep(l, h, flat, b, out float t, out int ax) && t < first) { first = t; axis = ax; wall = b; }
                }
                if (axis < 0) { l += flat; h += flat; break; }
                Vector3 moved = flat * first;
                moved[axis] = flat[axis] > 0f ? wall.min[axis] - h[axis] : wall.max[axis] - l[axis];
                l += moved; h += moved;
                flat -= flat * first;
                flat[axis] = 0f;
                sides = CollisionFlags.Sides;
            }
            if (step != null)
            {
                float top = l.y;
                foreach (Bounds b in obstacles)
                    if (step(b) && Overlaps(l, h, b)) top = Mathf.Max(top, b.max.y);
                if (top > l.y)
                {
                    Vector3 lift = new Vector3(0f, top - l.y, 0f);
                    foreach (Bounds b in obstacles)
                        if (Overlaps(l + lift, h + lift, b)) return false;
                    l += lift; h += lift;
                    flags |= CollisionFlags.Below;
                }
            }
            lo = l; hi = h;
            flags |= sides;
            return true;
        }

        /// <summary>Fraction t in [0, 1) of flat at which the moving box first touches b, and the axis it touches on.</summary>
        static bool Sweep(Vector3 lo, Vector3 hi, Vector3 flat, Bounds b, out float t, out int axis)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            t = 0f; axis = -1;
            foreach (int i in new[] { 0, 2 })
            {
                if (flat[i] == 0f)
                {
                    if (hi[i] <= b.min[i] + Eps || lo[i] >= b.max[i] - Eps) return false;
                    continue;
                }
                float t0 = flat[i] > 0f ? (b.min[i] - hi[i]) / flat[i] : (b.max[i] - lo[i]) / flat[i];
                float t1 = flat[i] > 0f ? (b.max[i] - lo[i]) / flat[i] : (b.min[i] - hi[i]) / flat[i];
                if (t0 > enter) { enter = t0; axis = i; }
                exit = Mathf.Min(exit, t1);
            }
            if (axis < 0 || enter >= 1f || enter > exit || exit * flat.magnitude <= Eps) return false;
            t = Mathf.Max(enter, 0f);
            return true;
        }

        static bool OverlapsY(Vector3 lo, Vector3 hi, Bounds b) => lo.y < b.max.y - Eps && hi.y > b.min.y + Eps;

        static bool OverlapsXZ(Vector3 lo, Vector3 hi, Bounds b) =>
            lo.x < b.max.x - Eps && hi.x > b.min.x + Eps && lo.z < b.max.z - Eps && hi.z > b.min.z + Eps;

        static bool Overlaps(Vector3 lo, Vector3 hi, Bounds b) => OverlapsY(lo, hi, b) && OverlapsXZ(lo, hi, b);
    }
}
