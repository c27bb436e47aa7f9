using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// One blade-vs-volume contact, as the sweep found it: where and when it touched, how the
    /// blade lay and moved, and which part of the body it met. The input of <see cref="DamageModel"/>.
    /// </summary>
    public struct ContactInfo
    {
        /// <summary>Simulation time of the contact.</summary>
        public double time;
        public Vector3 point;
        /// <summary>The struck surface's outward normal.</summary>
        public Vector3 normal;
        /// <summary>Index into the anatomy's hit volumes.</summary>
        public int volumeIndex;
        public RegionType region;
        /// <summary>
        /// Zero or negative means unset; Evaluate then scales by 1.
        /// </summary>
        public float damageScale;
        /// <summary>Where along the blade, 0 base .. 1 tip; below -0.5 the pommel or guard.</summary>
        public float bladeFraction;
        /// <summary>
        /// Expected to be unit length, because Classify projects the velocity onto it without
        /// normalizing.
        /// </summary>
        public Vector3 bladeAxis;
        public Vector3 edgeDir;
        public Vector3 flatNormal;
        public Vector3 bladeVelocity;
        /// <summary>Blade velocity less the body's own velocity at the point.</summary>
        public Vector3 relativeVelocity;
        public float effectiveMass;
        /// <summary>The struck volume in world space.</summary>
        public WorldShape volume;
        public Bone bone;
        public Quaternion boneRotation;
        /// <summary>The contact point in the bone's frame.</summary>
        public Vector3 boneLocalPoint;
        /// <summary>
        /// SeverT divides boneLocalPoint.y by this, with the divisor floored at 0.01.
        /// </summary>
        public float boneLength;
    }
}
