using AlsaTo.Body;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// Full resolution of one blade-vs-body contact: the energetic budget, impact type,
    /// organ hits, wound bleeding and severance.
    /// </summary>
    public struct HitResult
    {
        public int attackerId;
        public int victimId;
        public int swordId;
        /// <summary>Simulation time the contact was recorded.</summary>
        public double time;
        /// <summary>The contact this models.</summary>
        public ContactInfo contact;
        public ImpactType impactType;
        public float contactSpeed;
        /// <summary>How squarely the blade strikes the surface (1 = point-blank).</summary>
        public float incidence;
        /// <summary>Quality of the cutting/stabbing/blunt contact itself, independent of speed.</summary>
        public float alignment;
        /// <summary>Contact velocity discount: 0 below the threshold, 1 at and above the
        /// full speed.</summary>
        public float speedFactor;
        /// <summary>
        /// This is the point-mass equivalent at the contact. For example, 2 kg at 5 m/s gives
        /// energy ½·2·25 = 25 J.
        /// </summary>
        public float effectiveMass;
        /// <summary>Raw contact energy ½·m_eff·v² (joules).</summary>
        public float energy;
        /// <summary>Quality-gated energy — alignment, incidence and contact speed — that
        /// drives both surface damage and the depth the blade can drive.</summary>
        public float effectiveEnergy;
        public Vector3 penetrationDir;
        /// <summary>Depth the effective energy can drive, along the regional threshold/resistance curve.</summary>
        public float energyDepthCm;
        /// <summary>Depth of the swept path before regional caps and energy limits.</summary>
        public float pathDepthCm;
        /// <summary>Actual penetration depth into tissue (after energy + region limits).</summary>
        public float depthCm;
        public float baseDamage;
        public float penetrationDamage;
        public float regionDamage;
        public float organDamage;
        public float damage;
        /// <summary>
        /// This may be null. Use OrganCount, which reads null as zero.
        /// </summary>
        public OrganHit[] organs;
        /// <summary>Wound bleed rate caused by this hit.</summary>
        public float woundBleedRate;
        public float woundClotHalfLife;
        public bool instantKill;
        /// <summary>
        /// A blocked hit is excluded from Counts whatever its damage fields hold.
        /// </summary>
        public bool blocked;
        public bool voidedByStun;
        public bool severed;
        public Bone severBone;
        /// <summary>Normalized position along the cut bone, 0 root .. 1 end.</summary>
        public float severT;
        public Vector3 severNormal;
        public bool decapitated;
        public bool hanging;
        public bool bisected;
        public GripKind grip;
        public bool pommel;
        public bool unarmed;

        public int OrganCount => organs?.Length ?? 0;
        /// <summary>
        /// A hit counts only when it was neither blocked nor voided by stun.
        /// </summary>
        public bool Counts => !blocked && !voidedByStun;
    }
}
