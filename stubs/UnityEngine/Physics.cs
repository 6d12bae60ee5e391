// Stand-in for Unity (UnityEngine): Physics. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of the collider shapes. The physics world is every collider that woke up (so it is
    /// live, not part of a dormant prefab), is enabled and sits on an active object. The shape
    /// parameters are public fields so that cloning a prefab copies them.
    /// </summary>
    public class Collider : Behaviour
    {
        internal static readonly List<Collider> registry = new List<Collider>();
        public bool isTrigger;

        public Collider() { registry.Add(this); }

        private void OnDestroy() { registry.Remove(this); }

        /// <summary>The point of the collider nearest to position; position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!WorldShape(out var s)) return position;
            return PhysicsGeometry.ClosestPoint(s, PhysicsGeometry.V.Of(position)).U;
        }

        // The engine wakes components only on live, active objects (awoken); dormant prefab
        // objects are never active in the hierarchy.
        internal bool Queryable => this && awoken && enabled && gameObject.activeInHierarchy;

        internal bool WorldShape(out PhysicsGeometry.Shape s)
        {
            Transform t = transform;
            return Shape(PhysicsGeometry.V.Of(t.position), t.rotation, PhysicsGeometry.V.Of(t.lossyScale), out s);
        }

        /// <summary>The world shape with the transform at the given pose (scale: lossyScale).</summary>
        internal virtual bool Shape(PhysicsGeometry.V position, Quaternion rotation, PhysicsGeometry.V scale, out PhysicsGeometry.Shape s)
        {
            s = default;
            return false;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        /// <summary>The axis: 0 = x, 1 = y, 2 = z (local).</summary>
        public int direction = 1;
        public float height = 2f;
        public float radius = 0.5f;

        internal override bool Shape(PhysicsGeometry.V position, Quaternion rotation, PhysicsGeometry.V scale, out PhysicsGeometry.Shape s)
        {
            var c = position + PhysicsGeometry.Rotate(rotation, PhysicsGeometry.Mul(scale, PhysicsGeometry.V.Of(center)));
            int d = direction < 0 || direction > 2 ? 1 : direction;
            double along = Math.Abs(scale[d]);
            double across = Math.Max(Math.Abs(scale[(d + 1) % 3]), Math.Abs(scale[(d + 2) % 3]));
            double r = radius * across;
            double half = Math.Max(0.0, Math.Max(height * along, 2 * r) * 0.5 - r);
            var axis = PhysicsGeometry.Rotate(rotation, new PhysicsGeometry.V(d == 0 ? 1 : 0, d == 1 ? 1 : 0, d == 2 ? 1 : 0));
            s = PhysicsGeometry.Shape.Round(c + axis * half, c - axis * half, r);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Shape(PhysicsGeometry.V position, Quaternion rotation, PhysicsGeometry.V scale, out PhysicsGeometry.Shape s)
        {
            var c = position + PhysicsGeometry.Rotate(rotation, PhysicsGeometry.Mul(scale, PhysicsGeometry.V.Of(center)));
            var h = PhysicsGeometry.Mul(scale, PhysicsGeometry.V.Of(size)) * 0.5;
            s = PhysicsGeometry.Shape.Box(c, rotation, new PhysicsGeometry.V(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z)));
            return true;
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
    }

    public class CharacterJoint : Joint
    {
        public bool enableProjection;
        public SoftJointLimit highTwistLimit;
        public SoftJointLimit lowTwistLimit;
        public SoftJointLimit swing1Limit;
    }

    /// <summary>A data holder: nothing simulates rigid bodies here.</summary>
    public class Rigidbody : Component
    {
        public float angularDrag = 0.05f;
        public float drag;
        public float mass = 1f;
        public Vector3 velocity;
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public enum QueryTriggerInteraction
    {
        Collide = 2,
        Ignore = 1,
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 point { get; set; }
    }

    /// <summary>
    /// Queries over the world's colliders: exact rays, sphere casts, overlaps and penetration
    /// for spheres, capsules and oriented boxes.
    /// </summary>
    public class Physics
    {
        /// <summary>The game's gravity.</summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -30f, 0f);

        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        /// <summary>The pair no longer collides with each other (queries still see both).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
            if (collider1 is null || collider2 is null) return;
            ignored.Add((collider1, collider2));
            ignored.Add((collider2, collider1));
        }

        internal static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));

        /// <summary>The colliders a query sees, with their world shapes.</summary>
        internal static List<(Collider collider, PhysicsGeometry.Shape shape)> World(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var list = new List<(Collider, PhysicsGeometry.Shape)>();
            var all = Collider.registry;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Collider c = all[i];
                if (c == null) { all.RemoveAt(i); continue; }   // destroyed
                if (!c.Queryable) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.WorldShape(out var s)) list.Add((c, s));
            }
            list.Reverse();
            return list;
        }

        // Every collider a sphere of the radius (0: a ray) meets moving from origin along
        // direction within maxDistance; start overlaps come back with startOverlap set.
        private static List<(RaycastHit hit, bool startOverlap)> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<(RaycastHit, bool)>();
            var d = PhysicsGeometry.V.Of(direction);
            if (d.Len < 1e-9) return hits;
            d = d.Unit;
            var o = PhysicsGeometry.V.Of(origin);
            double max = float.IsPositiveInfinity(maxDistance) ? double.MaxValue : maxDistance;
            foreach (var (c, s) in World(layerMask, q))
            {
                int k = PhysicsGeometry.Cast(s, o, d, radius, max, out double t, out var n);
                if (k == 0) continue;
                var hit = new RaycastHit { collider = c };
                if (k < 0)
                {
                    hit.distance = 0f;
                    hit.normal = (-d).U;
                    hit.point = Vector3.zero;
                }
                else
                {
                    hit.distance = (float)t;
                    hit.normal = n.U;
                    hit.point = (o + d * t - n * radius).U;
                }
                hits.Add((hit, k < 0));
            }
            return hits;
        }

        private static bool Nearest(List<(RaycastHit hit, bool startOverlap)> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool any = false;
            foreach (var (hit, start) in hits)
            {
                if (start) continue;
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            }
            return any;
        }

        private static RaycastHit[] Hits(List<(RaycastHit hit, bool startOverlap)> hits, bool withStartOverlaps)
        {
            var list = new List<RaycastHit>();
            foreach (var (hit, start) in hits)
                if (withStartOverlaps || !start) list.Add(hit);
            return list.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Hits(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), false);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>The nearest hit; colliders the sphere already overlaps at the origin are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// <summary>Every hit; colliders overlapping the start have distance 0, point zero and normal against the sweep.</summary>
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Hits(Cast(ray.origin, ray.direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction), true);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var d = PhysicsGeometry.V.Of(end) - PhysicsGeometry.V.Of(start);
            double l = d.Len;
            if (l < 1e-9) return false;
            return Raycast(start, d.U, (float)l, layerMask, queryTriggerInteraction);
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // Colliders within radius of the segment a-b (a sphere when a == b).
        private static Collider[] Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            var p0 = PhysicsGeometry.V.Of(a);
            var p1 = PhysicsGeometry.V.Of(b);
            foreach (var (c, s) in World(layerMask, q))
                if (PhysicsGeometry.Distance(s, p0, p1, out _, out _) <= radius) list.Add(c);
            return list.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(position, position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(point0, point1, radius, layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var h = PhysicsGeometry.V.Of(halfExtents);
            var box = PhysicsGeometry.Shape.Box(PhysicsGeometry.V.Of(center), orientation, new PhysicsGeometry.V(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z)));
            var list = new List<Collider>();
            foreach (var (c, s) in World(mask, queryTriggerInteraction))
                if (PhysicsGeometry.Overlaps(box, s)) list.Add(c);
            return Fill(list.ToArray(), results);
        }

        /// <summary>
        /// With colliderA at positionA/rotationA and colliderB at positionB/rotationB (each with its
        /// transform's scale): whether they overlap, and the direction and distance that move A out of B.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!colliderA.Shape(PhysicsGeometry.V.Of(positionA), rotationA, PhysicsGeometry.V.Of(colliderA.transform.lossyScale), out var a)) return false;
            if (!colliderB.Shape(PhysicsGeometry.V.Of(positionB), rotationB, PhysicsGeometry.V.Of(colliderB.transform.lossyScale), out var b)) return false;
            if (!PhysicsGeometry.Penetration(a, b, out var dir, out double depth)) return false;
            direction = dir.U;
            distance = (float)depth;
            return true;
        }
    }

    /// <summary>
    /// The geometry behind the queries, in doubles on its own small vector type. Shapes are in
    /// world space: a round shape is the segment a-b swept by radius r (a sphere when a == b);
    /// a box has a centre, three unit axes and half extents.
    /// </summary>
    internal static class PhysicsGeometry
    {
        private const double Eps = 1e-9;

        internal struct V
        {
            public double x, y, z;
            public V(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
            public static V operator +(V a, V b) => new V(a.x + b.x, a.y + b.y, a.z + b.z);
            public static V operator -(V a, V b) => new V(a.x - b.x, a.y - b.y, a.z - b.z);
            public static V operator -(V a) => new V(-a.x, -a.y, -a.z);
            public static V operator *(V a, double d) => new V(a.x * d, a.y * d, a.z * d);
            public static V operator *(double d, V a) => new V(a.x * d, a.y * d, a.z * d);
            public double this[int i] => i == 0 ? x : i == 1 ? y : z;
            public double Sq => x * x + y * y + z * z;
            public double Len => Math.Sqrt(Sq);
            public V Unit { get { double l = Len; return l > 1e-12 ? this * (1.0 / l) : default; } }
            public static V Of(Vector3 v) => new V(v.x, v.y, v.z);
            public Vector3 U
            {
                get
                {
                    Vector3 r = default;
                    r.x = (float)x;
                    r.y = (float)y;
                    r.z = (float)z;
                    return r;
                }
            }
        }

        internal struct Shape
        {
            public bool box;
            public V a, b;
            public double r;
            public V c, h, u0, u1, u2;

            public static Shape Round(V a, V b, double r) => new Shape { a = a, b = b, r = r, c = (a + b) * 0.5 };

            public static Shape Box(V c, Quaternion rotation, V h) => new Shape
            {
                box = true,
                c = c,
                h = h,
                u0 = Rotate(rotation, new V(1, 0, 0)),
                u1 = Rotate(rotation, new V(0, 1, 0)),
                u2 = Rotate(rotation, new V(0, 0, 1)),
            };

            public Shape Moved(V by)
            {
                Shape s = this;
                s.a = a + by;
                s.b = b + by;
                s.c = c + by;
                return s;
            }

            public V Axis(int i) => i == 0 ? u0 : i == 1 ? u1 : u2;
        }

        public static double Dot(V a, V b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static V Cross(V a, V b) => new V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static V Mul(V a, V b) => new V(a.x * b.x, a.y * b.y, a.z * b.z);
        private static double Clamp01(double t) => t < 0 ? 0 : t > 1 ? 1 : t;
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>The vector turned by the rotation (an all-zero quaternion leaves it as is).</summary>
        public static V Rotate(Quaternion q, V v)
        {
            var u = new V(q.x, q.y, q.z);
            V t = Cross(u, v) * 2;
            return v + t * q.w + Cross(u, t);
        }

        public static V OnSegment(V p, V a, V b)
        {
            V ab = b - a;
            double l = ab.Sq;
            return l < 1e-18 ? a : a + ab * Clamp01(Dot(p - a, ab) / l);
        }

        /// <summary>Closest points c1 on p1-q1 and c2 on p2-q2.</summary>
        public static void SegSeg(V p1, V q1, V p2, V q2, out V c1, out V c2)
        {
            V d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1.Sq, e = d2.Sq, f = Dot(d2, r), s, t;
            if (a <= 1e-18 && e <= 1e-18) { s = t = 0; }
            else if (a <= 1e-18) { s = 0; t = Clamp01(f / e); }
            else
            {
                double c = Dot(d1, r);
                if (e <= 1e-18) { t = 0; s = Clamp01(-c / a); }
                else
                {
                    double b = Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-18 * a * e ? Clamp01((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Clamp01(-c / a); }
                    else if (t > 1) { t = 1; s = Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        private static V ToLocal(in Shape s, V p)
        {
            V d = p - s.c;
            return new V(Dot(d, s.u0), Dot(d, s.u1), Dot(d, s.u2));
        }

        private static V ToWorld(in Shape s, V l) => s.c + s.u0 * l.x + s.u1 * l.y + s.u2 * l.z;

        private static V ClosestOnBox(in Shape s, V p)
        {
            V l = ToLocal(s, p);
            return ToWorld(s, new V(Clamp(l.x, -s.h.x, s.h.x), Clamp(l.y, -s.h.y, s.h.y), Clamp(l.z, -s.h.z, s.h.z)));
        }

        /// <summary>The point of the shape nearest to p; p itself when inside.</summary>
        public static V ClosestPoint(in Shape s, V p)
        {
            if (s.box) return ClosestOnBox(s, p);
            V core = OnSegment(p, s.a, s.b);
            V d = p - core;
            double l = d.Len;
            return l <= s.r ? p : core + d * (s.r / l);
        }

        // Whether the segment p0-p1 meets the box, and where it first does (parameter t).
        private static bool SegmentInBox(in Shape s, V p0, V p1, out double t)
        {
            V o = ToLocal(s, p0);
            V d = ToLocal(s, p1) - o;
            double tmin = 0, tmax = 1;
            t = 0;
            for (int i = 0; i < 3; i++)
            {
                double h = s.h[i];
                if (Math.Abs(d[i]) < 1e-12)
                {
                    if (o[i] < -h || o[i] > h) return false;
                    continue;
                }
                double t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                if (t1 > t2) { double x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            t = tmin;
            return true;
        }

        // Distance between the segment p0-p1 and the box (0 when they meet). The distance from a
        // point moving along a segment to a convex set is convex in the segment parameter, so a
        // ternary search finds the nearest point.
        private static double SegBox(in Shape s, V p0, V p1, out V onSeg, out V onBox)
        {
            if (SegmentInBox(s, p0, p1, out double tin))
            {
                onSeg = onBox = p0 + (p1 - p0) * tin;
                return 0;
            }
            V d = p1 - p0;
            double lo = 0, hi = 1;
            if (d.Sq > 1e-18)
            {
                for (int i = 0; i < 80 && hi - lo > 1e-10; i++)
                {
                    double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    V a = p0 + d * m1, b = p0 + d * m2;
                    if ((a - ClosestOnBox(s, a)).Sq <= (b - ClosestOnBox(s, b)).Sq) hi = m2; else lo = m1;
                }
            }
            onSeg = p0 + d * ((lo + hi) * 0.5);
            onBox = ClosestOnBox(s, onSeg);
            return (onSeg - onBox).Len;
        }

        /// <summary>
        /// Distance from the segment p0-p1 to the shape's surface (negative inside a round shape,
        /// 0 inside a box), with the nearest points on each.
        /// </summary>
        public static double Distance(in Shape s, V p0, V p1, out V onSeg, out V onShape)
        {
            if (s.box) return SegBox(s, p0, p1, out onSeg, out onShape);
            SegSeg(s.a, s.b, p0, p1, out V core, out onSeg);
            V d = onSeg - core;
            double l = d.Len;
            onShape = l > 1e-12 ? core + d * (s.r / l) : core;
            return l - s.r;
        }

        private static double Extent(in Shape s, V axis)
            => s.h.x * Math.Abs(Dot(s.u0, axis)) + s.h.y * Math.Abs(Dot(s.u1, axis)) + s.h.z * Math.Abs(Dot(s.u2, axis));

        // Separating axis test of two boxes; on overlap, the axis of least overlap (pointing from
        // B towards A) and that overlap.
        private static bool BoxBox(in Shape A, in Shape B, out V axis, out double overlap)
        {
            axis = default;
            overlap = double.MaxValue;
            V d = A.c - B.c;
            for (int k = 0; k < 15; k++)
            {
                V l;
                if (k < 3) l = A.Axis(k);
                else if (k < 6) l = B.Axis(k - 3);
                else
                {
                    l = Cross(A.Axis((k - 6) / 3), B.Axis((k - 6) % 3));
                    if (l.Sq < 1e-10) continue;
                    l = l.Unit;
                }
                double dist = Dot(d, l);
                double o = Extent(A, l) + Extent(B, l) - Math.Abs(dist);
                if (o < 0) return false;
                if (o < overlap) { overlap = o; axis = dist >= 0 ? l : -l; }
            }
            return true;
        }

        /// <summary>Whether the box query shape and the shape touch.</summary>
        public static bool Overlaps(in Shape box, in Shape s)
        {
            if (s.box) return BoxBox(box, s, out _, out _);
            return SegBox(box, s.a, s.b, out _, out _) <= s.r;
        }

        /// <summary>Whether A and B overlap; dir and depth move A out of B.</summary>
        public static bool Penetration(in Shape A, in Shape B, out V dir, out double depth)
        {
            if (!A.box && !B.box)
            {
                SegSeg(A.a, A.b, B.a, B.b, out V pa, out V pb);
                V d = pa - pb;
                double l = d.Len;
                depth = A.r + B.r - l;
                dir = l > 1e-9 ? d * (1 / l) : (A.c - B.c).Sq > 1e-18 ? (A.c - B.c).Unit : new V(0, 1, 0);
                return depth > 0;
            }
            if (A.box && B.box) return BoxBox(A, B, out dir, out depth) && depth > 0;
            if (!A.box) return RoundBox(A, B, out dir, out depth);
            bool hit = RoundBox(B, A, out dir, out depth);
            dir = -dir;
            return hit;
        }

        // A round shape R against a box B: the push that moves R out of B.
        private static bool RoundBox(in Shape R, in Shape B, out V dir, out double depth)
        {
            double dist = SegBox(B, R.a, R.b, out V onSeg, out V onBox);
            if (dist > 1e-9)
            {
                depth = R.r - dist;
                dir = (onSeg - onBox) * (1 / dist);
                return depth > 0;
            }
            // The core reaches into the box: the least push along one of the box's axes.
            depth = double.MaxValue;
            dir = default;
            V mid = (R.a + R.b) * 0.5, half = (R.b - R.a) * 0.5;
            for (int i = 0; i < 3; i++)
            {
                V u = B.Axis(i);
                double dd = Dot(mid - B.c, u);
                double o = B.h[i] + Math.Abs(Dot(half, u)) + R.r - Math.Abs(dd);
                if (o < depth) { depth = o; dir = dd >= 0 ? u : -u; }
            }
            return depth > 0;
        }

        private static void RaySphere(V o, V d, V c, double r, ref double best, ref V n, ref bool hit)
        {
            V m = o - c;
            double b = Dot(m, d), cq = m.Sq - r * r;
            if (cq > 0 && b > 0) return;
            double disc = b * b - cq;
            if (disc < 0) return;
            double t = Math.Max(0, -b - Math.Sqrt(disc));
            if (t > best) return;
            best = t;
            n = (o + d * t - c).Unit;
            hit = true;
        }

        private static void RayCylinder(V o, V d, V a, V b, double r, ref double best, ref V n, ref bool hit)
        {
            V ab = b - a;
            double len = ab.Len;
            if (len < 1e-12) return;
            V ax = ab * (1 / len);
            V m = o - a;
            V dp = d - ax * Dot(d, ax), mp = m - ax * Dot(m, ax);
            double A = dp.Sq;
            if (A < 1e-12) return;
            double B = Dot(mp, dp), C = mp.Sq - r * r;
            double disc = B * B - A * C;
            if (disc < 0) return;
            double t = (-B - Math.Sqrt(disc)) / A;
            if (t < 0 || t > best) return;
            double along = Dot(m + d * t, ax);
            if (along < 0 || along > len) return;
            best = t;
            n = (mp + dp * t).Unit;
            hit = true;
        }

        // First entry of the ray o + d t (d unit) into the capsule a-b of radius r, within max.
        private static bool RayCapsule(V o, V d, V a, V b, double r, double max, out double t, out V n)
        {
            t = max;
            n = default;
            bool hit = false;
            RaySphere(o, d, a, r, ref t, ref n, ref hit);
            if ((b - a).Sq > 1e-18)
            {
                RaySphere(o, d, b, r, ref t, ref n, ref hit);
                RayCylinder(o, d, a, b, r, ref t, ref n, ref hit);
            }
            return hit;
        }

        // Ray against the box: 1 hit (t, outward face normal), 0 miss, -1 origin inside.
        private static int RayBox(in Shape s, V o, V d, double max, out double t, out V n)
        {
            t = 0;
            n = default;
            V lo = ToLocal(s, o);
            V ld = new V(Dot(d, s.u0), Dot(d, s.u1), Dot(d, s.u2));
            double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                double p = lo[i], dd = ld[i], h = s.h[i];
                if (Math.Abs(dd) < 1e-12)
                {
                    if (p < -h || p > h) return 0;
                    continue;
                }
                double t1 = (-h - p) / dd, t2 = (h - p) / dd;
                if (t1 > t2) { double x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return 0;
            }
            if (tmax < 0) return 0;
            if (axis < 0 || tmin < 0) return -1;
            if (tmin > max) return 0;
            t = tmin;
            n = s.Axis(axis) * (ld[axis] > 0 ? -1 : 1);
            return 1;
        }

        private static V Corner(in Shape s, int bits)
            => ToWorld(s, new V((bits & 1) != 0 ? s.h.x : -s.h.x, (bits & 2) != 0 ? s.h.y : -s.h.y, (bits & 4) != 0 ? s.h.z : -s.h.z));

        // A sphere of radius r moving along the ray against the box: the ray against the box
        // rounded by r. Entering the box grown by r finds the region; in an edge or corner
        // region the rounded part is the capsule around that edge.
        private static bool RayRoundBox(in Shape s, V o, V d, double r, double max, out double t, out V n)
        {
            Shape e = s;
            e.h = s.h + new V(r, r, r);
            int k = RayBox(e, o, d, max, out double te, out V ne);
            t = 0;
            n = default;
            if (k == 0) return false;
            double t0 = k < 0 ? 0 : te;
            V p = ToLocal(s, o + d * t0);
            int u = 0, v = 0;
            for (int i = 0; i < 3; i++)
            {
                if (p[i] < -s.h[i]) u |= 1 << i;
                if (p[i] > s.h[i]) v |= 1 << i;
            }
            int m = u | v;
            if ((m & (m - 1)) == 0)
            {
                // A face region: the grown box's face is the contact.
                if (k < 0) return false;
                t = te;
                n = ne;
                return true;
            }
            if (m == 7)
            {
                bool hit = false;
                t = max;
                for (int bit = 1; bit <= 4; bit <<= 1)
                {
                    if (RayCapsule(o, d, Corner(s, v), Corner(s, v ^ bit), r, max, out double tc, out V nc) && tc <= t)
                    {
                        t = tc;
                        n = nc;
                        hit = true;
                    }
                }
                return hit;
            }
            return RayCapsule(o, d, Corner(s, u ^ 7), Corner(s, v), r, max, out t, out n);
        }

        /// <summary>
        /// A sphere of radius r (0: a ray) moving from o along the unit direction d up to max
        /// against the shape: 1 = hit at t with the shape's outward normal at the contact,
        /// 0 = no hit, -1 = it already overlaps the shape at o.
        /// </summary>
        public static int Cast(in Shape s, V o, V d, double r, double max, out double t, out V n)
        {
            t = 0;
            n = default;
            if (!s.box)
            {
                double R = s.r + r;
                if ((o - OnSegment(o, s.a, s.b)).Len < R - Eps) return -1;
                return RayCapsule(o, d, s.a, s.b, R, max, out t, out n) ? 1 : 0;
            }
            if (r <= 0) return RayBox(s, o, d, max, out t, out n);
            if ((o - ClosestOnBox(s, o)).Len < r - Eps) return -1;
            return RayRoundBox(s, o, d, r, max, out t, out n) ? 1 : 0;
        }
    }
}
