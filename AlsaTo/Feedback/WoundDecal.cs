/*
 * Puts a single decal mesh under a body part and animates it open. Create builds the child object
 * and renderer, then Update raises an open value from 0 to the target along a curve chosen by
 * kind. Apply feeds every value through a MaterialPropertyBlock, so the shared material itself is
 * never changed. The decal owns its mesh and destroys it with itself.
 */
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Feedback
{
    // one decal mesh on a body - a wound, bruise, blood streak, soak or bandage - that opens up over time
    // through the properties it feeds its material.
    public sealed class WoundDecal : MonoBehaviour
    {
        /// <summary>
        /// Kinds are float codes fed to _Kind and compared exactly.
        /// </summary>
        public const float Gash = 0f, Bruise = 1f, Streak = 2f, Soak = 4f, Bandage = 5f;

        static readonly int s_Open = Shader.PropertyToID("_Open");
        static readonly int s_Kind = Shader.PropertyToID("_Kind");
        static readonly int s_Gash = Shader.PropertyToID("_Gash");
        static readonly int s_Seed = Shader.PropertyToID("_Seed");
        static readonly int s_Wet = Shader.PropertyToID("_Wet");
        static readonly int s_Inside = Shader.PropertyToID("_Inside");

        public Bone bone;
        public Vector3 localCenter; // the cut's centre in the bone's own space
        MeshRenderer m_Renderer;
        MaterialPropertyBlock m_Block;
        Mesh m_Mesh;
        float m_Born, m_OpenTime, m_Target, m_Delay;
        Vector4 m_Gash, m_Inside;
        float m_Kind, m_Seed;

        public static WoundDecal Create(Transform parent, Mesh mesh, Material material,
            float kind, Vector4 gash, float openTime, float delay = 0f, float target = 1f, Vector4 inside = default)
        {
            // The object is named by kind, any other value gives Wound, and it takes its parent's
            // layer.
            var go = new GameObject(kind == Streak ? "BloodStreak" : kind == Bruise ? "Bruise"
                : kind == Soak ? "BloodSoak" : kind == Bandage ? "Bandage" : "Wound") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // a soak draws under the other decals, a bandage over them
            mr.sortingOrder = kind == Soak ? -1 : kind == Bandage ? 1 : 0;
            var w = go.AddComponent<WoundDecal>();
            w.m_Renderer = mr;
            w.m_Mesh = mesh;
            w.m_Block = new MaterialPropertyBlock();
            w.m_Kind = kind;
            w.m_Gash = gash;
            w.m_Inside = inside;
            // Each decal gets its own seed so the shader can vary it.
            w.m_Seed = Random.Range(0f, 100f);
            w.m_Born = Time.time;
            // The open time is floored at 0.01 so Update never divides by zero.
            w.m_OpenTime = Mathf.Max(0.01f, openTime);
            w.m_Delay = delay;
            w.m_Target = target;
            // It is applied once at 0 so the first frame draws the decal closed.
            w.Apply(0f);
            return w;
        }

        void Apply(float open)
        {
            m_Block.SetFloat(s_Kind, m_Kind);
            m_Block.SetFloat(s_Open, open);
            m_Block.SetVector(s_Gash, m_Gash);
            m_Block.SetVector(s_Inside, m_Inside);
            m_Block.SetFloat(s_Seed, m_Seed);
            // _Wet is always fed as 1.
            m_Block.SetFloat(s_Wet, 1f);
            m_Renderer.SetPropertyBlock(m_Block);
        }

        void Update()
        {
            // Before the delay has passed, t clamps to 0; with a delay of 0.5 and an open time of
            // 2, t is 0.5 at 1.5 s after birth.
            float t = Mathf.Clamp01((Time.time - m_Born - m_Delay) / m_OpenTime);
            // Streaks and bandages open linearly, a soak follows a square root that starts fast,
            // and the rest ease out cubically, so t of 0.5 gives 0.875.
            float open = m_Kind == Streak || m_Kind == Bandage ? t
                : m_Kind == Soak ? Mathf.Sqrt(t)
                : 1f - (1f - t) * (1f - t) * (1f - t);
            // The target scales the curve, so a target of 0.6 ends at 0.6.
            Apply(open * m_Target);
            // Once full, the decal stops updating, and the last values stay in the block.
            if (t >= 1f) enabled = false;
        }

        void OnDestroy()
        {
            // The mesh is destroyed along with this decal.
            if (m_Mesh != null) Destroy(m_Mesh);
        }
    }
}
