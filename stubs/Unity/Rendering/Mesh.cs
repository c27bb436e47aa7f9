// Part of the Unity engine stand-in: Mesh, BoneWeight and MeshFilter. A mesh keeps its vertex data and
// submesh indices (nothing uploads or draws them); its bounds and normals are computed for real, since
// colliders and bounds-based code read them. Setters copy, getters return copies, as Unity's do.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh data lives in private arrays that every setter and getter copies. Setting vertices
    /// refits the bounds, and SetIndices checks the submesh and each index against the current
    /// vertex count before it swaps in new outer arrays. The triangles getter, GetTriangles and
    /// RecalculateNormals then read those arrays submesh by submesh.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Lines = 3 }

    [Serializable]
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color32[] m_Colors = new Color32[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        int[][] m_Indices = { new int[0] };
        MeshTopology[] m_Topology = { MeshTopology.Triangles };
        Bounds m_Bounds;

        /// <summary>
        /// indexFormat is only stored and nothing reads it, so a mesh with more than 65535 vertices
        /// is accepted under UInt16. Unity refuses a mesh that large when its indices are 16-bit.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = Copy(value); RecalculateBounds(); }
        }

        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }

        /// <summary>The triangles of every triangle submesh, one after another.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < m_Indices.Length; s++)
                    if (m_Topology[s] == MeshTopology.Triangles)
                        all.AddRange(m_Indices[s]);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0, true);
            }
        }

        public int subMeshCount
        {
            get => m_Indices.Length;
            set
            {
                int old = m_Indices.Length;
                int[][] indices = new int[Math.Max(0, value)][];
                var topology = new MeshTopology[indices.Length];
                for (int s = 0; s < indices.Length; s++)
                {
                    indices[s] = s < old ? m_Indices[s] : new int[0];
                    topology[s] = s < old ? m_Topology[s] : MeshTopology.Triangles;
                }
                m_Indices = indices;
                m_Topology = topology;
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept, and UVs for any other channel are silently dropped. Unity stores
        /// every UV channel.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(Color32[] inColors) => m_Colors = Copy(inColors);
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ToArray();

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) =>
            SetIndices(indices.ToArray(), topology, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            // As Unity: a bad call is reported and leaves the mesh as it was.
            if (submesh < 0 || submesh >= m_Indices.Length)
            {
                Debug.LogError($"Failed setting triangles. Submesh index {submesh} is out of bounds (mesh '{name}' has {m_Indices.Length}).");
                return;
            }
            // Unlike Unity, this check does not reject a triangle index count that is not a
            // multiple of three. RecalculateNormals later ignores the one or two indices left
            // over.
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices (index {i}, {m_Vertices.Length} vertices in mesh '{name}').");
                    return;
                }
            }
            // The outer arrays may be shared with a copy made by Instantiate: replace, never write into them.
            int[][] all = (int[][])m_Indices.Clone();
            var topo = (MeshTopology[])m_Topology.Clone();
            all[submesh] = (int[])indices.Clone();
            topo[submesh] = topology;
            m_Indices = all;
            m_Topology = topo;
            if (calculateBounds)
                RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) =>
            m_Topology[submesh] == MeshTopology.Triangles ? (int[])m_Indices[submesh].Clone() : new int[0];

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Uv = new Vector2[0];
            m_Colors = new Color32[0];
            m_BoneWeights = new BoneWeight[0];
            m_Indices = new int[m_Indices.Length][];
            for (int s = 0; s < m_Indices.Length; s++)
                m_Indices[s] = new int[0];
            m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Area-weighted face normals summed at each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_Indices.Length; s++)
            {
                if (m_Topology[s] != MeshTopology.Triangles)
                    continue;
                int[] t = m_Indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    n[t[i]] += face;
                    n[t[i + 1]] += face;
                    n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Tangents only feed normal mapping, which nothing here draws.</summary>
        public void RecalculateTangents() { }

        /// <summary>A hint for the GPU upload; nothing uploads here.</summary>
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
