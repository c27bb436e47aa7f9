/*
 * Holds one body region's tuning values for turning a hit there into damage, penetration, bleeding
 * and possible severing, grouped by the inspector headers. Multiplier is its only logic and picks
 * the damage multiplier for an impact type.
 */
using UnityEngine;
using AlsaTo.Core;

namespace AlsaTo.Config
{
    /// <summary>
    /// One body region's wound response.
    /// </summary>
    [System.Serializable]
    public struct RegionProfile
    {
        public RegionType region;

        [Header("Damage multipliers by impact type")]
        public float slashMultiplier;
        public float thrustMultiplier;
        public float flatMultiplier;

        [Header("Penetration: depth_cm = max(0, E_pen - threshold_J) / resistance_J_per_cm")]
        public float slashThresholdJ;
        public float slashResistanceJPerCm;
        public float thrustThresholdJ;
        public float thrustResistanceJPerCm;
        [Tooltip("Penetration depth cap (cm) for this region.")]
        public float maxDepthCm;

        [Header("Damage per cm of penetration")]
        public float slashDamagePerCm;
        public float thrustDamagePerCm;
        [Tooltip("Cap on non-organ damage from one strike in this region.")]
        public float maxDamagePerHit;

        [Header("Bleeding: rate_HPs = depth_cm * bleedPerCm * typeFactor, decays with clotHalfLife")]
        public float bleedPerCm;
        public float slashBleedFactor;
        public float thrustBleedFactor;
        [Tooltip("Half-life (s) of this wound's bleed rate. 0 = never clots.")]
        public float clotHalfLife;

        [Header("Dismemberment (edge slashes only)")]
        public bool severable;
        [Tooltip("Effective impact energy (J) a slash needs to sever this region.")]
        public float severMinEnergyJ;
        [Tooltip("Penetration needed, as a fraction of the limb's thickness along the cut, to sever.")]
        public float severDepthFraction;
        [Tooltip("Extra damage when the limb comes off (neck: anything >= remaining health is a decapitation).")]
        public float severDamage;
        [Tooltip("Bleed rate (HP/s) of the stump.")]
        public float stumpBleedRate;
        [Tooltip("Half-life (s) of the stump bleed. 0 = never clots.")]
        public float stumpClotHalfLife;

        public float Multiplier(ImpactType t)
        {
            switch (t)
            {
                case ImpactType.Flat:   return flatMultiplier;
                case ImpactType.Thrust: return thrustMultiplier;
                // Flat and Thrust have their own multipliers; every other ImpactType value, slash
                // included, falls through to slashMultiplier.
                default:                return slashMultiplier;
            }
        }
    }
}
