// Part of the Unity engine stand-in: GameObject.CreatePrimitive and the builtin meshes (Cube.fbx,
// Cylinder.fbx) with Unity's sizes: a unit cube, a sphere of diameter 1, a cylinder 2 tall and 1 across.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PrimitiveType also has Capsule, Plane and Quad, but this stub defines only these
    /// three, so CreatePrimitive can build no others.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public sealed partial class GameObject
    {
        /// <summary>A new object with a MeshFilter holding the primitive's mesh, a MeshRenderer and the collider
        /// Unity gives it (a cylinder gets a capsule); the colliders' defaults fit the meshes.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            // The renderer gets no material here, whereas Unity's CreatePrimitive gives it the
            // default material.
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }
    }

    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RegisterBuiltins()
        {
            Resources.Register("builtin/Cube.fbx", Get(PrimitiveType.Cube));
            Resources.Register("builtin/Cylinder.fbx", Get(PrimitiveType.Cylinder));
        }

        /// <summary>One shared mesh per primitive, as Unity's builtin meshes are shared.</summary>
        internal static Mesh Get(PrimitiveType type)
        {
            if (!s_Meshes.TryGetValue(type, out Mesh m))
            {
                var b = new Builder();
                switch (type)
                {
                    case PrimitiveType.Cube: b.Box(); break;
                    case PrimitiveType.Sphere: b.Sphere(0.5f, 24, 16); break;
                    case PrimitiveType.Cylinder: b.Cylinder(0.5f, 1f, 24); break;
                }
                s_Meshes[type] = m = b.Build(type.ToString());
            }
            return m;
        }

        sealed class Builder
        {
            readonly List<Vector3> m_Pos = new List<Vector3>();
            readonly List<Vector3> m_Nrm = new List<Vector3>();
            readonly List<Vector2> m_Uv = new List<Vector2>();
            readonly List<int> m_Tri = new List<int>();

            int Vertex(Vector3 p, Vector3 n, Vector2 uv)
            {
                m_Pos.Add(p);
                m_Nrm.Add(n);
                m_Uv.Add(uv);
                return m_Pos.Count - 1;
            }

            // Clockwise seen from the front, as Unity's front faces are.
            void Quad(int a, int b, int c, int d)
            {
                m_Tri.AddRange(new[] { a, b, c, a, c, d });
            }

            /// <summary>A square face of the unit cube: outward normal n, half-edges u and v; wound to face along n.</summary>
            void Face(Vector3 n, Vector3 u, Vector3 v)
            {
                Vector3 c = n * 0.5f;
                int a = Vertex(c - u - v, n, new Vector2(0f, 0f));
                int b = Vertex(c - u + v, n, new Vector2(0f, 1f));
                int d = Vertex(c + u + v, n, new Vector2(1f, 1f));
                int e = Vertex(c + u - v, n, new Vector2(1f, 0f));
                if (Vector3.Dot(Vector3.Cross(v, u), n) > 0f)
                    Quad(a, b, d, e);
                else
                    Quad(a, e, d, b);
            }

            public void Box()
            {
                foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                    Vector3 v = Vector3.Cross(n, u);
                    Face(n, u * 0.5f, v * 0.5f);
                }
            }

            public void Sphere(float r, int segments, int rings)
            {
                int start = m_Pos.Count;
                for (int i = 0; i <= rings; i++)
                {
                    float phi = Mathf.PI * i / rings;
                    for (int j = 0; j <= segments; j++)
                    {
                        float theta = 2f * Mathf.PI * j / segments;
                        var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), -Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        Vertex(n * r, n, new Vector2((float)j / segments, (float)i / rings));
                    }
                }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < segments; j++)
                    {
                        int a = start + i * (segments + 1) + j, b = a + segments + 1;
                        Quad(a, b, b + 1, a + 1);
                    }
            }

            public void Cylinder(float r, float halfHeight, int segments)
            {
                int start = m_Pos.Count;
                for (int j = 0; j <= segments; j++)
                {
                    float theta = 2f * Mathf.PI * j / segments;
                    var n = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                    Vertex(n * r + Vector3.down * halfHeight, n, new Vector2((float)j / segments, 0f));
                    Vertex(n * r + Vector3.up * halfHeight, n, new Vector2((float)j / segments, 1f));
                }
                for (int j = 0; j < segments; j++)
                {
                    int a = start + 2 * j;
                    Quad(a, a + 1, a + 3, a + 2);
                }
                foreach (float side in new[] { 1f, -1f })
                {
                    var n = new Vector3(0f, side, 0f);
                    int centre = Vertex(n * halfHeight, n, new Vector2(0.5f, 0.5f));
                    int first = m_Pos.Count;
                    for (int j = 0; j <= segments; j++)
                    {
                        float theta = 2f * Mathf.PI * j / segments;
                        var p = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                        Vertex(p * r + n * halfHeight, n, new Vector2(0.5f + p.x * 0.5f, 0.5f + p.z * 0.5f));
                    }
                    for (int j = 0; j < segments; j++)
                        m_Tri.AddRange(side > 0f ? new[] { centre, first + j + 1, first + j } : new[] { centre, first + j, first + j + 1 });
                }
            }

            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(m_Pos);
                mesh.SetNormals(m_Nrm);
                mesh.SetUVs(0, m_Uv);
                mesh.SetTriangles(m_Tri, 0);
                return mesh;
            }
        }
    }
}
