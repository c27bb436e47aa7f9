using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// Poses a face's bones from jaw, lid, brow and mouth amounts.
    /// </summary>
    public static class FacePose
    {
        /// <summary>
        /// Bones and defs pair by index; entries beyond the shorter array are ignored. Each bone
        /// follows exactly one amount, chosen by its first nonzero weight: open, then close/wide,
        /// then stretch/purse, else pain.
        /// </summary>
        public static void Apply(Transform[] bones, FaceBone[] defs,
            float jaw, float lids, float brows, float mouth = 0f)
        {
            if (bones == null || defs == null) return;
            for (int i = 0; i < bones.Length && i < defs.Length; i++)
            {
                if (bones[i] == null) continue;
                FaceBone f = defs[i];
                float angle;
                if (f.open != 0f)
                {
                    // jaw 0 gives -0.05 × open, slightly past closed; jaw 1 gives the full open
                    // angle. With open 20 that is -1° to 20°.
                    angle = f.open * (jaw * 1.05f - 0.05f);
                }
                else if (f.close != 0f || f.wide != 0f)
                {
                    // Positive lids close, negative lids widen; mouth works the same way between
                    // stretch and purse.
                    angle = lids >= 0f ? f.close * lids : f.wide * -lids;
                }
                else if (f.stretch != 0f || f.purse != 0f)
                {
                    angle = mouth >= 0f ? f.stretch * mouth : f.purse * -mouth;
                }
                else
                {
                    angle = f.pain * brows;
                }
                bones[i].localRotation = Quaternion.AngleAxis(angle, f.axis);
            }
        }
    }

    /// <summary>
    /// Holds the last expression for a moment, then lets the face go slack:
    /// the jaw hangs part open, the lids half close and the brows and mouth
    /// relax.
    /// </summary>
    public sealed class CorpseFace : MonoBehaviour
    {
        public Transform[] bones;
        public FaceBone[] defs;
        public float jaw;
        public float lids;
        public float brows;
        public float mouth;

        [Tooltip("Seconds the last expression is held, and seconds it takes to go slack after that.")]
        public float hold = 0.5f;
        [Tooltip("Seconds the last expression is held, and seconds it takes to go slack after that.")]
        public float relax = 2.6f;

        float m_Age;

        void Update()
        {
            m_Age += Time.deltaTime;
            // SmoothStep clamps, so t stays 0 for hold seconds. With hold 0.5 and relax 2.6, age
            // 1.8 gives input 0.5 and t 0.5.
            float t = Mathf.SmoothStep(0f, 1f, (m_Age - hold) / relax);
            FacePose.Apply(bones, defs, Mathf.Lerp(jaw, 0.36f, t),
                Mathf.Lerp(lids, 0.42f, t), Mathf.Lerp(brows, 0f, t),
                Mathf.Lerp(mouth, 0f, t));
            // Once disabled, the slack pose left on the bones stays as it is.
            if (m_Age > hold + relax) enabled = false;
        }
    }

    /// <summary>
    /// Destroys a mesh this object owns when the object goes.
    /// </summary>
    public sealed class OwnedMesh : MonoBehaviour
    {
        public Mesh mesh;

        void OnDestroy()
        {
            // A mesh built at runtime is not freed with its object, so it
            // would stay in memory otherwise.
            if (mesh != null) Destroy(mesh);
        }
    }
}
