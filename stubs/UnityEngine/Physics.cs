// Stand-in for Unity's physics (PhysX in the engine): Collider with its Box, Sphere and upright
// Capsule kinds, CharacterController with a kinematic Move (slide along walls, climb steps, stay on
// the ground), a Rigidbody that does nothing, LayerMask, RaycastHit and the Physics queries the
// plug-in makes (rays, lines, sphere and capsule casts, overlaps). Queries are computed exactly, in
// world space, over the live colliders of the scene; transforms are always current, so nothing
// needs syncing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// This enum has no UseGlobal member and Ignore is 0, unlike Unity, where UseGlobal is 0,
    /// Ignore is 1 and Collide is 2, so a numeric value does not carry over between the two.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore, Collide }

    public struct LayerMask
    {
        int mask;
        public static implicit operator int(LayerMask layerMask) => layerMask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Rigidbody : Component
    {
        // Nothing moves a rigidbody here, so its settings have no effect.
        public bool isKinematic { set { } }
        public bool useGravity { set { } }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Collider() { Physics.colliders.Add(this); }
        internal override void OnDestroyed() { Physics.colliders.Remove(this); base.OnDestroyed(); }
        internal bool Live => !destroyed && enabled && (object)gameObject != null && gameObject.activeInHierarchy;
        internal virtual Shape Build() { Vector3d p = transform.position; return Shape.Capsule(p, p, 0); }
        internal virtual void Describe(ref int n) { }

        // The world shape is kept with a key of everything it depends on (the collider's settings
        // and the local placement of each transform up to the root) and rebuilt when that changes.
        [NonSerialized] Shape cached;
        [NonSerialized] float[] cachedKey = new float[0];
        static float[] key = new float[64];
        internal static void Put(ref int n, float f) { if (n == key.Length) Array.Resize(ref key, n * 2); key[n++] = f; }
        internal static void Put(ref int n, Vector3 v) { Put(ref n, v.x); Put(ref n, v.y); Put(ref n, v.z); }
        /// <summary>The collider's solid in world space.</summary>
        internal Shape GetShape()
        {
            int n = 0;
            Describe(ref n);
            for (Transform t = transform; (object)t != null; t = t.parent)
            {
                Quaternion q = t.localRotation;
                Put(ref n, t.localPosition); Put(ref n, q.x); Put(ref n, q.y); Put(ref n, q.z); Put(ref n, q.w);
                Put(ref n, t.localScale); Put(ref n, t.GetInstanceID());
            }
            bool same = cachedKey.Length == n;
            for (int i = 0; same && i < n; i++) same = cachedKey[i] == key[i];
            if (same) return cached;
            cached = Build();
            if (cachedKey.Length != n) cachedKey = new float[n];
            Array.Copy(key, cachedKey, n);
            return cached;
        }

        /// <summary>
        /// The box comes from the world shape whatever the collider's state, unlike Unity, which
        /// gives an empty box while the collider is disabled or its object is inactive.
        /// </summary>
        public Bounds bounds { get { Shape s = GetShape(); var b = new Bounds(); b.SetMinMax(s.min.AsVector3, s.max.AsVector3); return b; } }
        public Vector3 ClosestPoint(Vector3 position) =>
            GetShape().PointDistance(position, out _, out Vector3d surface) <= 0 ? position : surface.AsVector3;
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3d o = ray.origin, d = ((Vector3d)ray.direction).Normalized;
            if (d.Sq == 0 || !(maxDistance >= 0) || !GetShape().Ray(o, d, maxDistance, out double t, out Vector3d n)) return false;
            hitInfo = Physics.Hit(this, o + d * t, n, t);
            return true;
        }
        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void Describe(ref int n) { Put(ref n, center); Put(ref n, size); }
        internal override Shape Build()
        {
            Transform t = transform; Vector3 s = t.lossyScale, boxSize = size;
            return Shape.Box(t.TransformPoint(center), t.rotation,
                new Vector3d(Math.Abs(boxSize.x * s.x) * .5, Math.Abs(boxSize.y * s.y) * .5, Math.Abs(boxSize.z * s.z) * .5));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override void Describe(ref int n) { Put(ref n, center); Put(ref n, radius); }
        internal override Shape Build()
        {
            Transform t = transform; Vector3 s = t.lossyScale; Vector3d p = t.TransformPoint(center);
            return Shape.Capsule(p, p, Math.Abs(radius) * MaxAbs(MaxAbs(s.x, s.y), s.z));
        }
    }

    /// <summary>
    /// The capsule always runs along the local Y axis, with height scaled by the Y scale and radius
    /// by the larger of the X and Z scales. There is no direction setting, unlike Unity's
    /// CapsuleCollider, whose direction picks the X, Y or Z axis (Y by default).
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        internal override void Describe(ref int n) { Put(ref n, center); Put(ref n, radius); Put(ref n, height); }
        internal override Shape Build()
        {
            Transform t = transform; Vector3 s = t.lossyScale;
            return Shape.Segment(t.TransformPoint(center), t.rotation * Vector3.up, Math.Abs(height * s.y) * .5, Math.Abs(radius) * MaxAbs(s.x, s.z));
        }
    }

    /// <summary>An upright capsule moved by Move: it slides along walls and steep slopes, climbs
    /// steps up to stepOffset, and keeps to the ground below it (snapping down by up to stepOffset
    /// while grounded). Gravity is the caller's. It collides with every non-trigger collider on any
    /// layer except its own hierarchy's and those paired with it by Physics.IgnoreCollision.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = .3f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }

        internal override void Describe(ref int n) { Put(ref n, center); Put(ref n, radius); Put(ref n, height); }
        internal override Shape Build()
        {
            Transform t = transform; Vector3 s = t.lossyScale;
            return Shape.Segment(t.TransformPoint(center), Vector3.up, Math.Abs(height * s.y) * .5, Math.Abs(radius) * MaxAbs(s.x, s.z));
        }

        /// <summary>
        /// The gap kept between the controller and what it touches is fixed at 0.005 here, unlike
        /// Unity's CharacterController, where it is the settable skinWidth (0.08 by default).
        /// </summary>
        const double Skin = .005;
        static readonly List<Shape> obstacles = new List<Shape>();

        /// <summary>
        /// Returns nothing and sends no OnControllerColliderHit message, unlike Unity's Move, which
        /// returns CollisionFlags for the sides, top or bottom that were touched and calls
        /// OnControllerColliderHit for each hit.
        /// </summary>
        public void Move(Vector3 motion)
        {
            if (!Live) return;
            Transform t = transform;
            Vector3d start = t.position, move = motion;
            Shape self = GetShape();
            double step = Math.Max(0f, stepOffset), reach = move.Length + 2 * step + .5;
            Vector3d margin = new Vector3d(reach, reach, reach);
            obstacles.Clear();
            foreach (Collider c in Physics.colliders)
                if (c != this && c.Live && !c.isTrigger && !c.transform.IsChildOf(t) && !Physics.Ignoring(this, c))
                {
                    Shape s = c.GetShape();
                    if (Shape.Overlap(s.min, s.max, self.min - margin, self.max + margin)) obstacles.Add(s);
                }
            var m = new Mover { pos = start, low = self.a - start, high = self.b - start, r = self.r,
                walkable = Math.Cos(slopeLimit * Mathf.Deg2Rad) - 1e-6 };
            m.Depenetrate();
            Vector3d from = m.pos;
            double snap = isGrounded && motion.y <= 0f ? step : 0;
            bool climbing = step > 0 && (motion.x != 0f || motion.z != 0f);
            m.Go(move, step, snap, out bool grounded, out Vector3d support, out Vector3d contact);
            double rise = m.pos.y - from.y, feet = from.y + m.low.y - m.r, limit = step + Math.Max(0f, motion.y) + .01;
            // A step onto ground higher than stepOffset above the feet, or that ended higher on a
            // slope too steep to stand on, is not taken: the move is done again without stepping.
            if (climbing && grounded && (contact.y - feet > limit || rise > limit || support.y < m.walkable && rise > 1e-3))
            {
                m.pos = from;
                m.Go(move, 0, snap, out grounded, out support, out _);
            }
            t.position = m.pos.AsVector3;
            isGrounded = grounded;
            velocity = Time.deltaTime > 0f ? ((m.pos - start) / Time.deltaTime).AsVector3 : Vector3.zero;
        }

        struct Mover
        {
            public Vector3d pos, low, high;
            public double r, walkable;

            public void Depenetrate()
            {
                for (int round = 0; round < 4; round++)
                {
                    bool pushed = false;
                    foreach (Shape s in obstacles)
                    {
                        double gap = s.SegmentDistance(pos + low, pos + high, out _, out Vector3d n, out _) - r;
                        if (gap < -Physics.Contact) { pos = pos + n * (Skin - gap); pushed = true; }
                    }
                    if (!pushed) return;
                }
            }

            /// <summary>Nearest contact of the capsule moved along dir within distance; contacts
            /// it already touches count only if the move goes into them.</summary>
            bool Sweep(Vector3d dir, double distance, out double hitT, out Vector3d normal, out int which, out Vector3d point)
            {
                hitT = double.PositiveInfinity; normal = default; which = -1; point = default;
                Vector3d a = pos + low, b = pos + high;
                for (int k = 0; k < obstacles.Count; k++)
                {
                    Shape s = obstacles[k];
                    double gap = s.SegmentDistance(a, b, out _, out Vector3d n, out Vector3d p) - r, t;
                    if (gap <= Physics.Contact)
                    {
                        if (Vector3d.Dot(dir, n) >= -1e-6) continue;
                        t = 0;
                    }
                    else if (!s.March(a, b, r, dir, 0, Math.Min(distance, hitT), out t, out n, out p)) continue;
                    if (t < hitT) { hitT = t; normal = n; which = k; point = p; }
                }
                return hitT <= distance;
            }

            /// <summary>Moves up to distance along dir, stopping Skin short of a contact.</summary>
            double Travel(Vector3d dir, double distance, out bool hit, out Vector3d normal)
            {
                hit = Sweep(dir, distance + Skin, out double t, out normal, out _, out _);
                double moved = hit ? Math.Min(distance, Math.Max(0, t - Skin)) : distance;
                pos = pos + dir * moved;
                return moved;
            }

            public void Go(Vector3d motion, double lift, double snap, out bool grounded, out Vector3d support, out Vector3d contact)
            {
                grounded = false; support = new Vector3d(0, 1, 0); contact = default;
                Vector3d remaining = new Vector3d(motion.x, 0, motion.z);
                if (remaining.Sq < 1e-14) lift = 0;
                double up = Math.Max(0, motion.y), down = Math.Max(0, -motion.y), raised = 0;
                // Up: the upward part of the motion plus the step height.
                if (up + lift > 0)
                {
                    raised = Travel(new Vector3d(0, 1, 0), up + lift, out _, out _);
                }
                double stepped = Math.Min(lift, raised);
                // Sideways: slide along walls and steep slopes, ride over walkable contacts.
                for (int i = 0; i < 5 && remaining.Sq > 1e-14; i++)
                {
                    double length = remaining.Length; Vector3d dir = remaining / length;
                    double moved = Travel(dir, length, out bool hit, out Vector3d n);
                    if (!hit) break;
                    remaining = dir * (length - moved);
                    if (n.y >= walkable) { remaining = remaining - n * Vector3d.Dot(remaining, n); continue; }
                    Vector3d across = new Vector3d(n.x, 0, n.z); double l = across.Length;
                    if (l < 1e-6) break;
                    across = across / l;
                    remaining = remaining - across * Vector3d.Dot(remaining, across);
                }
                // Down: undo the step, apply the downward motion, and snap to ground within reach.
                double reach = stepped + down + snap;
                Vector3d below = new Vector3d(0, -1, 0);
                if (Sweep(below, reach + 2 * Skin, out double t, out Vector3d normal, out int which, out contact))
                {
                    pos = pos + below * Math.Min(reach, Math.Max(0, t - Skin));
                    grounded = true;
                    support = obstacles[which].SupportNormal(contact, normal);
                }
                else pos = pos + below * (stepped + down);
            }
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        internal const double Contact = 1e-4;
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static readonly List<RaycastHit> found = new List<RaycastHit>();
        static readonly List<Collider> overlapping = new List<Collider>();

        static bool Considered(Collider c, int mask, QueryTriggerInteraction query) =>
            !c.destroyed && c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore) && (object)c.gameObject != null
            && (mask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy;

        internal static RaycastHit Hit(Collider c, Vector3d point, Vector3d normal, double distance) =>
            new RaycastHit { point = point.AsVector3, normal = normal.AsVector3, distance = (float)distance, collider = c };

        /// <summary>Fills found with the ray's hits (only the nearest if asked). A ray starting
        /// inside a collider does not hit it.</summary>
        static void RayHits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction query, bool nearestOnly)
        {
            found.Clear();
            Vector3d o = origin, d = ((Vector3d)direction).Normalized;
            if (d.Sq == 0 || !(maxDistance >= 0)) return;
            RaycastHit best = default; double bestT = double.PositiveInfinity;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (!Considered(c, mask, query)) continue;
                Shape s = c.GetShape();
                if (!Shape.Slab(s.min, s.max, o, d, out double t0, out double t1) || t1 < 0 || t0 > maxDistance) continue;
                if (!s.Ray(o, d, maxDistance, out double t, out Vector3d n)) continue;
                if (!nearestOnly) found.Add(Hit(c, o + d * t, n, t));
                else if (t < bestT) { bestT = t; best = Hit(c, o + d * t, n, t); }
            }
            if (nearestOnly && bestT < double.PositiveInfinity) found.Add(best);
        }

        /// <summary>Fills found with the hits of the sphere (p0 == p1) or capsule swept along
        /// direction. One overlapping at the start reports distance 0, the start point and the
        /// opposite of the direction as normal, like Unity.</summary>
        static void CastHits(Vector3d p0, Vector3d p1, double radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction query)
        {
            found.Clear();
            Vector3d d = ((Vector3d)direction).Normalized;
            radius = Math.Abs(radius);
            if (d.Sq == 0 || !(maxDistance >= 0)) return;
            Vector3d extent = (Vector3d.Max(p0, p1) - Vector3d.Min(p0, p1)) * .5 + new Vector3d(radius, radius, radius), middle = (p0 + p1) * .5;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (!Considered(c, mask, query)) continue;
                Shape s = c.GetShape();
                // The stretch of the sweep over which the two bounding boxes meet.
                if (!Shape.Slab(s.min - extent, s.max + extent, middle, d, out double t0, out double t1) || t1 < 0 || t0 > maxDistance) continue;
                // A collider that overlaps the swept shape at the start gets the sweep's first
                // point p0 as its point, whereas Unity returns the zero vector as the point for
                // such hits; distance 0 and the reversed direction as normal match Unity.
                if (t0 <= 0 && s.SegmentDistance(p0, p1, out _, out _, out _) - radius <= 0) { found.Add(Hit(c, p0, -d, 0)); continue; }
                if (s.March(p0, p1, radius, d, Math.Max(0, t0), Math.Min(maxDistance, t1), out double t, out Vector3d n, out Vector3d point))
                    found.Add(Hit(c, point, n, t));
            }
        }

        static void Overlaps(Vector3d p0, Vector3d p1, double radius, int mask, QueryTriggerInteraction query)
        {
            overlapping.Clear();
            radius = Math.Abs(radius);
            Vector3d r = new Vector3d(radius, radius, radius), min = Vector3d.Min(p0, p1) - r, max = Vector3d.Max(p0, p1) + r;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (!Considered(c, mask, query)) continue;
                Shape s = c.GetShape();
                if (Shape.Overlap(s.min, s.max, min, max) && s.SegmentDistance(p0, p1, out _, out _, out _) <= radius) overlapping.Add(c);
            }
        }

        static int Fill<T>(List<T> from, T[] results)
        {
            int count = Math.Min(from.Count, results.Length);
            from.CopyTo(0, results, 0, count);
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            hitInfo = found.Count > 0 ? found[0] : default;
            return found.Count > 0;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out _, d.magnitude, layerMask, queryTriggerInteraction);
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return found.ToArray();
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return Fill(found, results);
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CastHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            return found.ToArray();
        }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CastHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            return Fill(found, results);
        }
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CastHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            return found.ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Overlaps(position, position, radius, layerMask, queryTriggerInteraction);
            return overlapping.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Overlaps(position, position, radius, layerMask, queryTriggerInteraction);
            return Fill(overlapping, results);
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction);
            return overlapping.ToArray();
        }

        public static void SyncTransforms() { }

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2)); else ignoredPairs.Remove(Pair(collider1, collider2));
        }
        internal static bool Ignoring(Collider a, Collider b) => ignoredPairs.Count > 0 && ignoredPairs.Contains(Pair(a, b));
    }

    /// <summary>Double-precision vector for the geometry.</summary>
    internal struct Vector3d
    {
        public double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
        public Vector3 AsVector3 => new Vector3((float)x, (float)y, (float)z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
        public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
        public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
        public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3d Min(Vector3d a, Vector3d b) => new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3d Max(Vector3d a, Vector3d b) => new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public double Sq => x * x + y * y + z * z;
        public double Length => Math.Sqrt(Sq);
        public Vector3d Normalized { get { double l = Length; return l > 1e-12 ? this / l : default; } }
        public double this[int i] => i == 0 ? x : i == 1 ? y : z;
        public Vector3d With(int i, double value) => new Vector3d(i == 0 ? value : x, i == 1 ? value : y, i == 2 ? value : z);
        public static Vector3d Axis(int i, double value) => default(Vector3d).With(i, value);
    }

    /// <summary>A collider's solid in world space: a capsule (segment a-b swollen by r; a sphere
    /// when a == b) or an oriented box, with its world bounds.</summary>
    internal sealed class Shape
    {
        public bool box;
        public Vector3d a, b; public double r;
        public Vector3d c, ax, ay, az, h;
        public Vector3d min, max;

        public static Shape Capsule(Vector3d a, Vector3d b, double r)
        {
            Vector3d e = new Vector3d(r, r, r);
            return new Shape { a = a, b = b, r = r, min = Vector3d.Min(a, b) - e, max = Vector3d.Max(a, b) + e };
        }
        public static Shape Segment(Vector3d center, Vector3d axis, double halfHeight, double r)
        {
            Vector3d half = axis.Normalized * Math.Max(0, halfHeight - r);
            return Capsule(center - half, center + half, r);
        }
        public static Shape Box(Vector3d c, Quaternion q, Vector3d h)
        {
            Vector3d ax = (q * Vector3.right), ay = (q * Vector3.up), az = (q * Vector3.forward);
            ax = ax.Normalized; ay = ay.Normalized; az = az.Normalized;
            Vector3d e = new Vector3d(Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
            return new Shape { box = true, c = c, ax = ax, ay = ay, az = az, h = h, min = c - e, max = c + e };
        }

        Vector3d Local(Vector3d p) { Vector3d d = p - c; return new Vector3d(Vector3d.Dot(d, ax), Vector3d.Dot(d, ay), Vector3d.Dot(d, az)); }
        Vector3d LocalDir(Vector3d d) => new Vector3d(Vector3d.Dot(d, ax), Vector3d.Dot(d, ay), Vector3d.Dot(d, az));
        Vector3d World(Vector3d l) => c + WorldDir(l);
        Vector3d WorldDir(Vector3d l) => ax * l.x + ay * l.y + az * l.z;

        public static bool Overlap(Vector3d min1, Vector3d max1, Vector3d min2, Vector3d max2) =>
            min1.x <= max2.x && max1.x >= min2.x && min1.y <= max2.y && max1.y >= min2.y && min1.z <= max2.z && max1.z >= min2.z;

        /// <summary>The parameter interval over which the ray o + t d lies in the box min-max.</summary>
        public static bool Slab(Vector3d min, Vector3d max, Vector3d o, Vector3d d, out double t0, out double t1)
        {
            t0 = double.NegativeInfinity; t1 = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                double oi = o[i], di = d[i];
                if (Math.Abs(di) < 1e-15) { if (oi < min[i] || oi > max[i]) return false; continue; }
                double a = (min[i] - oi) / di, b = (max[i] - oi) / di;
                if (a > b) { double s = a; a = b; b = s; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }

        static Vector3d ClosestOnSegment(Vector3d a, Vector3d b, Vector3d p)
        {
            Vector3d ab = b - a; double l = ab.Sq;
            return l < 1e-18 ? a : a + ab * Math.Max(0, Math.Min(1, Vector3d.Dot(p - a, ab) / l));
        }
        /// <summary>Closest points of segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).</summary>
        static void ClosestSegments(Vector3d p1, Vector3d q1, Vector3d p2, Vector3d q2, out Vector3d c1, out Vector3d c2)
        {
            Vector3d d1 = q1 - p1, d2 = q2 - p2, w = p1 - p2;
            double a = d1.Sq, e = d2.Sq, f = Vector3d.Dot(d2, w), s, t;
            if (a < 1e-18 && e < 1e-18) s = t = 0;
            else if (a < 1e-18) { s = 0; t = Math.Max(0, Math.Min(1, f / e)); }
            else
            {
                double cc = Vector3d.Dot(d1, w);
                if (e < 1e-18) { t = 0; s = Math.Max(0, Math.Min(1, -cc / a)); }
                else
                {
                    double bb = Vector3d.Dot(d1, d2), denom = a * e - bb * bb;
                    s = denom > 1e-12 * a * e ? Math.Max(0, Math.Min(1, (bb * f - cc * e) / denom)) : 0;
                    t = (bb * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -cc / a)); }
                    else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (bb - cc) / a)); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
        static Vector3d Perpendicular(Vector3d axis)
        {
            Vector3d p = Vector3d.Cross(axis, new Vector3d(0, 1, 0));
            if (p.Sq < 1e-18) return axis.Sq < 1e-18 ? new Vector3d(0, 1, 0) : new Vector3d(1, 0, 0);
            return p.Normalized;
        }
        static double BoxDistance(Vector3d l, Vector3d h)
        {
            double qx = Math.Abs(l.x) - h.x, qy = Math.Abs(l.y) - h.y, qz = Math.Abs(l.z) - h.z;
            double ox = Math.Max(qx, 0), oy = Math.Max(qy, 0), oz = Math.Max(qz, 0);
            return Math.Sqrt(ox * ox + oy * oy + oz * oz) + Math.Min(Math.Max(qx, Math.Max(qy, qz)), 0);
        }

        /// <summary>Signed distance from p to the solid (negative inside), the unit normal pointing
        /// out of the solid toward p, and the nearest surface point.</summary>
        public double PointDistance(Vector3d p, out Vector3d normal, out Vector3d surface)
        {
            if (!box)
            {
                Vector3d k = ClosestOnSegment(a, b, p), d = p - k; double m = d.Length;
                normal = m > 1e-12 ? d / m : Perpendicular(b - a);
                surface = k + normal * r;
                return m - r;
            }
            Vector3d l = Local(p);
            double qx = Math.Abs(l.x) - h.x, qy = Math.Abs(l.y) - h.y, qz = Math.Abs(l.z) - h.z;
            if (qx > 0 || qy > 0 || qz > 0)
            {
                Vector3d k = new Vector3d(Math.Max(-h.x, Math.Min(h.x, l.x)), Math.Max(-h.y, Math.Min(h.y, l.y)), Math.Max(-h.z, Math.Min(h.z, l.z)));
                Vector3d d = l - k; double m = d.Length;
                normal = WorldDir(d / m); surface = World(k);
                return m;
            }
            int i = qx >= qy && qx >= qz ? 0 : qy >= qz ? 1 : 2;
            double sign = l[i] < 0 ? -1 : 1;
            normal = WorldDir(Vector3d.Axis(i, sign)); surface = World(l.With(i, sign * h[i]));
            return i == 0 ? qx : i == 1 ? qy : qz;
        }

        /// <summary>Signed distance between segment s0-s1 and the solid, the segment's nearest point,
        /// the unit normal from the solid toward it, and the solid's nearest surface point.</summary>
        public double SegmentDistance(Vector3d s0, Vector3d s1, out Vector3d onSegment, out Vector3d normal, out Vector3d surface)
        {
            if ((s1 - s0).Sq < 1e-18) { onSegment = s0; return PointDistance(s0, out normal, out surface); }
            if (!box)
            {
                ClosestSegments(s0, s1, a, b, out Vector3d c1, out Vector3d c2);
                Vector3d d = c1 - c2; double m = d.Length;
                if (m > 1e-12) normal = d / m;
                else { Vector3d cross = Vector3d.Cross(s1 - s0, b - a); normal = cross.Sq > 1e-18 ? cross.Normalized : Perpendicular(b - a); }
                onSegment = c1; surface = c2 + normal * r;
                return m - r;
            }
            // The signed distance is convex along the segment: golden-section search for its minimum.
            Vector3d l0 = Local(s0), ld = Local(s1) - l0;
            const double g = .6180339887498949;
            double lo = 0, hi = 1, x1 = hi - g, x2 = g;
            double f1 = BoxDistance(l0 + ld * x1, h), f2 = BoxDistance(l0 + ld * x2, h);
            for (int i = 0; i < 40; i++)
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxDistance(l0 + ld * x1, h); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxDistance(l0 + ld * x2, h); }
            double best = (lo + hi) * .5, fb = BoxDistance(l0 + ld * best, h);
            if (BoxDistance(l0, h) < fb) { best = 0; fb = BoxDistance(l0, h); }
            if (BoxDistance(l0 + ld, h) < fb) best = 1;
            onSegment = s0 + (s1 - s0) * best;
            return PointDistance(onSegment, out normal, out surface);
        }

        /// <summary>Exact ray test (d unit). A ray starting inside the solid does not hit it.</summary>
        public bool Ray(Vector3d o, Vector3d d, double maxDistance, out double t, out Vector3d normal)
        {
            t = 0; normal = default;
            if (box)
            {
                Vector3d lo = Local(o), ld = LocalDir(d);
                double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    double oi = lo[i], di = ld[i], hi = h[i];
                    if (Math.Abs(di) < 1e-15) { if (Math.Abs(oi) > hi) return false; continue; }
                    double t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    if (t1 > t2) { double s = t1; t1 = t2; t2 = s; }
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    if (t2 < tmax) tmax = t2;
                }
                if (axis < 0 || tmin > tmax || tmin < 0 || tmin > maxDistance) return false;
                t = tmin; normal = WorldDir(Vector3d.Axis(axis, ld[axis] > 0 ? -1 : 1));
                return true;
            }
            if (PointDistance(o, out _, out _) <= 0) return false;
            double best = double.PositiveInfinity;
            RaySphere(o, d, a, r, ref best);
            Vector3d w = b - a; double length = w.Length;
            if (length > 1e-12)
            {
                RaySphere(o, d, b, r, ref best);
                w = w / length;
                Vector3d oc = o - a, op = oc - w * Vector3d.Dot(oc, w), dp = d - w * Vector3d.Dot(d, w);
                double qa = dp.Sq, qb = Vector3d.Dot(op, dp), qc = op.Sq - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-18 && disc >= 0)
                {
                    double tc = (-qb - Math.Sqrt(disc)) / qa, y = Vector3d.Dot(oc + d * tc, w);
                    if (tc >= 0 && y >= 0 && y <= length && tc < best) best = tc;
                }
            }
            if (double.IsInfinity(best) || best > maxDistance) return false;
            t = best;
            PointDistance(o + d * t, out normal, out _);
            return true;
        }
        static void RaySphere(Vector3d o, Vector3d d, Vector3d center, double r, ref double best)
        {
            Vector3d oc = o - center;
            double qb = Vector3d.Dot(oc, d), disc = qb * qb - (oc.Sq - r * r);
            if (disc < 0) return;
            double t = -qb - Math.Sqrt(disc);
            if (t >= 0 && t < best) best = t;
        }

        /// <summary>Sweeps segment s0-s1 swollen by radius along unit dir from t to tEnd and finds
        /// the first contact. The gap is convex in t, so Newton steps from below never pass the
        /// contact, and a gap that stops shrinking means there is none.</summary>
        public bool March(Vector3d s0, Vector3d s1, double radius, Vector3d dir, double t, double tEnd, out double hitT, out Vector3d normal, out Vector3d surface)
        {
            hitT = 0; normal = default; surface = default;
            for (int i = 0; i < 64; i++)
            {
                Vector3d shift = dir * t;
                double gap = SegmentDistance(s0 + shift, s1 + shift, out _, out normal, out surface) - radius;
                if (gap <= Physics.Contact) { hitT = t; return true; }
                double slope = Vector3d.Dot(dir, normal);
                if (slope > -1e-9) return false;
                t += gap / -slope;
                if (t > tEnd) return false;
            }
            return false;
        }

        /// <summary>The normal of the surface a contact stands on: for a box, the most upward of the
        /// faces meeting at the contact point (an edge of a step counts as its top face).</summary>
        public Vector3d SupportNormal(Vector3d point, Vector3d contactNormal)
        {
            if (!box) return contactNormal;
            Vector3d l = Local(point), best = contactNormal; double top = double.NegativeInfinity;
            for (int i = 0; i < 3; i++)
                if (Math.Abs(l[i]) >= h[i] - 1e-4)
                {
                    Vector3d n = WorldDir(Vector3d.Axis(i, l[i] < 0 ? -1 : 1));
                    if (n.y > top) { top = n.y; best = n; }
                }
            return best;
        }
    }
}
