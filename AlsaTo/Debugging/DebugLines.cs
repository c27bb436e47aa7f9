/*
 * Collects debug line segments from static calls and draws them as one line mesh per frame.
 * Untimed lines go straight into the vertex, colour and index lists. Timed lines are kept
 * separately and copied into those lists each LateUpdate until they expire. LateUpdate then
 * uploads the lists, renders the mesh on the debug layer and empties them, so untimed lines must
 * be sent again every frame. Every call is dropped while no instance exists.
 */
using System.Collections.Generic;
using AlsaTo.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlsaTo.Debugging
{
    /// <summary>
    /// Immediate-mode debug geometry: lines, circles and shape outlines.
    /// Rebuilds one mesh at the end of each frame and draws it.
    /// </summary>
    public sealed class DebugLines : MonoBehaviour
    {
        private struct Timed
        {
            public Vector3 a, b;
            public Color32 c;
            public float until;
        }

        private static DebugLines s_Instance;

        /// <summary>
        /// Parallel lists: each segment adds two vertices, two colours and two indices, and each
        /// index equals its vertex's position.
        /// </summary>
        private readonly List<Vector3> m_Verts = new List<Vector3>(8192);
        private readonly List<Color32> m_Cols = new List<Color32>(8192);
        private readonly List<int> m_Idx = new List<int>(8192);
        private readonly List<Timed> m_Timed = new List<Timed>(2048);
        private Mesh m_Mesh;
        public Material material;

        private void Awake()
        {
            s_Instance = this;
            m_Mesh = new Mesh { name = "DebugLines" };
            m_Mesh.MarkDynamic();
            m_Mesh.indexFormat = IndexFormat.UInt32;
        }

        private void OnDestroy()
        {
            if (s_Instance == this)
            {
                s_Instance = null;
            }
        }

        /// <summary>A line with a duration is kept until it elapses; otherwise it lasts
        /// one frame.</summary>
        public static void Line(Vector3 a, Vector3 b, Color c, float duration = 0)
        {
            if (s_Instance == null)
            {
                return;
            }
            if (duration > 0)
            {
                // At most 20000 timed lines are held; past that, new timed lines are silently
                // dropped.
                if (s_Instance.m_Timed.Count < 20000)
                {
                    s_Instance.m_Timed.Add(new Timed { a = a, b = b, c = c, until = Time.time + duration });
                }
                return;
            }
            s_Instance.Add(a, b, c);
        }

        private void Add(Vector3 a, Vector3 b, Color32 c)
        {
            // Stops adding once past 60000 vertices; the check runs per segment, so the list can
            // end at 60002.
            if (m_Verts.Count > 60000)
            {
                return;
            }
            m_Idx.Add(m_Verts.Count);
            m_Verts.Add(a);
            m_Idx.Add(m_Verts.Count);
            m_Verts.Add(b);
            m_Cols.Add(c);
            m_Cols.Add(c);
        }

        public static void Cross(Vector3 p, float size, Color c, float duration = 0)
        {
            // Three world-axis segments of length 2·size through p, ignoring any rotation.
            Line(p - Vector3.right * size, p + Vector3.right * size, c, duration);
            Line(p - Vector3.up * size, p + Vector3.up * size, c, duration);
            Line(p - Vector3.forward * size, p + Vector3.forward * size, c, duration);
        }

        public static void Circle(Vector3 center, Vector3 axisA, Vector3 axisB, float radius, Color c, int segments = 16)
        {
            Vector3 prev = center + axisA * radius;
            // Steps from angle 0 to a full 2π, so the last segment closes on the first point; 16
            // segments give 16 lines.
            for (int i = 1; i <= segments; i++)
            {
                float t = i / (float)segments * Mathf.PI * 2f;
                Vector3 next = center + (axisA * Mathf.Cos(t) + axisB * Mathf.Sin(t)) * radius;
                Line(prev, next, c);
                prev = next;
            }
        }

        /// <summary>
        /// Edges follow the shape's rotation: spheres get three great circles; capsules get end
        /// rings in two planes plus four side lines from a to b; any other kind is drawn as a box.
        /// </summary>
        public static void Shape(in WorldShape s, Color c)
        {
            Vector3 x = s.rotation * Vector3.right;
            Vector3 y = s.rotation * Vector3.up;
            Vector3 z = s.rotation * Vector3.forward;
            switch (s.kind)
            {
                case ShapeKind.Sphere:
                    Circle(s.center, x, y, s.radius, c);
                    Circle(s.center, y, z, s.radius, c);
                    Circle(s.center, x, z, s.radius, c);
                    break;
                case ShapeKind.Capsule:
                    Circle(s.a, x, z, s.radius, c, 12);
                    Circle(s.b, x, z, s.radius, c, 12);
                    Circle(s.a, x, y, s.radius, c, 12);
                    Circle(s.b, x, y, s.radius, c, 12);
                    Line(s.a + x * s.radius, s.b + x * s.radius, c);
                    Line(s.a - x * s.radius, s.b - x * s.radius, c);
                    Line(s.a + z * s.radius, s.b + z * s.radius, c);
                    Line(s.a - z * s.radius, s.b - z * s.radius, c);
                    break;
                default:
                {
                    Vector3 ctr = s.center;
                    Vector3 ex = x * s.halfExtents.x, ey = y * s.halfExtents.y, ez = z * s.halfExtents.z;
                    // i and j each take −1 and +1, so four corner combinations times three axes
                    // give the box's 12 edges.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        for (int j = -1; j <= 1; j += 2)
                        {
                            Line(ctr - ex + ey * i + ez * j, ctr + ex + ey * i + ez * j, c);
                            Line(ctr + ex * i - ey + ez * j, ctr + ex * i + ey + ez * j, c);
                            Line(ctr + ex * i + ey * j - ez, ctr + ex * i + ey * j + ez, c);
                        }
                    }
                    break;
                }
            }
        }

        private void LateUpdate()
        {
            float now = Time.time;
            // Walks backwards so RemoveAt keeps unvisited indices valid; live timed lines pass
            // through Add and so count toward its vertex cap.
            for (int i = m_Timed.Count - 1; i >= 0; i--)
            {
                Timed t = m_Timed[i];
                if (now > t.until)
                {
                    m_Timed.RemoveAt(i);
                }
                else
                {
                    Add(t.a, t.b, t.c);
                }
            }

            m_Mesh.Clear();
            if (m_Verts.Count > 0 && material != null)
            {
                m_Mesh.SetVertices(m_Verts);
                m_Mesh.SetColors(m_Cols);
                m_Mesh.SetIndices(m_Idx, MeshTopology.Lines, 0, true);
                // The bounds are a fixed 1000-unit cube at the origin rather than computed from
                // the segments, and the identity matrix is used because the vertices are already
                // in world space.
                var rp = new RenderParams(material)
                {
                    layer = Layers.DebugViz,
                    worldBounds = new Bounds(Vector3.zero, Vector3.one * 1000f),
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false
                };
                Graphics.RenderMesh(in rp, m_Mesh, 0, Matrix4x4.identity);
            }
            // The lists are cleared whether or not anything was drawn; lines added after this
            // point in a frame wait for the next LateUpdate.
            m_Verts.Clear();
            m_Cols.Clear();
            m_Idx.Clear();
        }
    }
}
