using AlsaTo.Core;

namespace AlsaTo.Combat
{
    /// <summary>One organ reached by a hit, at its deepest along the wound path.</summary>
    public struct OrganHit
    {
        /// <summary>
        /// Several volumes share one organ type (two lungs), so organIndex tells them apart.
        /// </summary>
        public OrganType organ;
        /// <summary>Index into the anatomy's organ volumes.</summary>
        public int organIndex;
        public float penetrationCm;
        public float damage;
        public float bleedRate;
        public float clotHalfLife;
        public bool lethal;
    }
}
