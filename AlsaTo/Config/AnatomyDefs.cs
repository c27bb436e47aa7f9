using AlsaTo.Core;

namespace AlsaTo.Config
{
    /// <summary>What a hit on an organ does beyond its damage.</summary>
    public enum OrganConsequence : byte { None = 0, InstantKill }

    /// <summary>One organ's wound response.</summary>
    [System.Serializable]
    public struct OrganProfile
    {
        /// <summary>
        /// A zeroed profile has consequence None (0) and zero for every number; nothing here fills
        /// in defaults.
        /// </summary>
        public OrganType organ;
        public float minPenetrationCm;
        public float baseDamage;
        public float damagePerCm;
        public float maxDamage;
        public float bleedRate;
        public float clotHalfLife;
        public OrganConsequence consequence;
        public float lethalPenetrationCm;
    }

    /// <summary>A hit volume in a bone's local space.</summary>
    [System.Serializable]
    public struct HitVolumeDef
    {
        public string name;
        /// <summary>
        /// The shape is placed in this bone's local space, so it follows the bone as it moves.
        /// </summary>
        public Bone bone;
        public RegionType region;
        public float damageScale;
        public ShapeDef shape;
    }

    /// <summary>An organ's volume in a bone's local space.</summary>
    [System.Serializable]
    public struct OrganVolumeDef
    {
        public string name;
        public Bone bone;
        public OrganType organ;
        public ShapeDef shape;
    }
}
