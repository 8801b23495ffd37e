// Stand-in for the Unity engine: colliders, rigidbodies, raycasts and trigger/collision messages. Plain: no solver or joints.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        internal int triangle;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Collider collider { get { return hitCollider; } }
        public Transform transform { get { return hitCollider != null ? hitCollider.transform : null; } }
        public Rigidbody rigidbody { get { return hitCollider != null ? hitCollider.attachedRigidbody : null; } }
        public int triangleIndex { get { return hitCollider is MeshCollider ? triangle : -1; } }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Rigidbody rigidbody { get { return collider.attachedRigidbody; } }
        public GameObject gameObject { get { return collider.gameObject; } }
        public Transform transform { get { return rigidbody != null ? rigidbody.transform : collider.transform; } }
    }

    internal struct Shape
    {
        public bool sphere;
        public Vector3 c;
        public float r;
        public Vector3[] ax;
        public float[] e;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        /// <summary>
        /// Computed the same way whether or not the collider is enabled or its object active,
        /// unlike Unity, which gives an empty bounding box for a disabled collider or an inactive
        /// object.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Shape s = GetShape();
                Vector3 h = s.sphere ? new Vector3(s.r, s.r, s.r) : Vector3.zero;
                for (int i = 0; !s.sphere && i < 3; i++)
                {
                    Vector3 a = s.ax[i] * s.e[i];
                    h += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
                }
                return new Bounds(s.c, h * 2f);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = ray.direction.normalized;
            return d != Vector3.zero && Cast(ray.origin, d, maxDistance, ref hitInfo);
        }

        internal virtual Shape GetShape()
        {
            return Box(Vector3.zero, Vector3.zero);
        }

        internal Shape Box(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Quaternion q = t.rotation;
            Vector3 s = Vector3.Scale(size, t.lossyScale) * 0.5f;
            return new Shape
            {
                c = t.TransformPoint(center),
                ax = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward },
                e = new[] { Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z) }
            };
        }

        internal virtual bool Cast(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            Shape s = GetShape();
            float t;
            Vector3 n;
            if (s.sphere)
            {
                Vector3 m = o - s.c;
                float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - s.r * s.r;
                if (c <= 0f || b > 0f || b * b - c < 0f)
                {
                    return false;
                }
                t = -b - (float)Math.Sqrt(b * b - c);
                n = (o + d * t - s.c).normalized;
            }
            else
            {
                float tMin = 0f, tMax = float.PositiveInfinity;
                int axis = -1;
                float sign = 0f;
                Vector3 m = o - s.c;
                for (int i = 0; i < 3; i++)
                {
                    float p = Vector3.Dot(m, s.ax[i]), v = Vector3.Dot(d, s.ax[i]);
                    if (Math.Abs(v) < 1e-8f)
                    {
                        if (Math.Abs(p) > s.e[i])
                        {
                            return false;
                        }
                        continue;
                    }
                    float t1 = (-s.e[i] - p) / v, t2 = (s.e[i] - p) / v;
                    float near = Math.Min(t1, t2);
                    if (near > tMin)
                    {
                        tMin = near;
                        axis = i;
                        sign = v > 0f ? -1f : 1f;
                    }
                    tMax = Math.Min(tMax, Math.Max(t1, t2));
                    if (tMin > tMax)
                    {
                        return false;
                    }
                }
                if (axis < 0)
                {
                    return false;
                }
                t = tMin;
                n = s.ax[axis] * sign;
            }
            if (t > max)
            {
                return false;
            }
            hit = new RaycastHit { point = o + d * t, normal = n, distance = t, hitCollider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Shape GetShape()
        {
            return Box(center, size);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Shape GetShape()
        {
            Vector3 s = transform.lossyScale;
            float k = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Shape { sphere = true, c = transform.TransformPoint(center), r = radius * k };
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Never read in this stub: for bounds, overlaps and contacts a mesh collider is always the
        /// box around its vertices, unlike Unity, which tests the mesh itself and lets the convex
        /// flag decide which mesh pairs can touch.
        /// </summary>
        public bool convex;

        internal override Shape GetShape()
        {
            Vector3[] v = sharedMesh != null ? sharedMesh.vertices : null;
            if (v == null || v.Length == 0)
            {
                return Box(Vector3.zero, Vector3.zero);
            }
            Vector3 min = v[0], max = v[0];
            foreach (Vector3 p in v)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return Box((min + max) * 0.5f, max - min);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            Vector3[] v = sharedMesh != null ? sharedMesh.vertices : null;
            int[] tri = sharedMesh != null ? sharedMesh.triangles : null;
            if (v == null || tri == null)
            {
                return false;
            }
            Transform tr = transform;
            Vector3 lo = tr.InverseTransformPoint(o), ld = tr.InverseTransformPoint(o + d) - lo;
            float best = max;
            int bi = -1;
            float bu = 0f, bv = 0f;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                Vector3 p = Vector3.Cross(ld, e2);
                float det = Vector3.Dot(e1, p);
                // Only a near-zero determinant skips a triangle, so triangles are hit from either
                // side and the normal is flipped to face the ray, unlike Unity, where a mesh
                // collider is not hit from behind while Physics.queriesHitBackfaces keeps its
                // default of false.
                if (Math.Abs(det) < 1e-12f)
                {
                    continue;
                }
                float inv = 1f / det;
                Vector3 s = lo - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ld, q) * inv;
                float t = Vector3.Dot(e2, q) * inv;
                if (w < 0f || u + w > 1f || t < 0f || t > best)
                {
                    continue;
                }
                best = t;
                bi = i;
                bu = u;
                bv = w;
            }
            if (bi < 0)
            {
                return false;
            }
            Vector3 w0 = tr.TransformPoint(v[tri[bi]]);
            Vector3 n = Vector3.Cross(tr.TransformPoint(v[tri[bi + 1]]) - w0, tr.TransformPoint(v[tri[bi + 2]]) - w0).normalized;
            hit = new RaycastHit
            {
                point = o + d * best, normal = Vector3.Dot(n, d) > 0f ? -n : n, distance = best, hitCollider = this,
                triangle = bi / 3, barycentricCoordinate = new Vector3(1f - bu - bv, bu, bv)
            };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>
        /// Moves the transform at once in this stub, unlike Unity, which carries the move out
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p)
        {
            transform.position = p;
        }

        public void MoveRotation(Quaternion q)
        {
            transform.rotation = q;
        }

        /// <summary>
        /// Changes velocity at once in this stub, unlike Unity, where added forces take effect in
        /// the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            float k = mode == ForceMode.Force || mode == ForceMode.Impulse ? 1f / mass : 1f;
            velocity += force * (mode == ForceMode.Force || mode == ForceMode.Acceleration ? k * Time.fixedDeltaTime : k);
        }

        internal void Integrate(float dt)
        {
            if (useGravity)
            {
                velocity += Physics.gravity * dt;
            }
            velocity *= 1f / (1f + drag * dt);
            angularVelocity *= 1f / (1f + angularDrag * dt);
            Transform t = transform;
            t.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 1e-6f)
            {
                t.rotation = Quaternion.AngleAxis(w * dt * 57.29578f, angularVelocity / w) * t.rotation;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        static Dictionary<long, Collider[]> triggerPairs = new Dictionary<long, Collider[]>();
        static HashSet<long> collisionPairs = new HashSet<long>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Raycast(origin, direction, out hit, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = direction.normalized;
            if (d == Vector3.zero)
            {
                return false;
            }
            bool found = false;
            RaycastHit h = default(RaycastHit);
            foreach (Collider c in Live())
            {
                if (((1 << c.gameObject.layer) & layerMask) != 0 && !(c.isTrigger && !HitsTriggers(queryTriggerInteraction))
                    && c.Cast(origin, d, found ? hitInfo.distance : maxDistance, ref h))
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Linecast(start, end, out hit, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            Shape s = new Shape { sphere = true, c = position, r = radius };
            foreach (Collider c in Live())
            {
                Vector3 p, n;
                if (((1 << c.gameObject.layer) & layerMask) != 0 && !(c.isTrigger && !HitsTriggers(queryTriggerInteraction))
                    && Contact(s, c.GetShape(), out p, out n) <= 0f)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        static bool HitsTriggers(QueryTriggerInteraction q)
        {
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static List<Collider> Live()
        {
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c.enabled && c.gameObject.activeInHierarchy)
                {
                    list.Add(c);
                }
            }
            return list;
        }

        static Vector3 Closest(Shape b, Vector3 p)
        {
            Vector3 q = b.c;
            for (int i = 0; i < 3; i++)
            {
                q += b.ax[i] * Math.Max(-b.e[i], Math.Min(b.e[i], Vector3.Dot(p - b.c, b.ax[i])));
            }
            return q;
        }

        // Separation (<= 0 when overlapping); normal points from b toward a.
        static float Contact(Shape a, Shape b, out Vector3 point, out Vector3 normal)
        {
            if (!a.sphere && b.sphere)
            {
                float sep = Contact(b, a, out point, out normal);
                normal = -normal;
                return sep;
            }
            if (a.sphere)
            {
                Vector3 q = b.sphere ? b.c : Closest(b, a.c);
                Vector3 d = a.c - q;
                float len = d.magnitude, r = b.sphere ? b.r : 0f;
                if (len > 1e-6f)
                {
                    normal = d / len;
                    point = q + normal * r;
                    return len - r - a.r;
                }
                if (b.sphere)
                {
                    normal = Vector3.up;
                    point = a.c;
                    return -a.r - r;
                }
                float depth = float.PositiveInfinity;
                normal = Vector3.up;
                for (int i = 0; i < 3; i++)
                {
                    float p = Vector3.Dot(a.c - b.c, b.ax[i]);
                    if (b.e[i] - Math.Abs(p) < depth)
                    {
                        depth = b.e[i] - Math.Abs(p);
                        normal = b.ax[i] * (p < 0f ? -1f : 1f);
                    }
                }
                point = a.c + normal * depth;
                return -depth - a.r;
            }
            var axes = new List<Vector3>(a.ax);
            axes.AddRange(b.ax);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 x = Vector3.Cross(a.ax[i], b.ax[j]);
                    if (x.magnitude > 1e-4f)
                    {
                        axes.Add(x.normalized);
                    }
                }
            }
            Vector3 dc = a.c - b.c;
            float best = float.NegativeInfinity;
            normal = Vector3.up;
            foreach (Vector3 l in axes)
            {
                float ra = 0f, rb = 0f, dist = Vector3.Dot(dc, l);
                for (int i = 0; i < 3; i++)
                {
                    ra += a.e[i] * Math.Abs(Vector3.Dot(a.ax[i], l));
                    rb += b.e[i] * Math.Abs(Vector3.Dot(b.ax[i], l));
                }
                float sep = Math.Abs(dist) - ra - rb;
                if (sep > best)
                {
                    best = sep;
                    normal = dist < 0f ? -l : l;
                }
            }
            point = (Closest(b, a.c) + Closest(a, b.c)) * 0.5f;
            return best;
        }

        static float Reach(Shape s)
        {
            return s.sphere ? s.r : (float)Math.Sqrt(s.e[0] * s.e[0] + s.e[1] * s.e[1] + s.e[2] * s.e[2]);
        }

        static long Key(Collider a, Collider b)
        {
            return ((long)a.GetInstanceID() << 32) | (uint)b.GetInstanceID();
        }

        /// <summary>
        /// Layers and per-collider ignore settings play no part in which pairs are tested here,
        /// unlike Unity, which skips pairs excluded by its layer collision matrix or by
        /// Physics.IgnoreCollision.
        /// </summary>
        internal static void StandInFixedStep()
        {
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (!body.isKinematic)
                {
                    body.Integrate(dt);
                }
            }
            List<Collider> cols = Live();
            cols.Sort((x, y) => x.GetInstanceID().CompareTo(y.GetInstanceID()));
            var shapes = cols.ConvertAll(c => c.GetShape());
            var bodies = cols.ConvertAll(c => c.attachedRigidbody);
            var nowTriggers = new Dictionary<long, Collider[]>();
            var nowCollisions = new HashSet<long>();
            var sends = new List<Action>();
            for (int i = 0; i < cols.Count; i++)
            {
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider a = cols[i], b = cols[j];
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    bool trigger = a.isTrigger || b.isTrigger;
                    if ((ra != null && ra == rb) || (trigger ? ra == null && rb == null : !Dynamic(ra) && !Dynamic(rb)))
                    {
                        continue;
                    }
                    Vector3 p, n;
                    float sep;
                    if ((shapes[i].c - shapes[j].c).magnitude > Reach(shapes[i]) + Reach(shapes[j])
                        || (sep = Contact(shapes[i], shapes[j], out p, out n)) > 0f)
                    {
                        continue;
                    }
                    long key = Key(a, b);
                    if (trigger)
                    {
                        nowTriggers[key] = new[] { a, b };
                        if (!triggerPairs.ContainsKey(key))
                        {
                            // Only enter and exit are sent for triggers in this stub, unlike
                            // Unity, which also sends OnTriggerStay on each step while a pair
                            // stays overlapped.
                            sends.Add(() => { Send(a, "OnTriggerEnter", b); Send(b, "OnTriggerEnter", a); });
                        }
                        continue;
                    }
                    nowCollisions.Add(key);
                    // Only enter and stay are sent for collisions in this stub, unlike Unity,
                    // which also sends OnCollisionExit once a pair stops touching.
                    string m = collisionPairs.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter";
                    Collision ca = MakeCollision(a, b, ra, rb, p, n, sep), cb = MakeCollision(b, a, rb, ra, p, -n, sep);
                    sends.Add(() => { Send(a, m, ca); Send(b, m, cb); });
                }
            }
            foreach (var pair in triggerPairs)
            {
                if (!nowTriggers.ContainsKey(pair.Key))
                {
                    Collider a = pair.Value[0], b = pair.Value[1];
                    sends.Add(() => { Send(a, "OnTriggerExit", b); Send(b, "OnTriggerExit", a); });
                }
            }
            triggerPairs = nowTriggers;
            collisionPairs = nowCollisions;
            foreach (Action send in sends)
            {
                send();
            }
        }

        static bool Dynamic(Rigidbody r)
        {
            return r != null && !r.isKinematic;
        }

        static Collision MakeCollision(Collider self, Collider other, Rigidbody rs, Rigidbody ro, Vector3 p, Vector3 n, float sep)
        {
            var contact = new ContactPoint { point = p, normal = n, separation = sep, thisCollider = self, otherCollider = other };
            Vector3 v = (ro != null ? ro.velocity : Vector3.zero) - (rs != null ? rs.velocity : Vector3.zero);
            // Always holds a single contact point in this stub, unlike Unity, which can report
            // several contacts for one collision.
            return new Collision { collider = other, contacts = new[] { contact }, relativeVelocity = v };
        }

        static void Send(Collider c, string method, object arg)
        {
            if (c == null || c.gameObject == null)
            {
                return;
            }
            Rigidbody body = c.attachedRigidbody;
            foreach (GameObject go in new[] { c.gameObject, body != null && body.gameObject != c.gameObject ? body.gameObject : null })
            {
                if (go != null && go.activeInHierarchy)
                {
                    foreach (Component comp in go.GetComponents<Component>())
                    {
                        StandIn.SendMessage(comp, method, arg);
                    }
                }
            }
        }

        internal static void StandInReset()
        {
            triggerPairs = new Dictionary<long, Collider[]>();
            collisionPairs = new HashSet<long>();
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }
    }
}
