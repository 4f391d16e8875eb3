// Stand-in for the Unity engine: Rigidbody and the physics step. After each fixed step's FixedUpdate calls, every
// awake non-kinematic body is moved by its velocity, forces, gravity and drag; bodies are pushed out of the colliders
// they sink into, lose the velocity that drives them in (with friction along the surface), fall asleep when still,
// and OnCollisionEnter goes to both sides of each new contact. No joints, no bounce. Written from the engine's
// documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        static Rigidbody() { Engine.FixedStepDone += PhysicsStep.Run; }

        public Rigidbody() { s_bodies.Add(this); }

        Vector3 m_velocity, m_angularVelocity;
        float m_mass = 1f;
        bool m_kinematic;
        // Forces (as accelerations) and velocity changes waiting for the next step.
        internal Vector3 m_accel, m_dv;
        internal bool m_hasMove;
        internal Vector3 m_moveTo;
        internal bool m_sleeping;
        internal float m_still;
        // The velocity the last step gave (for a kinematic body, how far it moved over the step).
        internal Vector3 m_stepVelocity;
        internal Vector3 m_lastPos;
        internal bool m_hasLastPos;
        // What a sleeping body rests on; it wakes when one of them goes or moves.
        internal List<Collider> m_restingOn;

        public float mass
        {
            get { return m_mass; }
            set { m_mass = Mathf.Clamp(value, 1e-7f, 1e9f); }
        }

        public Vector3 velocity
        {
            get { return m_velocity; }
            set { m_velocity = value; if (value.sqrMagnitude > 0f) WakeUp(); }
        }

        public Vector3 angularVelocity
        {
            get { return m_angularVelocity; }
            set { m_angularVelocity = value; if (value.sqrMagnitude > 0f) WakeUp(); }
        }

        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;

        public bool isKinematic
        {
            get { return m_kinematic; }
            set
            {
                if (m_kinematic == value) return;
                m_kinematic = value;
                if (!value) WakeUp();
            }
        }

        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        // Mass-normalised kinetic energy under which a body may sleep.
        public float sleepThreshold { get; set; } = 0.005f;

        // The fastest a body is pushed out of what it has sunk into (the engine's default, 10 m/s).
        public float maxDepenetrationVelocity { get; set; } = 10f;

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

        // The centre of the body's own colliders' bounds, weighted by their volume; its position when it has none.
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                float weight = 0f;
                foreach (var c in GetComponentsInChildren<Collider>())
                {
                    if (!c.Active || c.isTrigger || c.attachedRigidbody != this) continue;
                    Bounds b = c.bounds;
                    Vector3 s = b.size;
                    float w = Math.Max(s.x * s.y * s.z, 1e-9f);
                    sum += b.center * w;
                    weight += w;
                }
                return weight > 0f ? sum / weight : transform.position;
            }
        }

        // The body is carried there at the next physics step.
        public void MovePosition(Vector3 position)
        {
            m_moveTo = position;
            m_hasMove = true;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_accel += force / m_mass; break;
                case ForceMode.Acceleration: m_accel += force; break;
                case ForceMode.Impulse: m_dv += force / m_mass; break;
                case ForceMode.VelocityChange: m_dv += force; break;
            }
            WakeUp();
        }

        // A push away from the explosion that falls off linearly to nothing at the radius (a radius of 0 means no
        // fall-off); the upwards modifier lowers the apparent centre to lift the body.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 com = worldCenterOfMass;
            Vector3 nearest = com;
            float best = float.PositiveInfinity;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.Active || c.attachedRigidbody != this) continue;
                Vector3 onSeg, onShape, n;
                float d = c.Distance(c.Pose, explosionPosition, explosionPosition, float.PositiveInfinity, out onSeg, out onShape, out n);
                if (d <= 0f) { nearest = explosionPosition; best = 0f; break; }
                if (d < best) { best = d; nearest = onShape; }
            }
            float dist = (nearest - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 dir = com - from;
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
            AddForce(dir * (explosionForce * scale), mode);
        }

        public void WakeUp()
        {
            m_sleeping = false;
            m_still = 0f;
            m_restingOn = null;
        }

        public bool IsSleeping() { return m_sleeping; }

        internal bool Active { get { return !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy; } }

        // A body starts awake when its GameObject becomes active (a copy included), and a kinematic one's motion
        // is measured afresh from there.
        internal override void OnActivated()
        {
            WakeUp();
            m_hasLastPos = false;
        }

        internal bool Simulated { get { return !m_kinematic && Active; } }

        internal void Sleep()
        {
            m_sleeping = true;
            m_velocity = Vector3.zero;
            m_angularVelocity = Vector3.zero;
        }

        internal void SetVelocities(Vector3 v, Vector3 w)
        {
            m_velocity = v;
            m_angularVelocity = w;
        }
    }

    // The physics step that runs after each fixed step's FixedUpdate calls.
    internal static class PhysicsStep
    {
        const float ContactOffset = 0.01f;
        const float Friction = 0.6f;
        const float MaxAngularVelocity = 7f;
        const float TimeToSleep = 0.4f;

        struct Shape
        {
            public Collider c;
            public PhysPose pose;
            public Bounds bounds;
            public Rigidbody body;
            public float minX, maxX;
        }

        // A contact: shape a (of the awake body ra) against shape b (of rb, null when static), the normal pointing
        // from b towards a.
        struct Contact
        {
            public int a, b;
            public Rigidbody ra, rb;
            public Vector3 point, normal;
            public float depth;
            public Vector3 relativeVelocity;
        }

        const int VelocityPasses = 4;

        static readonly List<Shape> s_shapes = new List<Shape>();
        static readonly List<int> s_order = new List<int>();
        static readonly List<Contact> s_contacts = new List<Contact>();
        static HashSet<long> s_touching = new HashSet<long>();
        static HashSet<long> s_nowTouching = new HashSet<long>();
        static readonly List<Contact> s_new = new List<Contact>();

        static long Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) ^ (uint)y;
        }

        internal static void Run(float dt)
        {
            if (dt <= 0f) return;
            var bodies = Rigidbody.s_bodies;
            for (int i = bodies.Count - 1; i >= 0; i--) if (bodies[i].m_destroyed) bodies.RemoveAt(i);
            foreach (var rb in bodies.ToArray()) Integrate(rb, dt);
            Collide(dt);
            foreach (var rb in bodies.ToArray()) Settle(rb, dt);
        }

        static void Integrate(Rigidbody rb, float dt)
        {
            if (!rb.Active) { rb.m_accel = rb.m_dv = Vector3.zero; rb.m_hasMove = false; return; }
            var t = rb.transform;
            if (rb.m_hasMove) { t.position = rb.m_moveTo; rb.m_hasMove = false; }
            if (rb.isKinematic || rb.m_sleeping)
            {
                Vector3 now = t.position;
                rb.m_stepVelocity = rb.isKinematic && rb.m_hasLastPos ? (now - rb.m_lastPos) / dt : Vector3.zero;
                rb.m_lastPos = now; rb.m_hasLastPos = true;
                rb.m_accel = rb.m_dv = Vector3.zero;
                return;
            }
            Vector3 v = rb.velocity + rb.m_dv + rb.m_accel * dt;
            if (rb.useGravity) v += Physics.gravity * dt;
            v *= Math.Max(0f, 1f - rb.drag * dt);
            Vector3 w = rb.angularVelocity * Math.Max(0f, 1f - rb.angularDrag * dt);
            if (w.magnitude > MaxAngularVelocity) w = w.normalized * MaxAngularVelocity;
            rb.m_accel = rb.m_dv = Vector3.zero;
            float angle = w.magnitude * dt;
            if (angle > 1e-9f)
            {
                // Turns about the centre of mass.
                Vector3 com = rb.worldCenterOfMass;
                Quaternion dq = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w.normalized);
                Vector3 pos = t.position;
                t.rotation = dq * t.rotation;
                t.position = com + dq * (pos - com) + v * dt;
            }
            else t.position = t.position + v * dt;
            rb.SetVelocities(v, w);
            rb.m_stepVelocity = v;
            rb.m_lastPos = t.position; rb.m_hasLastPos = true;
        }

        static bool Awake(Rigidbody rb) { return rb != null && rb.Simulated && !rb.m_sleeping; }

        static bool Sleeping(Rigidbody rb) { return rb != null && rb.Simulated && rb.m_sleeping; }

        static bool Pushing(Rigidbody rb) { return rb != null && rb.isKinematic && rb.Active && rb.m_stepVelocity.sqrMagnitude > 1e-6f; }

        static bool Wake(Rigidbody sleeper, Shape mine, Shape pusher)
        {
            if (!Geo.Overlaps(mine.bounds, pusher.bounds, ContactOffset)) return false;
            Vector3 n, point;
            if (!(Collider.Penetration(mine.c, mine.pose, pusher.c, pusher.pose, out n, out point) > -ContactOffset)) return false;
            sleeper.WakeUp();
            return true;
        }

        static int ByMinX(int x, int y) { return s_shapes[x].minX.CompareTo(s_shapes[y].minX); }

        static void Collide(float dt)
        {
            var shapes = s_shapes;
            shapes.Clear();
            // Nothing can touch anything while no body is awake or pushed.
            bool any = false;
            foreach (var body in Rigidbody.s_bodies) if (Awake(body) || Pushing(body)) { any = true; break; }
            if (!any) return;
            var all = Collider.s_all;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var c = all[i];
                if (c.m_destroyed) { all.RemoveAt(i); continue; }
                if (!c.Active || c.isTrigger) continue;
                Bounds b = c.WorldBox;
                shapes.Add(new Shape { c = c, pose = c.Pose, bounds = b, body = c.attachedRigidbody, minX = b.min.x, maxX = b.max.x });
            }
            // Candidate pairs by sweeping the shapes along x; each pair once.
            var order = s_order;
            order.Clear();
            for (int i = 0; i < shapes.Count; i++) order.Add(i);
            order.Sort(ByMinX);
            var contacts = s_contacts;
            contacts.Clear();
            s_nowTouching.Clear();
            s_new.Clear();
            for (int oi = 0; oi < order.Count; oi++)
            {
                int i = order[oi];
                for (int oj = oi + 1; oj < order.Count; oj++)
                {
                    int j = order[oj];
                    if (shapes[j].minX > shapes[i].maxX + ContactOffset) break;
                    Rigidbody bi = shapes[i].body, bj = shapes[j].body;
                    if (bi == bj) continue;
                    bool ai = Awake(bi), aj = Awake(bj);
                    if (!ai && !aj)
                    {
                        // A moving kinematic body wakes a sleeping one it runs into.
                        if (Sleeping(bi) && Pushing(bj)) ai = Wake(bi, shapes[i], shapes[j]);
                        else if (Sleeping(bj) && Pushing(bi)) aj = Wake(bj, shapes[j], shapes[i]);
                        if (!ai && !aj) continue;
                    }
                    // The awake body (the one made first, when both are) is side a.
                    int a = i, b = j;
                    if (!ai || (aj && bj.GetInstanceID() < bi.GetInstanceID())) { a = j; b = i; }
                    Collider ca = shapes[a].c, cb = shapes[b].c;
                    if (!Geo.Overlaps(shapes[a].bounds, shapes[b].bounds, ContactOffset)) continue;
                    if (ca.Ignores(cb) || Physics.GetIgnoreLayerCollision(ca.m_gameObject.layer, cb.m_gameObject.layer)) continue;
                    Vector3 n, point;
                    float depth = Collider.Penetration(ca, shapes[a].pose, cb, shapes[b].pose, out n, out point);
                    if (!(depth > -ContactOffset)) continue;
                    Rigidbody ra = shapes[a].body, rb = shapes[b].body;
                    var ct = new Contact { a = a, b = b, ra = ra, rb = rb, point = point, normal = n, depth = depth };
                    ct.relativeVelocity = Velocity(rb) - ra.velocity;
                    long key = Key(ca, cb);
                    if (s_nowTouching.Add(key) && !s_touching.Contains(key)) s_new.Add(ct);
                    if (depth > 0f) contacts.Add(ct);
                }
            }
            Solve(contacts, dt);
            // Contacts of sleeping bodies were not looked at again; they still hold.
            foreach (long key in s_touching) if (!s_nowTouching.Contains(key) && SleepingPair(key)) s_nowTouching.Add(key);
            var swap = s_touching; s_touching = s_nowTouching; s_nowTouching = swap;
            foreach (var ct in s_new) Send(shapes[ct.a], shapes[ct.b], ct);
        }

        // A body's velocity as a contact sees it: a kinematic one's is how it moved over the step.
        static Vector3 Velocity(Rigidbody rb)
        {
            if (rb == null) return Vector3.zero;
            return rb.Simulated && !rb.m_sleeping ? rb.velocity : rb.m_stepVelocity;
        }

        static bool Movable(Rigidbody rb) { return rb != null && rb.Simulated; }

        // Pushes each body (and an awake other body, by their masses) out along the normal, then takes out the
        // velocity that drives them together, with friction along the surface, over a few passes so that stacked
        // contacts settle together.
        static void Solve(List<Contact> contacts, float dt)
        {
            for (int k = 0; k < contacts.Count; k++)
            {
                var ct = contacts[k];
                var other = ct.rb;
                if (Movable(other) && other.m_sleeping)
                {
                    // A sleeping body stays asleep under a gentle touch, as a support.
                    float approach = Vector3.Dot(ct.ra.velocity, ct.normal);
                    if (0.5f * approach * approach > other.sleepThreshold) other.WakeUp();
                }
                bool both = Movable(other) && !other.m_sleeping;
                float ma = ct.ra.mass, mb = both ? other.mass : float.PositiveInfinity;
                float shareA = both ? mb / (ma + mb) : 1f;
                Move(ct.ra, ct.normal * (Math.Min(ct.depth, ct.ra.maxDepenetrationVelocity * dt) * shareA));
                if (both) Move(other, -ct.normal * (Math.Min(ct.depth, other.maxDepenetrationVelocity * dt) * (1f - shareA)));
            }
            for (int pass = 0; pass < VelocityPasses; pass++)
            {
                for (int k = 0; k < contacts.Count; k++)
                {
                    var ct = contacts[k];
                    Rigidbody ra = ct.ra, other = ct.rb;
                    bool both = Movable(other) && !other.m_sleeping;
                    float ma = ra.mass, mb = both ? other.mass : float.PositiveInfinity;
                    Vector3 va = ra.velocity, vb = Velocity(other);
                    Vector3 rel = va - vb;
                    float vn = Vector3.Dot(rel, ct.normal);
                    if (vn >= 0f) continue;
                    float inv = 1f / ma + (both ? 1f / mb : 0f);
                    float jn = -vn / inv;
                    Vector3 tangent = rel - ct.normal * vn;
                    float vt = tangent.magnitude;
                    Vector3 jt = vt > 1e-9f ? -tangent / vt * Math.Min(vt / inv, Friction * jn) : Vector3.zero;
                    Vector3 impulse = ct.normal * jn + jt;
                    // Friction slows the spin of what slides or rolls on the surface too.
                    float keep = pass > 0 ? 1f : vt > 1e-9f ? Math.Max(0.5f, 1f - Friction * Math.Abs(vn) / vt) : 0.5f;
                    ra.SetVelocities(va + impulse / ma, ra.angularVelocity * keep);
                    if (both) other.SetVelocities(other.velocity - impulse / mb, other.angularVelocity * keep);
                }
            }
        }

        static bool SleepingPair(long key)
        {
            int x = (int)(key >> 32), y = (int)(uint)key;
            foreach (var rb in Rigidbody.s_bodies)
            {
                if (!rb.m_sleeping || !rb.Simulated || rb.m_restingOn == null) continue;
                foreach (var c in rb.GetComponentsInChildren<Collider>())
                {
                    int id = c.GetInstanceID();
                    if (id != x && id != y) continue;
                    int otherId = id == x ? y : x;
                    foreach (var o in rb.m_restingOn) if (o != null && o.GetInstanceID() == otherId) return true;
                }
            }
            return false;
        }

        static void Move(Rigidbody rb, Vector3 delta)
        {
            if (delta.sqrMagnitude < 1e-16f) return;
            var t = rb.transform;
            t.position = t.position + delta;
            rb.m_lastPos = t.position;
        }

        // OnCollisionEnter to both sides: each gets the other collider, the other's velocity relative to its own, and
        // the contact normal pointing towards itself.
        static void Send(Shape a, Shape b, Contact ct)
        {
            var toA = new Collision
            {
                m_Collider = b.c, m_Rigidbody = b.body, m_RelativeVelocity = ct.relativeVelocity,
                m_Contacts = new[] { new ContactPoint { m_Point = ct.point, m_Normal = ct.normal } }
            };
            var toB = new Collision
            {
                m_Collider = a.c, m_Rigidbody = a.body, m_RelativeVelocity = -ct.relativeVelocity,
                m_Contacts = new[] { new ContactPoint { m_Point = ct.point, m_Normal = -ct.normal } }
            };
            Deliver(a, toA);
            Deliver(b, toB);
        }

        static void Deliver(Shape s, Collision collision)
        {
            if (s.c.m_destroyed || s.c.m_gameObject == null) return;
            Messages.Send(s.c.m_gameObject, "OnCollisionEnter", collision, false);
            if (s.body != null && !s.body.m_destroyed && s.body.m_gameObject != s.c.m_gameObject)
                Messages.Send(s.body.m_gameObject, "OnCollisionEnter", collision, false);
        }

        // A still body falls asleep after a while; a sleeping one wakes when what it rests on goes or moves.
        static void Settle(Rigidbody rb, float dt)
        {
            if (!rb.Simulated) return;
            if (rb.m_sleeping)
            {
                if (rb.m_restingOn == null) return;
                foreach (var c in rb.m_restingOn)
                {
                    if (c == null || !c.Active) { rb.WakeUp(); return; }
                    var o = c.attachedRigidbody;
                    if (o != null && o != rb && (o.m_stepVelocity.sqrMagnitude > 1e-6f || Awake(o))) { rb.WakeUp(); return; }
                }
                return;
            }
            float energy = 0.5f * (rb.velocity.sqrMagnitude + rb.angularVelocity.sqrMagnitude);
            if (energy >= rb.sleepThreshold) { rb.m_still = 0f; return; }
            rb.m_still += dt;
            if (rb.m_still < TimeToSleep) return;
            var under = new List<Collider>();
            foreach (var s in s_shapes)
            {
                if (s.body != rb) continue;
                foreach (var o in s_shapes)
                    if (o.body != rb && s_touching.Contains(Key(s.c, o.c))) under.Add(o.c);
            }
            rb.Sleep();
            rb.m_restingOn = under;
        }
    }
}
