using UnityEngine;
using AlsaTo.Core;

namespace AlsaTo.Config
{
    /// <summary>
    /// Shape/material data describing how a weapon strikes.
    /// </summary>
    public struct WeaponProfile
    {
        public bool canSlash;
        public bool canThrust;

        /// <summary>Single-edged carried edge; <see cref="edgeSign"/> (+1/-1) selects which
        /// blade side is the edge.</summary>
        public bool singleEdge;
        public float edgeSign;

        /// <summary>Per-type force scale (slash, thrust, blunt).</summary>
        public float slashScale;
        public float thrustScale;
        public float bluntScale;

        /// <summary>Thrust penetration scale.</summary>
        public float penetrationScale;

        /// <summary>Scale on the wielder's held mass for this weapon (1 when unset).</summary>
        public float heldMassScale;

        /// <summary>Scale on the impact energy for this weapon (1 when unset).</summary>
        public float energyScale;
        /// <summary>
        /// Zero or negative counts as unset, so a default-constructed profile still scales mass and
        /// energy by 1.
        /// </summary>
        public float HeldMassScale => heldMassScale > 0f ? heldMassScale : 1f;
        public float EnergyScale => energyScale > 0f ? energyScale : 1f;

        /// <summary>
        /// Anything other than Flat or Thrust uses slashScale. These three scales have no fallback
        /// of 1, so a default-constructed profile scales every type by 0.
        /// </summary>
        public float Scale(ImpactType t)
        {
            if (t == ImpactType.Flat) return bluntScale;
            if (t == ImpactType.Thrust) return thrustScale;
            return slashScale;
        }

        /// <summary>
        /// Each read builds a fresh copy. heldMassScale and energyScale are left at 0 and read as 1
        /// through the properties, and singleEdge stays false.
        /// </summary>
        public static WeaponProfile Sword => new WeaponProfile
        {
            canSlash = true,
            canThrust = true,
            edgeSign = 1f,
            slashScale = 1f,
            thrustScale = 1f,
            bluntScale = 1f,
            penetrationScale = 1f
        };
    }
}
