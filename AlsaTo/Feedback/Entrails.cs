/*
 * Simulates and draws loops of internal organs hanging from a skeleton's pelvis. In play, Spill
 * reuses the instance already bound to the same bone array or builds a new one, destroying the
 * oldest when at the body cap; Preview runs the same steps up front. Each LateUpdate advances a
 * fixed-step clock, moves each loop as a Verlet strand whose ends follow pins stored in pelvis
 * space, rebuilds a tube mesh from Catmull-Rom rings and sometimes drips blood. The static s_Live
 * list lets SetOut, Has and Spill find an instance by bone-array reference, not by content.
 */
using System;
using System.Collections.Generic;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// Loops of internal organs left hanging by a kill.
    ///
    /// Each loop is a strand pinned at both ends to the pelvis, simulated
    /// in LateUpdate with Verlet integration, capsule body collision and
    /// ground raycasts, and drawn as a tube mesh.
    /// </summary>
    public sealed class Entrails : MonoBehaviour
    {
        /// <summary>
        /// Nodes per strand, with the first and last pinned; Sub is the number of mesh rings per
        /// segment and Sides the facets around each ring.
        /// </summary>
        private const int Nodes = 14;
        private const int Sub = 3;
        private const int Sides = 8;
        /// <summary>
        /// Fixed simulation step of 1/90 s; gravity, drip velocity and the spill clock all assume
        /// this size.
        /// </summary>
        private const float Step = 1f / 90f;
        /// <summary>
        /// Every loop on this body shares one mesh, laid out loop after loop in the vertex buffer.
        /// </summary>
        private readonly List<Loop> m_Loops = new List<Loop>();
        private Transform[] m_Bones;
        private AvatarConfig m_Avatar;
        private GoreConfig m_Gore;
        private Mesh m_Mesh;
        private Vector3[] m_Verts;
        private Vector3[] m_Normals;
        /// <summary>
        /// Simulated clock advanced only in Step increments; loop start times and drip timing are
        /// read against it, not Time.time.
        /// </summary>
        private float m_Now;
        /// <summary>
        /// Unspent real time, capped at Step * Sub so one frame runs at most three steps.
        /// </summary>
        private float m_Accum;
        private float m_NextDrip;
        /// <summary>
        /// m_Out is the target set by SetOut; m_OutNow eases toward it by 0.01 per step, so going
        /// from 0 to 1 takes 100 steps, about 1.1 s.
        /// </summary>
        private float m_Out = 1f;
        private float m_OutNow = 1f;
        /// <summary>
        /// Counts frames in play and steps in Preview; it staggers the ground raycasts.
        /// </summary>
        private int m_Frame;
        private int m_WorldMask;

        /// <summary>
        /// Sets how far the loops on this skeleton hang out, from 0 to 1.
        /// </summary>
        public static void SetOut(Transform[] bones, float amount)
        {
            // The match is by array reference, so every live instance holding this exact array is
            // updated.
            foreach (Entrails e in s_Live)
                if (e != null && e.m_Bones == bones)
                    e.m_Out = Mathf.Clamp01(amount);
        }

        private static readonly List<Entrails> s_Live = new List<Entrails>();

        /// <summary>
        /// Unlike Spill, this does not prune destroyed entries first; they are skipped by the null
        /// check.
        /// </summary>
        public static bool Has(Transform[] bones)
        {
            foreach (Entrails e in s_Live)
                if (e != null && e.m_Bones == bones)
                    return true;
            return false;
        }

        /// <summary>
        /// A body that already has entrails gets exactly one extra loop whatever loops asks for;
        /// only a new body gets the full count.
        /// </summary>
        public static Entrails Spill(Transform[] bones, AvatarConfig avatar,
            Vector3 wound, Vector3 outward, Vector3 along, float length, int loops)
        {
            if (!GoreFX.On || GoreFX.GutMaterial == null || bones == null)
                return null;
            if (bones[0] == null)
                return null;
            GoreConfig g = GoreFX.Config;
            if (!g.entrails || loops <= 0)
                return null;

            // Destroyed components compare equal to null in Unity, so this drops instances removed
            // elsewhere before matching.
            s_Live.RemoveAll(e => e == null);
            foreach (Entrails live in s_Live)
                if (live.m_Bones == bones)
                {
                    live.AddLoops(wound, outward, along, length, 1);
                    return live;
                }

            // With maxEntrailBodies at 2 and two bodies live, the oldest is destroyed to make
            // room; Mathf.Max(1, …) keeps at least one slot so the loop can end.
            while (s_Live.Count >= Mathf.Max(1, g.maxEntrailBodies))
            {
                Destroy(s_Live[0].gameObject);
                s_Live.RemoveAt(0);
            }

            Entrails e2 = Create(bones, avatar, g, GoreFX.GutMaterial);
            e2.AddLoops(wound, outward, along, length, loops);
            s_Live.Add(e2);
            return e2;
        }

        private static Entrails Create(Transform[] bones, AvatarConfig avatar,
            GoreConfig g, Material material)
        {
            // Parented with local pose kept, so the holder sits at the pelvis origin and moves
            // with it.
            GameObject holder = new GameObject("Entrails") { layer = Layers.Gib };
            holder.transform.SetParent(bones[0], false);
            MeshRenderer ra = holder.AddComponent<MeshRenderer>();
            ra.sharedMaterial = material;
            ra.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            Entrails e = holder.AddComponent<Entrails>();
            e.m_Bones = bones;
            e.m_Avatar = avatar;
            e.m_Gore = g;
            e.m_WorldMask = Layers.Mask(Layers.Default);
            e.m_Mesh = new Mesh { name = "Entrails" };
            // Marked dynamic because vertices and normals are rewritten every frame.
            e.m_Mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = e.m_Mesh;
            return e;
        }

        /// <summary>
        /// Builds entrails and runs their simulation for the given number
        /// of seconds up front, for previewing outside of play.
        /// </summary>
        public static Entrails Preview(Transform[] bones, AvatarConfig avatar, GoreConfig g,
            Material material, Vector3 wound, Vector3 outward, Vector3 along,
            float length, int loops, float seconds)
        {
            Entrails e = Create(bones, avatar, g, material);
            e.AddLoops(wound, outward, along, length, loops);
            Transform pelvis = bones[0];
            // The step count is the ceiling of seconds × 90; 2 seconds gives 180 steps, and
            // m_Frame advances per step so ground queries still stagger.
            for (float t = 0f; t < seconds; t += Step)
            {
                e.m_Now += Step;
                e.m_Frame++;
                e.Simulate(pelvis);
            }
            e.BuildMesh();
            return e;
        }

        private void AddLoops(Vector3 wound, Vector3 outward, Vector3 along,
            float length, int count)
        {
            Transform b = m_Bones[0];
            // A near-zero outward falls back to the pelvis forward, and along is made
            // perpendicular to outward so loops spread across the wound face.
            outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : b.forward;
            along = Vector3.ProjectOnPlane(along, outward);
            along = along.sqrMagnitude > 1e-6f
                ? along.normalized
                : Vector3.Cross(outward, Vector3.up).normalized;

            // Half-width of the spread of loop centres: a length of 0.1 gives 0.03; it is clamped
            // to 0.01–0.09, so any length of 0.22 or more gives 0.09.
            float across = Mathf.Clamp(length * 0.5f - 0.02f, 0.01f, 0.09f);
            // Loops beyond maxEntrailLoops on this body are dropped without notice.
            for (int n = 0; n < count && m_Loops.Count < m_Gore.maxEntrailLoops; n++)
            {
                Loop l = new Loop();
                float d = UnityEngine.Random.Range(-across, across);
                float reach = UnityEngine.Random.Range(0.03f, 0.065f);
                Vector3 mid = wound + outward * 0.004f + along * d;
                // Pins are 3–6.5 cm apart, centred 4 mm out from the wound, and stored in
                // pelvis-local space so they ride with the body.
                l.pinA = b.InverseTransformPoint(mid - along * (reach * 0.5f));
                l.pinB = b.InverseTransformPoint(mid + along * (reach * 0.5f));

                // Some loops run long; the rest stay short.
                float r = UnityEngine.Random.value;
                // The long branch needs both n and the existing loop count divisible by 3, e.g.
                // the first loop on an empty body takes 60–100% of the length range; the others
                // take r² × 0.45, skewed short.
                l.full = Mathf.Lerp(m_Gore.entrailLength.x, m_Gore.entrailLength.y,
                    n % 3 == 0 && (m_Loops.Count % 3) == 0
                        ? 0.6f + 0.4f * r : r * r * 0.45f);
                // Loop n starts n × 0.25–0.7 s after the others, so loops spill in turn rather
                // than all at once.
                l.start = m_Now + n * UnityEngine.Random.Range(0.25f, 0.7f);
                l.phase = UnityEngine.Random.value * 10f;

                Vector3 pa = b.TransformPoint(l.pinA), pb = b.TransformPoint(l.pinB);
                for (int i = 0; i < Nodes; i++)
                {
                    // Initial shape is the straight pin-to-pin line bowed 2.5 cm outward at the
                    // middle plus up to 4 mm jitter; prev equal to p means zero starting velocity.
                    float t = i / (float)(Nodes - 1);
                    Vector3 p = Vector3.Lerp(pa, pb, t)
                        + outward * (0.025f * Mathf.Sin(t * Mathf.PI))
                        + UnityEngine.Random.insideUnitSphere * 0.004f;
                    l.p[i] = l.prev[i] = p;
                    // Negative infinity marks the floor as unknown, forcing a raycast on the first
                    // ground check.
                    l.floor[i] = float.NegativeInfinity;
                }
                m_Loops.Add(l);
            }
            // All buffers are resized for the new loop count; BuildMesh refuses to run on
            // mismatched sizes.
            Allocate();
        }

        private void Allocate()
        {
            // One extra vertex per ring repeats the seam so u reaches 1; with 40 rings that is 360
            // vertices per loop.
            int around = Sides + 1;
            int rings = (Nodes - 1) * Sub + 1;
            int perLoop = around * rings;
            int vertCount = perLoop * m_Loops.Count;
            m_Verts = new Vector3[vertCount];
            m_Normals = new Vector3[vertCount];

            Vector2[] uv = new Vector2[vertCount];
            // Each loop has 39 ring gaps × 8 quads × 6 indices, 1872 indices.
            int[] tris = new int[m_Loops.Count * (rings - 1) * Sides * 6];
            int t = 0;
            for (int l = 0; l < m_Loops.Count; l++)
            {
                int o = l * perLoop;
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j <= Sides; j++)
                        uv[o + i * around + j] = new Vector2(j / (float)Sides,
                            i * 0.085f + m_Loops[l].phase);

                for (int i = 0; i + 1 < rings; i++)
                    for (int j = 0; j < Sides; j++)
                    {
                        // a and c lie on ring i, d and e on ring i + 1; each quad becomes
                        // triangles a-c-d and c-e-d.
                        int a = o + i * around + j, c = a + 1,
                            d = a + around, e = d + 1;
                        tris[t++] = a; tris[t++] = c; tris[t++] = d;
                        tris[t++] = c; tris[t++] = e; tris[t++] = d;
                    }
            }

            // Clearing first drops the old index buffer so it is not checked against the new
            // vertex array.
            m_Mesh.Clear();
            m_Mesh.vertices = m_Verts;
            m_Mesh.normals = m_Normals;
            m_Mesh.uv = uv;
            m_Mesh.triangles = tris;
        }

        /// <summary>
        /// Moves the entrails onto a rebuilt skeleton and lets them hang
        /// fully out again.
        /// </summary>
        public void Rebind(Transform[] bones)
        {
            // Loop state is kept; because pins are pelvis-local, the ends jump to the new pelvis
            // at once.
            if (bones == null || bones[0] == null)
                return;
            m_Out = 1f;
            m_Bones = bones;
            transform.SetParent(bones[0], false);
        }

        private void OnDestroy()
        {
            s_Live.Remove(this);
            if (m_Mesh != null)
                Destroy(m_Mesh);
        }

        private void LateUpdate()
        {
            // A destroyed pelvis removes the whole holder.
            Transform pelvis = m_Bones != null ? m_Bones[0] : null;
            if (pelvis == null)
            {
                Destroy(gameObject);
                return;
            }

            // At 60 fps one frame adds 0.0167 s, running one step and banking 0.0056 s; a 0.1 s
            // hitch is capped to three steps and the rest is dropped, so the simulation slows
            // rather than piling up work.
            m_Accum = Mathf.Min(m_Accum + Time.deltaTime, Step * Sub);
            m_Frame++;
            while (m_Accum >= Step)
            {
                m_Accum -= Step;
                m_Now += Step;
                Simulate(pelvis);
            }

            BuildMesh();
            Drip();
        }

        private void Simulate(Transform pelvis)
        {
            // Verlet moves by acceleration × dt² per step.
            Vector3 grav = Physics.gravity * (Step * Step);
            float r = m_Gore.entrailRadius;
            m_OutNow = Mathf.MoveTowards(m_OutNow, m_Out, 0.01f);

            for (int l = 0; l < m_Loops.Count; l++)
            {
                Loop e = m_Loops[l];
                float age = m_Now - e.start;
                Vector3 a = pelvis.TransformPoint(e.pinA);
                Vector3 c = pelvis.TransformPoint(e.pinB);

                // Linear progress over the spill time, at least 0.5 s, shaped by ease-out: at
                // halfway, 1 - 0.5² = 0.75. Before a loop's start the negative age clamps to 0 and
                // it stays short.
                float eased = Mathf.Clamp01(age / Mathf.Max(0.5f, m_Gore.entrailSpillTime));
                float slack = (1f - (1f - eased) * (1f - eased)) * m_OutNow;
                // Rest length per segment: total length goes from pin distance + 3 cm toward full,
                // split over 13 segments; full 1.3 m and fully out gives 0.1 m each.
                float seg = Mathf.Lerp(Vector3.Distance(a, c) + 0.03f, e.full, slack) / (Nodes - 1);

                // Only interior nodes integrate; velocity keeps 98.5% per step.
                for (int i = 1; i < Nodes - 1; i++)
                {
                    Vector3 v = (e.p[i] - e.prev[i]) * 0.985f;
                    e.prev[i] = e.p[i];
                    e.p[i] += v + grav;
                }

                // Six relaxation passes with the ends re-pinned each time; neighbour links are
                // rigid, and skip-one links at 1.62 × seg with 0.35 stiffness resist but allow
                // folding.
                for (int pass = 0; pass < 6; pass++)
                {
                    e.p[0] = a;
                    e.p[Nodes - 1] = c;
                    for (int i = 0; i + 1 < Nodes; i++)
                        Distance(e, i, i + 1, seg, minOnly: false, stiffness: 1f);
                    for (int i = 0; i + 2 < Nodes; i++)
                        Distance(e, i, i + 2, seg * 1.62f, minOnly: false, stiffness: 0.35f);
                }

                // Nodes next to the pins skip collision and follow their constraints only.
                for (int i = 2; i < Nodes - 2; i++)
                {
                    BodyCollision(ref e.p[i], r);
                    Ground(e, i, r);
                }

                // Writing prev as well leaves the ends with no stored velocity.
                e.p[0] = e.prev[0] = a;
                e.p[Nodes - 1] = e.prev[Nodes - 1] = c;
            }
        }

        /// <summary>
        /// Each endpoint moves half the stretch toward the other; if one is a pinned end the other
        /// takes all of it. Rest 0.1, length 0.12, stiffness 1 moves each 0.01.
        /// </summary>
        private static void Distance(Loop l, int i, int j, float rest, bool minOnly, float stiffness = 1f)
        {
            Vector3 d = l.p[j] - l.p[i];
            float len = d.magnitude;
            if (len < 1e-6f || (minOnly && len >= rest))
                return;
            Vector3 delta = d * ((len - rest) / len * 0.5f * stiffness);
            bool fi = i == 0, fj = j == Nodes - 1;
            if (fi && fj)
                return;
            if (fi)
                l.p[j] -= delta * 2f;
            else if (fj)
                l.p[i] += delta * 2f;
            else
            {
                l.p[i] += delta;
                l.p[j] -= delta;
            }
        }

        // Body colliders are capsules along the torso and legs; a point
        // inside one is pushed back out to its surface.
        private void BodyCollision(ref Vector3 p, float r)
        {
            // The torso capsule runs from 3 cm below the pelvis to 16 cm past the chest; adding r
            // keeps the tube surface, not its centre line, outside the body.
            Transform pelvis = m_Bones[0], chest = m_Bones[1];
            if (pelvis != null && chest != null)
                Capsule(ref p, pelvis.position - pelvis.up * 0.03f,
                    chest.position + chest.up * 0.16f, 0.118f + r);
            Leg(ref p, Bone.ThighL, m_Avatar.thighLength, 0.07f + r);
            Leg(ref p, Bone.ThighR, m_Avatar.thighLength, 0.07f + r);
            Leg(ref p, Bone.ShinL, m_Avatar.shinLength, 0.048f + r);
            Leg(ref p, Bone.ShinR, m_Avatar.shinLength, 0.048f + r);
        }

        private void Leg(ref Vector3 p, Bone bone, float length, float radius)
        {
            // Each leg capsule extends the bone's length along its up axis.
            Transform t = m_Bones[(int)bone];
            if (t != null)
                Capsule(ref p, t.position, t.position + t.up * length, radius);
        }

        private static void Capsule(ref Vector3 p, Vector3 a, Vector3 b, float radius)
        {
            Vector3 c = Geometry.ClosestPointOnSegment(p, a, b);
            Vector3 d = p - c;
            float m = d.sqrMagnitude;
            // A point exactly on the axis has no push direction and is left alone; radius 0.1 with
            // the point 0.06 out moves it to 0.1 in the same direction.
            if (m >= radius * radius || m < 1e-10f)
                return;
            m = Mathf.Sqrt(m);
            p = c + d * (radius / m);
        }

        private void Ground(Loop l, int i, float r)
        {
            // The floor only changes as fast as the body does; re-ask it
            // every few frames per node, staggered so they never share a
            // frame, and let the cached answer ride in between.
            if (float.IsNegativeInfinity(l.floor[i]) || ((m_Frame + i) % 3) == 0)
                l.floor[i] = Physics.Raycast(l.p[i] + Vector3.up * 0.4f, Vector3.down,
                    out RaycastHit hit, 1.2f, m_WorldMask, QueryTriggerInteraction.Ignore)
                    ? hit.point.y : -1000f;
            // The ray starts 0.4 m above the node and reaches 1.2 m, so only ground from 0.4 m
            // above to 0.8 m below is found; a miss stores -1000.
            float y = l.floor[i] + r;
            if (l.p[i].y >= y)
                return;
            l.p[i].y = y;
            // On contact, vertical velocity is zeroed and horizontal velocity keeps 35%, acting as
            // friction on the next step.
            Vector3 v = l.p[i] - l.prev[i];
            l.prev[i] = l.p[i] - new Vector3(v.x * 0.35f, 0f, v.z * 0.35f);
        }

        private void BuildMesh()
        {
            // Vertices are built in world space and stored in the
            // holder's local space.
            int around = Sides + 1;
            int rings = (Nodes - 1) * Sub + 1;
            int perLoop = around * rings;
            if (m_Verts == null || m_Verts.Length != perLoop * m_Loops.Count)
                return;

            // Taken once per build, so vertices, normals and bounds all share the holder's current
            // space.
            Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
            float r = m_Gore.entrailRadius;
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;

            for (int l = 0; l < m_Loops.Count; l++)
            {
                Loop e = m_Loops[l];
                int o = l * perLoop;
                Vector3 prevTan = Vector3.zero, up = Vector3.zero;
                for (int i = 0; i < rings; i++)
                {
                    // Ring i maps to segment i / 3 at fraction i % 3 / 3, e.g. ring 7 is segment 2
                    // at 1/3; the last ring clamps to segment 12 at 1 so it lands on the end node.
                    int s = Mathf.Min(i / Sub, Nodes - 2);
                    float f = i == rings - 1 ? 1f : i % Sub / (float)Sub;
                    // At the strand ends the end node doubles as the missing outer control point.
                    Vector3 p0 = e.p[Mathf.Max(s - 1, 0)], p1 = e.p[s],
                            p2 = e.p[s + 1], p3 = e.p[Mathf.Min(s + 2, Nodes - 1)];

                    Vector3 centre = CatmullRom(p0, p1, p2, p3, f);
                    Vector3 tangent = CatmullRomTangent(p0, p1, p2, p3, f);
                    if (tangent.sqrMagnitude < 1e-10f)
                        tangent = p2 - p1;
                    if (tangent.sqrMagnitude < 1e-10f)
                        tangent = Vector3.down;
                    tangent.Normalize();

                    // Parallel transport: rotate the ring frame by the
                    // change in tangent so the tube does not twist.
                    if (i == 0)
                        up = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < 0.9f
                            ? Vector3.up : Vector3.right).normalized;
                    else
                    {
                        up = Quaternion.FromToRotation(prevTan, tangent) * up;
                        up = Vector3.ProjectOnPlane(up, tangent).normalized;
                    }
                    prevTan = tangent;
                    Vector3 side = Vector3.Cross(tangent, up);

                    // Radius starts at 72% at the ends and reaches full once sin(u2 π) × 4 hits 1,
                    // near u2 = 0.08; the beading adds ±10% using the loop's phase.
                    float u2 = i / (float)(rings - 1);
                    // Thinner at the pinned ends, with a small beading
                    // along the whole length.
                    float radius = r * Mathf.Lerp(0.72f, 1f,
                        Mathf.Clamp01(Mathf.Sin(u2 * Mathf.PI) * 4f))
                        * (1f + 0.1f * Mathf.Sin(u2 * 34f + e.phase));

                    for (int j = 0; j <= Sides; j++)
                    {
                        float a = j / (float)Sides * Mathf.PI * 2f;
                        Vector3 n = up * Mathf.Cos(a) + side * Mathf.Sin(a);
                        int vi = o + i * around + j;
                        Vector3 world = centre + n * radius;
                        Vector3 v = worldToLocal.MultiplyPoint3x4(world);
                        m_Verts[vi] = v;
                        // Normals go through the same matrix as points, without translation, and
                        // are renormalised in case of scale.
                        m_Normals[vi] = worldToLocal.MultiplyVector(n).normalized;
                        lo = Vector3.Min(lo, v);
                        hi = Vector3.Max(hi, v);
                    }
                }
            }

            m_Mesh.vertices = m_Verts;
            m_Mesh.normals = m_Normals;
            // Bounds are refitted each frame in local space with 2 cm of padding.
            m_Mesh.bounds = new Bounds((lo + hi) * 0.5f, (hi - lo) + Vector3.one * 0.02f);
        }

        /// <summary>
        /// Uniform Catmull-Rom: the curve passes through p1 at t = 0 and p2 at t = 1.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1
                + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// Derivative of CatmullRom with respect to t, used as the ring direction.
        /// </summary>
        private static Vector3 CatmullRomTangent(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            return 0.5f * ((p2 - p0)
                + 2f * (2f * p0 - 5f * p1 + 4f * p2 - p3) * t
                + 3f * (3f * p1 - p0 - 3f * p2 + p3) * t2);
        }

        // Drips blood from the lowest node of a random loop, less often
        // as time goes on.
        private void Drip()
        {
            // Age is the body's own simulated clock; drips stop after 45 s, and the wait of
            // 0.12–0.5 s grows by 1 + 0.08 × age, so at 20 s it is 2.6 times longer.
            float age = m_Now;
            if (age > 45f || m_Now < m_NextDrip || m_Loops.Count == 0)
                return;
            m_NextDrip = m_Now + UnityEngine.Random.Range(0.12f, 0.5f) * (1f + age * 0.08f);
            Loop l = m_Loops[UnityEngine.Random.Range(0, m_Loops.Count)];
            // Searches interior nodes 1–12 for the lowest, where blood would gather.
            int i = 1;
            for (int k = 2; k < Nodes - 1; k++)
                if (l.p[k].y < l.p[i].y)
                    i = k;
            // Drop velocity is half the node's last-step velocity; the size's upper end is 70% of
            // the configured maximum.
            GoreFX.Drop(l.p[i] + Vector3.down * m_Gore.entrailRadius,
                (l.p[i] - l.prev[i]) / Step * 0.5f,
                UnityEngine.Random.Range(m_Gore.dropSize.x, m_Gore.dropSize.y * 0.7f), 1f,
                m_Gore.venousColor);
        }

        /// <summary>
        /// Per-strand state: p and prev are the current and previous positions whose difference is
        /// the velocity, floor caches ground heights, pins are pelvis-local, start is on the m_Now
        /// clock.
        /// </summary>
        private sealed class Loop
        {
            public Vector3 pinA, pinB;
            public float full, start, phase;
            public readonly Vector3[] p = new Vector3[Nodes];
            public readonly Vector3[] prev = new Vector3[Nodes];
            public readonly float[] floor = new float[Nodes];
        }
    }
}
