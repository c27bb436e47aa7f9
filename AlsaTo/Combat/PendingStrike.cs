using AlsaTo.Core;

namespace AlsaTo.Combat
{
    /// <summary>A finished strike, handed by <see cref="StrikeTracker"/> to be resolved.</summary>
    public struct PendingStrike
    {
        /// <summary>
        /// Best-scoring entry within the select window; pathDepth, organs and lastClashAtEntry were
        /// taken with it.
        /// </summary>
        public ContactInfo primary;
        /// <summary>Deepest swept point along the primary's penetration direction (m).</summary>
        public float pathDepth;
        /// <summary>The victim's organ volumes when the primary was chosen.</summary>
        public WorldShape[] organs;
        public bool held;
        /// <summary>
        /// Time the strike went active.
        /// </summary>
        public double start;
        /// <summary>Last clash with the victim's blade when the primary was chosen.</summary>
        public double lastClashAtEntry;
        /// <summary>Limb entries, indexed by volume.</summary>
        public LimbEntry[] limbs;
    }
}
