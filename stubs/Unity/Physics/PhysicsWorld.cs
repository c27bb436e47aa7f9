// Part of the Unity engine stand-in: the physics step, run by EngineLoop.PhysicsStep after FixedUpdate.
// 1. Bodies: mass properties, kinematic velocities (from MovePosition targets or the pose change), then forces,
//    torques, gravity and damping into the velocities of awake dynamic bodies.
// 2. Contacts: collider pairs whose bounds meet (sort and sweep on x), filtered by the layer matrix,
//    IgnoreCollision, shared bodies and joints; contact points from the colliders' signed distances, with a
//    speculative margin so fast bodies don't tunnel.
// 3. Sequential impulses over joints and contacts (restitution, friction); then the position errors (penetration,
//    joints drifted apart or past their limits) are solved apart into pseudo velocities that move the poses this
//    step only, so a correction never stays in the bodies as motion (split impulses).
//    Bodies held by joints or touching each other form islands that wake and sleep as one; the wakes are
//    settled before any solver row is built.
// 4. Velocities into the poses (parents first), kinematic targets, joint projection, sleep.
// 5. Messages: OnCollisionEnter/Stay/Exit, OnTriggerEnter/Stay/Exit, OnJointBreak.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Steps the registered bodies, colliders and joints once per fixed step with a
    /// sequential-impulse solver of its own. s_Touching carries each pair's points from one step to
    /// the next, both to warm-start the solver and to tell Enter from Stay and Exit. GatherJoints
    /// rebuilds s_Jointed before FindPairs reads it. Several tuning values are fixed constants
    /// here, where Unity reads them from the components or the Physics settings.
    /// </summary>
    internal static class PhysicsWorld
    {
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly List<Joint> s_Joints = new List<Joint>();
        static Dictionary<(int, int), Pair> s_Touching = new Dictionary<(int, int), Pair>();
        static bool s_Hooked;

        /// <summary>
        /// The contact offset, bounce threshold and sleep energy are fixed at Unity's default
        /// values for every collider and body. Unity instead reads each Collider's contactOffset,
        /// Physics.bounceThreshold and each Rigidbody's sleepThreshold.
        /// </summary>
        const float k_ContactOffset = 0.01f, k_Slop = 0.005f, k_Baumgarte = 0.2f, k_JointBaumgarte = 0.5f, k_BounceThreshold = 2f;
        const float k_SleepEnergy = 0.005f, k_SleepDelay = 0.4f;

        sealed class Point
        {
            public Vector3 p, n, rA, rB, jt;
            public float sep, kN, target, push, jn, jp;
        }

        sealed class Pair
        {
            public Collider a, b;
            public Rigidbody ra, rb;
            public bool trigger, asleep;
            public readonly List<Point> points = new List<Point>();
            public float friction, bounce;
            public Vector3 relVel;
        }

        sealed class JointRows
        {
            public Joint joint;
            public Rigidbody a, b;
            public Vector3 rA, rB;
            public readonly List<Row> rows = new List<Row>();
            public Vector3 linear, angular;
        }

        sealed class Row
        {
            public bool angular;
            public Vector3 axis;
            public float k, bias, gamma, lambda, lo, hi, lambdaPush;
            public float? push;
        }

        // ---------------------------------------------------------------- registry

        static void Hook()
        {
            if (s_Hooked)
                return;
            s_Hooked = true;
            EngineLoop.PhysicsStep += Step;
        }

        internal static void Add(Collider c) { Hook(); s_Colliders.Add(c); }
        internal static void Remove(Collider c) => s_Colliders.Remove(c);
        internal static void Add(Rigidbody b) { Hook(); s_Bodies.Add(b); }
        internal static void Remove(Rigidbody b) => s_Bodies.Remove(b);
        internal static void Add(Joint j) { Hook(); s_Joints.Add(j); }
        internal static void Remove(Joint j) => s_Joints.Remove(j);

        static bool Live(Component c) => !c.m_Destroyed && c.gameObject != null && c.gameObject.activeInHierarchy;
        static bool Dynamic(Rigidbody b) => b != null && !b.isKinematic;

        /// <summary>Calls a message on every MonoBehaviour of the object (disabled ones too, as Unity does).</summary>
        internal static void Send(GameObject go, string message, object arg)
        {
            if (go == null)
                return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    EngineLoop.Guard(() => mb.InvokeMessage(message, arg));
        }

        // ---------------------------------------------------------------- step

        static void Step(float dt)
        {
            var colliders = new List<Collider>();
            var bodies = new List<Rigidbody>();
            foreach (Rigidbody b in s_Bodies)
                if (Live(b))
                {
                    b.m_StepColliders = new List<Collider>();
                    bodies.Add(b);
                }
            foreach (Collider c in s_Colliders)
            {
                if (!c.Usable)
                    continue;
                c.m_Shape = c.GetShape();
                c.m_Body = c.attachedRigidbody;
                if (c.m_Body != null && !Live(c.m_Body))
                    c.m_Body = null;
                c.m_Body?.m_StepColliders.Add(c);
                colliders.Add(c);
            }
            foreach (Rigidbody b in bodies)
                BeginBody(b, dt);

            var joints = GatherJoints();
            var pairs = FindPairs(colliders, dt);
            var islands = Islands(bodies, joints, pairs, dt);
            joints.RemoveAll(j => !j.a.m_Solve && (j.b == null || !j.b.m_Solve));
            foreach (JointRows j in joints)
                PrepareJoint(j, dt);
            foreach (Pair p in pairs)
                if (!p.trigger)
                    PrepareContacts(p, dt);

            int iterations = Physics.defaultSolverIterations;
            foreach (Rigidbody b in bodies)
                if (b.m_Solve)
                    iterations = Math.Max(iterations, b.solverIterations);
            iterations = Mathf.Clamp(iterations, 1, 32);
            for (int i = 0; i < iterations; i++)
            {
                foreach (JointRows j in joints)
                    SolveJoint(j);
                foreach (Pair p in pairs)
                    if (!p.trigger)
                        SolveContacts(p);
            }
            // The velocity pass and the push pass run the same number of times, taken from
            // solverIterations. Unity also has solverVelocityIterations for its velocity pass,
            // which this step does not read.
            for (int i = 0; i < iterations; i++)
            {
                foreach (JointRows j in joints)
                    PushJoint(j);
                foreach (Pair p in pairs)
                    if (!p.trigger)
                        PushContacts(p);
            }

            var broken = new List<(Joint, float)>();
            foreach (JointRows j in joints)
            {
                float force = j.linear.magnitude / dt, torque = j.angular.magnitude / dt;
                if (force > j.joint.breakForce || torque > j.joint.breakTorque)
                {
                    j.joint.m_Broken = true;
                    broken.Add((j.joint, force));
                }
            }

            Integrate(bodies, dt);
            Sleep(islands);
            Project(joints);
            Messages(pairs);
            foreach (var (joint, force) in broken)
            {
                Send(joint.gameObject, "OnJointBreak", force);
                Object.Destroy(joint);
            }
        }

        static void BeginBody(Rigidbody b, float dt)
        {
            Transform t = b.transform;
            Vector3 pos = t.position;
            Quaternion rot = t.rotation;
            b.m_StartRotation = rot;
            b.m_PushVelocity = b.m_PushAngularVelocity = Vector3.zero;
            b.m_Depth = 0;
            for (Transform p = t.parent; p != null; p = p.parent)
                b.m_Depth++;

            b.MassFrame(b.m_StepColliders, out b.m_LocalCom, out Vector3 inertia);
            b.m_Com = pos + rot * b.m_LocalCom;
            b.m_Frame = rot * b.inertiaTensorRotation;
            b.m_FrameInv = Quaternion.Inverse(b.m_Frame);
            b.m_InvInertia = new Vector3(1f / Mathf.Max(inertia.x, 1e-9f), 1f / Mathf.Max(inertia.y, 1e-9f), 1f / Mathf.Max(inertia.z, 1e-9f));
            b.m_InvMass = 1f / b.mass;

            if (b.isKinematic)
            {
                // Its velocity is the motion it makes this step (a target) or made since the last (moved by hand).
                b.m_Solve = false;
                Vector3 v = Vector3.zero, w = Vector3.zero;
                // A jump of a metre or more is a teleport, whether moved to a target or by hand: it pushes nothing.
                if (b.m_TargetPosition.HasValue || b.m_TargetRotation.HasValue)
                {
                    if (((b.m_TargetPosition ?? pos) - pos).sqrMagnitude < 1f)
                    {
                        v = ((b.m_TargetPosition ?? pos) - pos) / dt;
                        w = AngularVelocity(rot, b.m_TargetRotation ?? rot, dt);
                    }
                }
                else if (b.m_HasPrev && (pos - b.m_PrevPosition).sqrMagnitude < 1f)
                {
                    v = (pos - b.m_PrevPosition) / dt;
                    w = AngularVelocity(b.m_PrevRotation, rot, dt);
                }
                b.m_StepVelocity = v;
                b.m_StepAngularVelocity = w;
                ClearForces(b);
                return;
            }

            b.m_Solve = !b.m_Sleeping;
            if (b.m_Solve)
            {
                Vector3 v = b.m_Velocity + b.m_DeltaV + (b.m_Force * b.m_InvMass + b.m_Acceleration) * dt;
                if (b.useGravity)
                    v += Physics.gravity * dt;
                Vector3 w = b.m_AngularVelocity + b.m_DeltaW + b.m_AngularAcceleration * dt + b.InvI(b.m_AngularImpulse + b.m_Torque * dt);
                v *= Mathf.Max(0f, 1f - b.linearDamping * dt);
                w *= Mathf.Max(0f, 1f - b.angularDamping * dt);
                if (w.magnitude > b.maxAngularVelocity)
                    w = w.normalized * b.maxAngularVelocity;
                b.m_StepVelocity = v;
                b.m_StepAngularVelocity = w;
            }
            else
            {
                b.m_StepVelocity = b.m_StepAngularVelocity = Vector3.zero;
            }
            ClearForces(b);
        }

        static void ClearForces(Rigidbody b)
        {
            b.m_Force = b.m_Acceleration = b.m_DeltaV = Vector3.zero;
            b.m_Torque = b.m_AngularAcceleration = b.m_AngularImpulse = b.m_DeltaW = Vector3.zero;
        }

        static Vector3 AngularVelocity(Quaternion from, Quaternion to, float dt)
        {
            (to * Quaternion.Inverse(from)).ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f)
                angle -= 360f;
            if (Mathf.Abs(angle) < 1e-4f || float.IsNaN(axis.x) || float.IsInfinity(axis.x))
                return Vector3.zero;
            return axis * (angle * Mathf.Deg2Rad / dt);
        }

        // ---------------------------------------------------------------- contacts

        static readonly HashSet<(int, int)> s_Jointed = new HashSet<(int, int)>();

        static (int, int) Key(Object a, Object b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static List<Pair> FindPairs(List<Collider> colliders, float dt)
        {
            foreach (Collider c in colliders)
            {
                Vector3 e = c.m_Shape.Extents;
                float m = k_ContactOffset;
                if (c.m_Body != null)
                    m += (c.m_Body.m_StepVelocity.magnitude + c.m_Body.m_StepAngularVelocity.magnitude * e.magnitude) * dt;
                c.m_Min = c.m_Shape.c - e - Vector3.one * m;
                c.m_Max = c.m_Shape.c + e + Vector3.one * m;
            }
            colliders.Sort((x, y) => x.m_Min.x.CompareTo(y.m_Min.x));
            var pairs = new List<Pair>();
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider a = colliders[i];
                for (int j = i + 1; j < colliders.Count && colliders[j].m_Min.x <= a.m_Max.x; j++)
                {
                    Collider b = colliders[j];
                    if (b.m_Min.y > a.m_Max.y || a.m_Min.y > b.m_Max.y || b.m_Min.z > a.m_Max.z || a.m_Min.z > b.m_Max.z)
                        continue;
                    Pair p = Test(a, b);
                    if (p != null)
                        pairs.Add(p);
                }
            }
            return pairs;
        }

        static Pair Test(Collider a, Collider b)
        {
            Rigidbody ra = a.m_Body, rb = b.m_Body;
            if (ra != null && ra == rb)
                return null;
            bool trigger = a.isTrigger || b.isTrigger;
            if (trigger ? ra == null && rb == null && !(a is CharacterController) && !(b is CharacterController) : !Dynamic(ra) && !Dynamic(rb))
                return null;
            if (Physics.GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) || Physics.Ignored(a, b))
                return null;
            // Two bodies held by a joint never collide with each other here. Unity lets them
            // collide when the joint's enableCollision is set, and this stub's Joint has no such
            // setting.
            if (!trigger && ra != null && rb != null && s_Jointed.Contains(Key(ra, rb)))
                return null;

            var p = new Pair { a = a, b = b, ra = ra, rb = rb, trigger = trigger };
            // Speculative margin: what the two can close this step.
            float margin = trigger ? 0f : k_ContactOffset + (Reach(ra, a) + Reach(rb, b)) * Time.fixedDeltaTime;
            Collide(a.m_Shape, b.m_Shape, margin, p.points);
            if (trigger)
                return p.points.Exists(q => q.sep < 0f) ? p : null;
            if (p.points.Count == 0)
                return null;

            PhysicsMaterial ma = a.sharedMaterial, mb = b.sharedMaterial;
            // Only dynamicFriction reaches the contacts, whether they slide or rest. Unity also
            // applies the materials' staticFriction to contacts that are not sliding.
            p.friction = PhysicsMaterial.Combine(ma != null ? ma.dynamicFriction : 0.6f, mb != null ? mb.dynamicFriction : 0.6f,
                ma != null ? ma.frictionCombine : 0, mb != null ? mb.frictionCombine : 0);
            p.bounce = PhysicsMaterial.Combine(ma != null ? ma.bounciness : 0f, mb != null ? mb.bounciness : 0f,
                ma != null ? ma.bounceCombine : 0, mb != null ? mb.bounceCombine : 0);
            return p;
        }

        /// <summary>A kinematic body moving: it wakes what it touches.</summary>
        static bool Mover(Rigidbody b) => b != null && b.isKinematic && (b.m_StepVelocity != Vector3.zero || b.m_StepAngularVelocity != Vector3.zero);

        static float Reach(Rigidbody b, Collider c) => b == null ? 0f : b.m_StepVelocity.magnitude + b.m_StepAngularVelocity.magnitude * c.m_Shape.Extents.magnitude;

        static void Wake(Rigidbody b, float dt)
        {
            b.WakeUp();
            b.m_Solve = true;
            b.m_StepVelocity = b.useGravity ? Physics.gravity * dt : Vector3.zero;
            b.m_StepAngularVelocity = Vector3.zero;
        }

        // ---------------------------------------------------------------- islands

        /// <summary>
        /// Groups the dynamic bodies held together by joints or touching each other. An island with an awake member,
        /// or touched by a moving kinematic body, is woken whole (a sleeping part would hold its awake neighbours
        /// like a wall); pairs between bodies still asleep are skipped by the solver.
        /// </summary>
        static List<List<Rigidbody>> Islands(List<Rigidbody> bodies, List<JointRows> joints, List<Pair> pairs, float dt)
        {
            var root = new int[bodies.Count];
            var woken = new bool[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                root[i] = i;
                bodies[i].m_Island = i;
            }
            int Find(int i)
            {
                while (root[i] != i)
                    i = root[i] = root[root[i]];
                return i;
            }
            void Link(Rigidbody a, Rigidbody b)
            {
                if (Dynamic(a) && Dynamic(b))
                    root[Find(a.m_Island)] = Find(b.m_Island);
                else if (Dynamic(a) && Mover(b))
                    woken[a.m_Island] = true;
                else if (Dynamic(b) && Mover(a))
                    woken[b.m_Island] = true;
            }
            foreach (JointRows j in joints)
                Link(j.a, j.b);
            foreach (Pair p in pairs)
                if (!p.trigger)
                    Link(p.ra, p.rb);

            var groups = new Dictionary<int, List<Rigidbody>>();
            var awake = new HashSet<int>();
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody b = bodies[i];
                if (!Dynamic(b))
                    continue;
                int r = Find(i);
                if (!groups.TryGetValue(r, out List<Rigidbody> group))
                    groups[r] = group = new List<Rigidbody>();
                group.Add(b);
                if (b.m_Solve || woken[i])
                    awake.Add(r);
            }
            foreach (int r in awake)
                foreach (Rigidbody b in groups[r])
                    if (!b.m_Solve)
                        Wake(b, dt);
            foreach (Pair p in pairs)
                p.asleep = !p.trigger && !(Dynamic(p.ra) && p.ra.m_Solve) && !(Dynamic(p.rb) && p.rb.m_Solve);
            return new List<List<Rigidbody>>(groups.Values);
        }

        /// <summary>An island goes to sleep once every body in it has stayed still long enough.</summary>
        static void Sleep(List<List<Rigidbody>> islands)
        {
            foreach (List<Rigidbody> island in islands)
            {
                if (!island.TrueForAll(b => b.m_Solve && b.m_SleepTime >= k_SleepDelay))
                    continue;
                foreach (Rigidbody b in island)
                {
                    b.m_Sleeping = true;
                    b.m_Velocity = b.m_AngularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>Contact points between two shapes, normals pointing from b to a, deepest first.</summary>
        static void Collide(in Shape a, in Shape b, float margin, List<Point> points)
        {
            if (a.Round)
                Features(a, b, margin, points, false);
            else if (b.Round)
                Features(b, a, margin, points, true);
            else
                BoxBox(a, b, margin, points);
            points.Sort((x, y) => x.sep.CompareTo(y.sep));
            if (points.Count > 6)
                points.RemoveRange(6, points.Count - 6);
        }

        static void Features(in Shape round, in Shape other, float margin, List<Point> points, bool flip)
        {
            round.Segment(out Vector3 s0, out Vector3 s1);
            AddPoint(s0, round.r, other, margin, points, flip);
            if (s0 == s1)
                return;
            AddPoint(s1, round.r, other, margin, points, flip);
            other.MinOnSegment(s0, s1, out float t);
            AddPoint(Vector3.LerpUnclamped(s0, s1, t), round.r, other, margin, points, flip);
        }

        /// <summary>
        /// Two boxes: the separating-axis test picks the normal (faces preferred over edge pairs), then the corners
        /// of each box lying over the other's face give the points; crossing edges give them when no corner does.
        /// </summary>
        static void BoxBox(in Shape a, in Shape b, float margin, List<Point> points)
        {
            Vector3[] ax = { a.q * Vector3.right, a.q * Vector3.up, a.q * Vector3.forward };
            Vector3[] bx = { b.q * Vector3.right, b.q * Vector3.up, b.q * Vector3.forward };
            Vector3 d = a.c - b.c, n = Vector3.up;
            float best = float.NegativeInfinity;
            for (int i = 0; i < 15; i++)
            {
                Vector3 l = i < 3 ? bx[i] : i < 6 ? ax[i - 3] : Vector3.Cross(ax[(i - 6) / 3], bx[(i - 6) % 3]);
                float len = l.magnitude;
                if (len < 1e-3f)
                    continue;
                l /= len;
                float sep = Mathf.Abs(Vector3.Dot(l, d)) - Radius(ax, a.h, l) - Radius(bx, b.h, l);
                if (sep > margin)
                    return;
                if (sep > best + (i < 6 ? 0f : 0.01f))
                {
                    best = sep;
                    n = Vector3.Dot(l, d) < 0f ? -l : l;
                }
            }
            // Each box's corners against the face of the other that looks at it.
            Corners(a, b, bx, n, margin, points, false);
            Corners(b, a, ax, -n, margin, points, true);
            if (points.Count > 0)
                return;
            for (int k = 0; k < 2; k++)
            {
                Shape box = k == 0 ? a : b, other = k == 0 ? b : a;
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                    {
                        if ((i & bit) != 0)
                            continue;
                        Vector3 e0 = box.Corner(i), e1 = box.Corner(i | bit);
                        float dist = other.MinOnSegment(e0, e1, out float t);
                        if (dist < margin)
                            Add(points, new Point { p = Vector3.LerpUnclamped(e0, e1, t), n = n, sep = Mathf.Max(best, dist) });
                    }
            }
        }

        static float Radius(Vector3[] axes, Vector3 h, Vector3 l) =>
            h.x * Mathf.Abs(Vector3.Dot(axes[0], l)) + h.y * Mathf.Abs(Vector3.Dot(axes[1], l)) + h.z * Mathf.Abs(Vector3.Dot(axes[2], l));

        /// <summary>Corners of one box below the face of the other box whose normal is nearest n, lying over that face.</summary>
        static void Corners(in Shape corners, in Shape face, Vector3[] axes, Vector3 n, float margin, List<Point> points, bool flip)
        {
            int k = 0;
            for (int j = 1; j < 3; j++)
                if (Mathf.Abs(Vector3.Dot(axes[j], n)) > Mathf.Abs(Vector3.Dot(axes[k], n)))
                    k = j;
            Vector3 fn = Vector3.Dot(axes[k], n) < 0f ? -axes[k] : axes[k];
            for (int i = 0; i < 8; i++)
            {
                Vector3 v = corners.Corner(i), rel = v - face.c;
                float sep = Vector3.Dot(rel, fn) - face.h[k];
                if (sep >= margin
                    || Mathf.Abs(Vector3.Dot(rel, axes[(k + 1) % 3])) > face.h[(k + 1) % 3] + 1e-3f
                    || Mathf.Abs(Vector3.Dot(rel, axes[(k + 2) % 3])) > face.h[(k + 2) % 3] + 1e-3f)
                    continue;
                Add(points, new Point { p = v - fn * (sep * 0.5f), n = flip ? -fn : fn, sep = sep });
            }
        }

        /// <summary>A point of one core (grown by radius) against the other shape.</summary>
        static void AddPoint(Vector3 core, float radius, in Shape other, float margin, List<Point> points, bool flip)
        {
            float d = other.Distance(core, out Vector3 n);
            float sep = d - radius;
            if (sep >= margin)
                return;
            Add(points, new Point { p = core - n * ((d + radius) * 0.5f), n = flip ? -n : n, sep = sep });
        }

        /// <summary>Adds a contact point, merging it with one less than a centimetre away (the deeper stays).</summary>
        static void Add(List<Point> points, Point p)
        {
            foreach (Point q in points)
            {
                if ((q.p - p.p).sqrMagnitude < 1e-4f)
                {
                    if (p.sep < q.sep)
                    {
                        q.p = p.p;
                        q.n = p.n;
                        q.sep = p.sep;
                    }
                    return;
                }
            }
            points.Add(p);
        }

        static Vector3 Vel(Rigidbody b, Vector3 r) => b == null ? Vector3.zero : b.m_StepVelocity + Vector3.Cross(b.m_StepAngularVelocity, r);

        static Vector3 PushVel(Rigidbody b, Vector3 r) => b == null ? Vector3.zero : b.m_PushVelocity + Vector3.Cross(b.m_PushAngularVelocity, r);

        static float K(Rigidbody b, Vector3 r, Vector3 n) =>
            b == null || !b.m_Solve ? 0f : b.m_InvMass + Vector3.Dot(Vector3.Cross(b.InvI(Vector3.Cross(r, n)), r), n);

        static float KAngular(Rigidbody b, Vector3 axis) => b == null || !b.m_Solve ? 0f : Vector3.Dot(axis, b.InvI(axis));

        static void Apply(Rigidbody b, Vector3 impulse, Vector3 r)
        {
            if (b == null || !b.m_Solve)
                return;
            b.m_StepVelocity += impulse * b.m_InvMass;
            b.m_StepAngularVelocity += b.InvI(Vector3.Cross(r, impulse));
        }

        static void ApplyAngular(Rigidbody b, Vector3 impulse)
        {
            if (b != null && b.m_Solve)
                b.m_StepAngularVelocity += b.InvI(impulse);
        }

        static void ApplyPush(Rigidbody b, Vector3 impulse, Vector3 r, bool angular)
        {
            if (b == null || !b.m_Solve)
                return;
            if (!angular)
                b.m_PushVelocity += impulse * b.m_InvMass;
            b.m_PushAngularVelocity += b.InvI(angular ? impulse : Vector3.Cross(r, impulse));
        }

        static void PrepareContacts(Pair p, float dt)
        {
            if (p.asleep)
                return;
            Rigidbody a = p.ra, b = p.rb;
            float maxDepen = Mathf.Min(Dynamic(a) ? a.maxDepenetrationVelocity : float.PositiveInfinity,
                Dynamic(b) ? b.maxDepenetrationVelocity : float.PositiveInfinity);
            s_Touching.TryGetValue(Key(p.a, p.b), out Pair last);
            for (int i = 0; i < p.points.Count; i++)
            {
                Point q = p.points[i];
                q.rA = a != null ? q.p - a.m_Com : Vector3.zero;
                q.rB = b != null ? q.p - b.m_Com : Vector3.zero;
                Vector3 rel = Vel(a, q.rA) - Vel(b, q.rB);
                float vn = Vector3.Dot(rel, q.n);
                if (i == 0)
                    p.relVel = -rel;
                q.kN = K(a, q.rA, q.n) + K(b, q.rB, q.n);
                float bounce = -vn > k_BounceThreshold ? -p.bounce * vn : 0f;
                if (q.sep > 0f)
                    q.target = vn * dt < -q.sep && bounce > 0f ? bounce : -q.sep / dt;
                else
                    q.target = bounce;
                q.push = Mathf.Min(k_Baumgarte * (-q.sep - k_Slop) / dt, maxDepen);

                // Warm start from the same point last step: resting stacks settle instead of rocking.
                if (last == null || last.a != p.a)
                    continue;
                foreach (Point o in last.points)
                {
                    if ((o.p - q.p).sqrMagnitude > 4e-4f)
                        continue;
                    q.jn = o.jn;
                    q.jt = o.jt - q.n * Vector3.Dot(o.jt, q.n);
                    Apply(a, q.n * q.jn + q.jt, q.rA);
                    Apply(b, -(q.n * q.jn + q.jt), q.rB);
                    break;
                }
            }
        }

        static void SolveContacts(Pair p)
        {
            if (p.asleep)
                return;
            Rigidbody a = p.ra, b = p.rb;
            foreach (Point q in p.points)
            {
                if (q.kN <= 0f)
                    continue;
                float vn = Vector3.Dot(Vel(a, q.rA) - Vel(b, q.rB), q.n);
                float jn = Mathf.Max(0f, q.jn + (q.target - vn) / q.kN);
                Vector3 dj = q.n * (jn - q.jn);
                q.jn = jn;
                Apply(a, dj, q.rA);
                Apply(b, -dj, q.rB);

                Vector3 rel = Vel(a, q.rA) - Vel(b, q.rB);
                Vector3 vt = rel - q.n * Vector3.Dot(rel, q.n);
                float speed = vt.magnitude;
                if (speed < 1e-6f)
                    continue;
                Vector3 t = vt / speed;
                float kT = K(a, q.rA, t) + K(b, q.rB, t);
                if (kT <= 0f)
                    continue;
                Vector3 jt = Vector3.ClampMagnitude(q.jt - t * (speed / kT), p.friction * q.jn);
                Vector3 d = jt - q.jt;
                q.jt = jt;
                Apply(a, d, q.rA);
                Apply(b, -d, q.rB);
            }
        }

        /// <summary>The penetration pushed out through the pseudo velocities.</summary>
        static void PushContacts(Pair p)
        {
            if (p.asleep)
                return;
            foreach (Point q in p.points)
            {
                if (q.kN <= 0f || q.push <= 0f)
                    continue;
                float vn = Vector3.Dot(PushVel(p.ra, q.rA) - PushVel(p.rb, q.rB), q.n);
                float jp = Mathf.Max(0f, q.jp + (q.push - vn) / q.kN);
                Vector3 dj = q.n * (jp - q.jp);
                q.jp = jp;
                ApplyPush(p.ra, dj, q.rA, false);
                ApplyPush(p.rb, -dj, q.rB, false);
            }
        }

        // ---------------------------------------------------------------- joints

        /// <summary>The joints to hold this step, configured on their first; the rows come once the islands are woken.</summary>
        static List<JointRows> GatherJoints()
        {
            s_Jointed.Clear();
            var list = new List<JointRows>();
            foreach (Joint j in s_Joints.ToArray())
            {
                if (j.m_Broken || !Live(j))
                    continue;
                Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                if (a == null || !Live(a) || (!ReferenceEquals(b, null) && (b == null || !Live(b))))
                    continue;
                s_Jointed.Add(b != null ? Key(a, b) : (0, 0));

                Vector3 pA = a.transform.TransformPoint(j.anchor);
                Quaternion qA = a.transform.rotation, qB = b != null ? b.transform.rotation : Quaternion.identity;
                if (!j.m_Configured)
                {
                    if (j.autoConfigureConnectedAnchor)
                        j.connectedAnchor = b != null ? b.transform.InverseTransformPoint(pA) : pA;
                    j.m_RestRotation = Quaternion.Inverse(qB) * qA;
                    j.m_Configured = true;
                }
                list.Add(new JointRows { joint = j, a = a, b = b });
            }
            return list;
        }

        static void PrepareJoint(JointRows jr, float dt)
        {
            Joint j = jr.joint;
            Rigidbody a = jr.a, b = jr.b;
            Vector3 pA = a.transform.TransformPoint(j.anchor);
            Vector3 pB = b != null ? b.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
            Quaternion qA = a.transform.rotation, qB = b != null ? b.transform.rotation : Quaternion.identity;
            jr.rA = pA - a.m_Com;
            jr.rB = b != null ? pB - b.m_Com : Vector3.zero;
            Vector3 err = pA - pB, limited = Vector3.zero;
            bool anyLimited = false;
            for (int i = 0; i < 3; i++)
            {
                var axis = Vector3.zero;
                axis[i] = 1f;
                axis = qA * axis;
                switch (j.LinearMotion(i))
                {
                    case ConfigurableJointMotion.Locked:
                        AddRow(jr, false, axis, 0f, 0f, float.NegativeInfinity, float.PositiveInfinity, k_JointBaumgarte * Vector3.Dot(err, axis) / dt);
                        break;
                    case ConfigurableJointMotion.Limited:
                        anyLimited = true;
                        limited += axis * Vector3.Dot(err, axis);
                        break;
                    default:
                        AddDrive(jr, false, axis, Vector3.Dot(err, axis), j.LinearDrive(i), dt);
                        break;
                }
            }
            float dist = limited.magnitude;
            if (anyLimited && dist > 1e-6f)
            {
                float c = dist - j.LinearLimit;
                AddRow(jr, false, limited / dist, Mathf.Min(c, 0f) / dt, 0f, float.NegativeInfinity, 0f, c > 0f ? k_JointBaumgarte * c / dt : null);
            }

            Vector3 rotErr = RotationVector(qA * Quaternion.Inverse(qB * j.m_RestRotation));
            for (int i = 0; i < 3; i++)
            {
                var axis = Vector3.zero;
                axis[i] = 1f;
                if (j.AngularMotion == ConfigurableJointMotion.Locked)
                    AddRow(jr, true, axis, 0f, 0f, float.NegativeInfinity, float.PositiveInfinity, k_JointBaumgarte * rotErr[i] / dt);
                else
                    AddDrive(jr, true, axis, rotErr[i], j.AngularDrive, dt);
            }
            if (j is CharacterJoint cj)
                AddLimits(jr, cj, qA, qB * j.m_RestRotation, dt);
        }

        /// <summary>
        /// A character joint's limits, in degrees from the pose it was configured in: the twist about its axis, and
        /// the swing of that axis within an elliptical cone, swing1Limit about swingAxis and swing2Limit about the
        /// axis square to both.
        /// </summary>
        static void AddLimits(JointRows jr, CharacterJoint j, Quaternion qA, Quaternion rest, float dt)
        {
            Vector3 axis = j.axis.normalized;
            Quaternion turn = Quaternion.Inverse(rest) * qA;
            float twist = 2f * Mathf.Atan2(Vector3.Dot(new Vector3(turn.x, turn.y, turn.z), axis), turn.w);
            if (twist > Mathf.PI)
                twist -= 2f * Mathf.PI;
            else if (twist < -Mathf.PI)
                twist += 2f * Mathf.PI;
            Vector3 now = qA * axis, was = rest * axis;
            AddLimit(jr, now, twist, j.highTwistLimit.limit, dt);
            AddLimit(jr, -now, -twist, -j.lowTwistLimit.limit, dt);

            Vector3 n = Vector3.Cross(was, now);
            float sin = n.magnitude;
            if (sin < 1e-6f)
                return;
            n /= sin;
            Vector3 local = Quaternion.Inverse(rest) * n, swing1 = Vector3.ProjectOnPlane(j.swingAxis, axis).normalized;
            float c1 = Vector3.Dot(local, swing1) / Mathf.Max(j.swing1Limit.limit, 0.1f), c2 = Vector3.Dot(local, Vector3.Cross(axis, swing1)) / Mathf.Max(j.swing2Limit.limit, 0.1f);
            AddLimit(jr, n, Mathf.Atan2(sin, Vector3.Dot(was, now)), 1f / Mathf.Sqrt(c1 * c1 + c2 * c2), dt);
        }

        /// <summary>A one-sided row keeping an angle (radians, growing about a world axis) below a limit in degrees.</summary>
        static void AddLimit(JointRows jr, Vector3 axis, float angle, float limit, float dt)
        {
            float over = angle - limit * Mathf.Deg2Rad;
            AddRow(jr, true, axis, Mathf.Min(over, 0f) / dt, 0f, float.NegativeInfinity, 0f, over > 0f ? k_JointBaumgarte * over / dt : null);
        }

        static Vector3 RotationVector(Quaternion q)
        {
            q.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f)
                angle -= 360f;
            if (Mathf.Abs(angle) < 1e-5f || float.IsNaN(axis.x) || float.IsInfinity(axis.x))
                return Vector3.zero;
            return axis * (angle * Mathf.Deg2Rad);
        }

        /// <summary>A row held on the velocity (bias: the rate it may close at), and with push, its position error too.</summary>
        static void AddRow(JointRows jr, bool angular, Vector3 axis, float bias, float gamma, float lo, float hi, float? push = null)
        {
            float k = angular ? KAngular(jr.a, axis) + KAngular(jr.b, axis) : K(jr.a, jr.rA, axis) + K(jr.b, jr.rB, axis);
            if (k > 0f)
                jr.rows.Add(new Row { angular = angular, axis = axis, k = k, bias = bias, gamma = gamma, lo = lo, hi = hi, push = push });
        }

        /// <summary>A spring-damper pulling the error to zero, solved implicitly (soft constraint), capped at maximumForce.</summary>
        static void AddDrive(JointRows jr, bool angular, Vector3 axis, float error, JointDrive d, float dt)
        {
            float denom = d.positionDamper + dt * d.positionSpring;
            if (denom <= 0f || d.maximumForce <= 0f)
                return;
            float max = d.maximumForce * dt;
            AddRow(jr, angular, axis, error * d.positionSpring / denom, 1f / (dt * denom), -max, max);
        }

        static void SolveJoint(JointRows jr)
        {
            foreach (Row r in jr.rows)
            {
                float jv = r.angular
                    ? Vector3.Dot(r.axis, (jr.a.m_StepAngularVelocity) - (jr.b != null ? jr.b.m_StepAngularVelocity : Vector3.zero))
                    : Vector3.Dot(r.axis, Vel(jr.a, jr.rA) - Vel(jr.b, jr.rB));
                float lambda = Mathf.Clamp(r.lambda - (jv + r.bias + r.gamma * r.lambda) / (r.k + r.gamma), r.lo, r.hi);
                Vector3 impulse = r.axis * (lambda - r.lambda);
                r.lambda = lambda;
                if (r.angular)
                {
                    ApplyAngular(jr.a, impulse);
                    ApplyAngular(jr.b, -impulse);
                    jr.angular += impulse;
                }
                else
                {
                    Apply(jr.a, impulse, jr.rA);
                    Apply(jr.b, -impulse, jr.rB);
                    jr.linear += impulse;
                }
            }
        }

        /// <summary>The rows' position errors corrected through the pseudo velocities.</summary>
        static void PushJoint(JointRows jr)
        {
            foreach (Row r in jr.rows)
            {
                if (!r.push.HasValue)
                    continue;
                float jv = r.angular
                    ? Vector3.Dot(r.axis, jr.a.m_PushAngularVelocity - (jr.b != null ? jr.b.m_PushAngularVelocity : Vector3.zero))
                    : Vector3.Dot(r.axis, PushVel(jr.a, jr.rA) - PushVel(jr.b, jr.rB));
                float lambda = Mathf.Clamp(r.lambdaPush - (jv + r.push.Value) / r.k, r.lo, r.hi);
                Vector3 impulse = r.axis * (lambda - r.lambdaPush);
                r.lambdaPush = lambda;
                ApplyPush(jr.a, impulse, jr.rA, r.angular);
                ApplyPush(jr.b, -impulse, jr.rB, r.angular);
            }
        }

        /// <summary>
        /// Projection: a locked joint drifted further than its projection distance is snapped back; a limited one
        /// is kept within its limit (the velocity rows alone let a slack link rattle open).
        /// </summary>
        static void Project(List<JointRows> joints)
        {
            foreach (JointRows jr in joints)
            {
                Joint j = jr.joint;
                ConfigurableJointMotion motion = j.LinearMotion(0);
                // Only the x motion picks the case, and only the distance between the anchors is
                // projected. Unity's joint projection also corrects the rotation past a
                // projectionAngle, which this stub's joints do not have.
                float limit = motion == ConfigurableJointMotion.Limited ? j.LinearLimit : motion == ConfigurableJointMotion.Locked ? j.Projection : -1f;
                if (limit < 0f || j.m_Broken)
                    continue;
                Vector3 pA = jr.a.transform.TransformPoint(j.anchor);
                Vector3 pB = jr.b != null ? jr.b.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                Vector3 err = pA - pB;
                float d = err.magnitude;
                if (d <= limit)
                    continue;
                Vector3 shift = err * ((d - limit) / d);
                if (Dynamic(jr.a))
                    jr.a.transform.position -= shift;
                else if (Dynamic(jr.b))
                    jr.b.transform.position += shift;
            }
        }

        // ---------------------------------------------------------------- poses

        static void Integrate(List<Rigidbody> bodies, float dt)
        {
            bodies.Sort((x, y) => x.m_Depth.CompareTo(y.m_Depth));
            foreach (Rigidbody b in bodies)
            {
                Transform t = b.transform;
                if (b.m_TargetPosition.HasValue || b.m_TargetRotation.HasValue)
                {
                    t.SetPositionAndRotation(b.m_TargetPosition ?? t.position, b.m_TargetRotation ?? t.rotation);
                    b.m_TargetPosition = null;
                    b.m_TargetRotation = null;
                    continue;
                }
                if (!b.m_Solve)
                    continue;
                Vector3 v = b.m_StepVelocity, w = b.m_StepAngularVelocity;
                b.m_Velocity = v;
                b.m_AngularVelocity = w;
                Quaternion rot = b.m_StartRotation;
                Vector3 turn = w + b.m_PushAngularVelocity;
                float wm = turn.magnitude;
                if (wm > 1e-9f)
                    rot = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, turn / wm) * rot;
                t.SetPositionAndRotation(b.m_Com + (v + b.m_PushVelocity) * dt - rot * b.m_LocalCom, rot);

                // How long the mass-normalised kinetic energy has stayed low (its island sleeps on it).
                Vector3 wl = b.m_FrameInv * w, iv = b.m_InvInertia;
                float energy = 0.5f * (v.sqrMagnitude + (wl.x * wl.x / iv.x + wl.y * wl.y / iv.y + wl.z * wl.z / iv.z) * b.m_InvMass);
                b.m_SleepTime = energy < k_SleepEnergy ? b.m_SleepTime + dt : 0f;
            }
            foreach (Rigidbody b in bodies)
            {
                b.m_PrevPosition = b.transform.position;
                b.m_PrevRotation = b.transform.rotation;
                b.m_HasPrev = true;
            }
        }

        // ---------------------------------------------------------------- messages

        static void Messages(List<Pair> pairs)
        {
            var now = new Dictionary<(int, int), Pair>();
            var calls = new List<(Pair, string)>();
            foreach (Pair p in pairs)
            {
                var key = Key(p.a, p.b);
                if (p.asleep)
                {
                    if (s_Touching.TryGetValue(key, out Pair was))
                        now[key] = was;
                    continue;
                }
                if (!p.trigger)
                {
                    p.points.RemoveAll(q => q.sep > k_ContactOffset && q.jn <= 0f);
                    if (p.points.Count == 0)
                        continue;
                }
                now[key] = p;
                string kind = p.trigger ? "OnTrigger" : "OnCollision";
                calls.Add((p, kind + (s_Touching.ContainsKey(key) ? "Stay" : "Enter")));
            }
            foreach (var kv in s_Touching)
                if (!now.ContainsKey(kv.Key))
                    calls.Add((kv.Value, (kv.Value.trigger ? "OnTrigger" : "OnCollision") + "Exit"));
            s_Touching = now;

            foreach (var (p, message) in calls)
            {
                if (p.trigger)
                {
                    SendTrigger(p.a, p.ra, message, p.b);
                    SendTrigger(p.b, p.rb, message, p.a);
                    continue;
                }
                bool exit = message == "OnCollisionExit";
                var impulse = Vector3.zero;
                var contacts = new ContactPoint[exit ? 0 : p.points.Count];
                for (int i = 0; i < contacts.Length; i++)
                {
                    Point q = p.points[i];
                    contacts[i] = new ContactPoint { point = q.p, normal = q.n };
                    impulse += q.n * q.jn + q.jt;
                }
                var toA = new Collision { m_Collider = p.b, m_Body = p.rb, m_Contacts = contacts, relativeVelocity = exit ? Vector3.zero : p.relVel, impulse = impulse };
                var flipped = new ContactPoint[contacts.Length];
                for (int i = 0; i < contacts.Length; i++)
                    flipped[i] = new ContactPoint { point = contacts[i].point, normal = -contacts[i].normal };
                var toB = new Collision { m_Collider = p.a, m_Body = p.ra, m_Contacts = flipped, relativeVelocity = -toA.relativeVelocity, impulse = -impulse };
                SendCollision(p.a, p.ra, message, toA);
                SendCollision(p.b, p.rb, message, toB);
            }
        }

        /// <summary>Collision messages go to the rigidbody's object (compound colliders), else the collider's.</summary>
        static void SendCollision(Collider c, Rigidbody body, string message, Collision collision)
        {
            GameObject go = body != null ? body.gameObject : c != null ? c.gameObject : null;
            if (go != null && go.activeInHierarchy)
                Send(go, message, collision);
        }

        /// <summary>Trigger messages go to the collider's object and its rigidbody's object.</summary>
        static void SendTrigger(Collider c, Rigidbody body, string message, Collider other)
        {
            if (c == null || other == null)
                return;
            if (c.gameObject.activeInHierarchy)
                Send(c.gameObject, message, other);
            if (body != null && body.gameObject != c.gameObject && body.gameObject.activeInHierarchy)
                Send(body.gameObject, message, other);
        }
    }
}
