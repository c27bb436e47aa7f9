using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>A strike's first entry into one limb volume and how deep it went there.</summary>
    public struct LimbEntry
    {
        /// <summary>
        /// False in a default entry; the other fields count only once it is set.
        /// </summary>
        public bool has;
        public ContactInfo contact;
        public Vector3 penDir;
        /// <summary>Deepest point reached along penDir (m).</summary>
        public float depth;
    }
}
