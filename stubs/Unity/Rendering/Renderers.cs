// Part of the Unity engine stand-in: Renderer, MeshRenderer, SkinnedMeshRenderer and LineRenderer. Plain:
// they keep their materials, property block and settings, and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Unity's SkinQuality also has Bone1 and Bone2, but this stub defines only Auto and Bone4.
    /// </summary>
    public enum SkinQuality { Auto = 0, Bone4 = 4 }
    /// <summary>
    /// Unity's LineTextureMode has more modes, such as Tile, but this stub defines only Stretch.
    /// </summary>
    public enum LineTextureMode { Stretch = 0 }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        [NonSerialized] MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                m[0] = value;
                m_Materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.m_Values.Count == 0)
            {
                m_Block = null;
                return;
            }
            m_Block ??= new MaterialPropertyBlock();
            m_Block.m_Values.Clear();
            foreach (var kv in properties.m_Values)
                m_Block.m_Values[kv.Key] = kv.Value;
        }

        /// <summary>The block for one material slot (kept as the renderer's block: nothing is drawn).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_Values.Clear();
            if (m_Block != null)
                foreach (var kv in m_Block.m_Values)
                    dest.m_Values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>The bounds of the mesh its MeshFilter holds.</summary>
        public Bounds localBounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh m_Mesh;
        Bounds m_LocalBounds;

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>As in Unity, a new mesh brings its own bounds until localBounds is set.</summary>
        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                if (value != null)
                    m_LocalBounds = value.bounds;
            }
        }

        public Bounds localBounds { get => m_LocalBounds; set => m_LocalBounds = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        // A clone made by Instantiate may share the array: replace it, never write into it.
        public void SetPosition(int index, Vector3 position)
        {
            var p = (Vector3[])m_Positions.Clone();
            p[index] = position;
            m_Positions = p;
        }

        public void SetPositions(Vector3[] positions)
        {
            var p = (Vector3[])m_Positions.Clone();
            Array.Copy(positions, p, Math.Min(positions.Length, p.Length));
            m_Positions = p;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's ShadowCastingMode also has TwoSided and ShadowsOnly, but this stub defines only Off
    /// and On.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
