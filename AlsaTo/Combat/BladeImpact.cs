using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>What a blade entering flesh does at the moment of contact: see <see cref="FleshModel"/>.</summary>
    public struct BladeImpact
    {
        /// <summary>
        /// The impact type selects which of the region's energy thresholds is compared with
        /// effectiveEnergy to decide cuts.
        /// </summary>
        public ImpactType type;
        public float alignment;
        public Vector3 penetrationDir;
        public float speed;
        public float incidence;
        /// <summary>Kinetic energy gated by alignment, incidence and speed (J).</summary>
        public float effectiveEnergy;
        /// <summary>The region's threshold for this impact type (J).</summary>
        public float threshold;
        /// <summary>The blade gets in: not flat, and the energy clears the threshold.</summary>
        public bool cuts;
    }
}
