/*
 * Builds one transform per Bone under a spinning child pivot. Each frame it solves a procedural
 * pose and copies the skeleton onto those transforms, so the SkinnedBody follows them. Show may be
 * called before Start: it then only records the type, and Start displays it once the rig exists.
 * On a dedicated server, or with no models assigned, the component switches itself off.
 */
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// The character turntable: one body on a slow spin with a procedural idle
    /// (breathing chest, a slow head turn, a soft sway).
    /// </summary>
    public sealed class CharacterPreview : MonoBehaviour
    {
        /// <summary>Turntable speed (deg/s).</summary>
        [Tooltip("Turntable speed (deg/s).")] public float spin = 14f;

        public CharacterModel[] characters;
        public Material flesh;
        public Material bone;

        public BodyType Shown => m_Shown;

        private readonly Skeleton m_Skel = new Skeleton();
        private Transform[] m_Bones;
        private Transform m_Pivot;
        private SkinnedBody m_Body;
        private BodyType m_Shown;
        /// <summary>
        /// Records that a type was requested, so a Show call made before Start is not replaced by
        /// the Male default.
        /// </summary>
        private bool m_Has;

        private void Start()
        {
            if (DedicatedServer.Active || characters == null || characters.Length == 0) { enabled = false; return; }

            m_Pivot = new GameObject("Pivot").transform;
            m_Pivot.SetParent(transform, false);
            m_Bones = new Transform[(int)Bone.Count];
            for (int i = 0; i < m_Bones.Length; i++)
            {
                m_Bones[i] = new GameObject(((Bone)i).ToString()).transform;
                m_Bones[i].SetParent(m_Pivot, false);
                m_Bones[i].gameObject.layer = gameObject.layer;
            }
            Show(m_Has ? m_Shown : BodyType.Male);
        }

        public void Show(BodyType t)
        {
            // Before Start there are no bones to bind a body to, so the request is only stored.
            if (m_Bones == null) { m_Shown = t; m_Has = true; return; }
            // A body is rebuilt only when none exists or the type changes.
            if (m_Body != null && t == m_Shown) return;
            m_Body?.Destroy();
            // The type's integer value picks the model and is clamped to the array. With two
            // models, a value of 5 uses index 1; if that slot is null, index 0 is used.
            var m = characters[Mathf.Clamp((int)t, 0, characters.Length - 1)] ?? characters[0];
            if (m == null || m.body == null) return;

            // Writes the time-zero pose onto the bones before the SkinnedBody is created against
            // them.
            Pose(0f);
            m_Body = new SkinnedBody(m, GameConfig.Instance.avatar, m_Pivot, m_Bones, flesh, bone, gameObject.layer, null);
            m_Body.SetCurl(Hand.Left, 0.15f, 0.12f, 0.2f);
            m_Body.SetCurl(Hand.Right, 0.15f, 0.12f, 0.2f);
            m_Shown = t;
            m_Has = true;
        }

        private void Pose(float t)
        {
            // Breathing repeats about every 3.9 s (2π/1.6) with 0.004 amplitude; sway repeats
            // about every 9 s (2π/0.7) with 0.010 amplitude.
            float breath = Mathf.Sin(t * 1.6f) * 0.004f;
            float sway = Mathf.Sin(t * 0.7f) * 0.010f;
            var grip = GameConfig.Instance.avatar.HangingGrip;

            var s = new PoseSnapshot
            {
                headPos = new Vector3(sway, 1.72f + breath, 0.04f),
                headRot = Quaternion.Euler(Mathf.Sin(t * 0.5f) * 3f, Mathf.Sin(t * 0.33f) * 8f, 0f),
                leftPos = new Vector3(-0.24f, 0.90f + breath, 0.06f),
                leftRot = Quaternion.Euler(0f, 0f, -8f) * grip,
                rightPos = new Vector3(0.24f, 0.90f + breath, 0.06f),
                rightRot = Quaternion.Euler(0f, 0f, 8f) * grip,
                pelvisPos = new Vector3(sway * 0.5f, 0.965f, 0f),
                torsoYaw = 0f,
                // A loose, natural base: feet under the pelvis, nearly parallel.
                leftFoot = new Vector3(-0.11f, 0.075f, 0f),
                rightFoot = new Vector3(0.11f, 0.075f, 0.02f),
            };

            // m_Skel.bones shares its indexing with m_Bones, so each solved bone is copied as a
            // local transform under the pivot.
            BodySolver.Solve(in s, GameConfig.Instance.avatar, m_Skel);
            for (int i = 0; i < m_Bones.Length; i++)
            {
                m_Bones[i].localPosition = m_Skel.bones[i].position;
                m_Bones[i].localRotation = m_Skel.bones[i].rotation;
            }
            m_Body?.UpdateTwist();
        }

        private void Update()
        {
            if (m_Body == null) return;
            // The angle comes from absolute time rather than accumulating, so at spin 14 the pivot
            // sits at 140° after 10 s.
            m_Pivot.localRotation = Quaternion.Euler(0f, Time.time * spin, 0f);
            Pose(Time.time);
        }

        /// <summary>
        /// Releases the current body when the component goes away.
        /// </summary>
        private void OnDestroy() => m_Body?.Destroy();
    }
}
