/*
 * Holds fitted body-shape sizes for chest, belly, head and face, plus per-bone arrays of limb
 * samples. Limb reads a smooth value at any fraction along a bone from those samples.
 */
using UnityEngine;
using AlsaTo.Core;

namespace AlsaTo.Body
{
    public struct TrunkFit
    {
        public float chestHalfWidth, chestFront, chestBack;
        public float bellyHalfWidth, bellyFront, bellyBack;
        public float headHalfWidth, headTop, headFront, headBack;
        public float chestFrontHigh;
        public float faceHalfWidth, faceFront;
        public Vector3[][] limbs;
        public Vector3[] skullPos, skullNrm;
        public int[] skullTris;
        /// <summary>
        /// Scales t, clamped to 0..1, across the bone's sample array and blends the two nearest
        /// samples. For example, with 5 samples and t = 0.6, f = 2.4, so it returns 40% of the way
        /// from sample 2 to sample 3. A missing or empty array yields (0, 0, fallbackRadius).
        /// </summary>
        public Vector3 Limb(Bone bone, float t, float fallbackRadius)
        {
            var a = limbs != null && (int)bone < limbs.Length ? limbs[(int)bone] : null;
            if (a == null || a.Length == 0) return new Vector3(0f, 0f, fallbackRadius);
            float f = Mathf.Clamp01(t) * (a.Length - 1);
            int i = Mathf.Min((int)f, a.Length - 1);
            int j = Mathf.Min(i + 1, a.Length - 1);
            return Vector3.Lerp(a[i], a[j], f - i);
        }
        public static TrunkFit Default => new()
        {
            chestHalfWidth = 0.165f, chestFront = 0.108f, chestBack = 0.108f,
            bellyHalfWidth = 0.15f, bellyFront = 0.100f, bellyBack = 0.100f,
            headHalfWidth = 0.078f, headTop = 0.115f, headFront = 0.095f, headBack = 0.100f,
            chestFrontHigh = 0.085f,
            faceHalfWidth = 0.062f, faceFront = 0.110f
        };
    }
}
