using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// The single source of truth for blade damage. Pure, no MonoBehaviour, no Physics.
    /// </summary>
    public static class FleshModel
    {
        /// <summary>The sword's shape: evaluates with the sword's weapon profile.</summary>
        public static BladeImpact Evaluate(
            Vector3 relativeVelocity, Vector3 outwardNormal, Vector3 bladeAxis, Vector3 edgeDir,
            float bladeFraction, float effectiveMass, in RegionProfile region, CombatConfig cfg)
            => Evaluate(relativeVelocity, outwardNormal, bladeAxis, edgeDir, bladeFraction,
                effectiveMass, region, cfg, WeaponProfile.Sword);

        /// <summary>
        /// Classifies the contact for the given weapon and gates the energy by alignment,
        /// incidence and speed. Flat contacts never cut.
        /// </summary>
        public static BladeImpact Evaluate(
            Vector3 relativeVelocity, Vector3 outwardNormal, Vector3 bladeAxis, Vector3 edgeDir,
            float bladeFraction, float effectiveMass, in RegionProfile region, CombatConfig cfg,
            in WeaponProfile weapon)
        {
            var ci = new ContactInfo
            {
                relativeVelocity = relativeVelocity, normal = outwardNormal, bladeAxis = bladeAxis,
                edgeDir = edgeDir, bladeFraction = bladeFraction
            };
            DamageModel.Classify(in ci, cfg, weapon, out ImpactType type, out float alignment, out Vector3 pen);

            var r = new BladeImpact { type = type, alignment = alignment, penetrationDir = pen };
            r.speed = relativeVelocity.magnitude;
            // Below 1e-4 only type, alignment and penetration direction are set. Energy stays
            // zero, cuts stays false, and the division below never sees a near-zero speed.
            if (r.speed < 1e-4f) return r;

            // This is the cosine between travel and the inward normal: 1 head-on, 0 grazing,
            // negative moving away.
            r.incidence = Vector3.Dot(relativeVelocity / r.speed, -outwardNormal);
            Vector2 speedRamp = cfg.SpeedMinFull(type);

            // ½·m·v²·(a·i), gated so glancing or slow contacts do no cut. The mass is
            // clamped to cfg.maxEffectiveMass.
            float kinetic = 0.5f * Mathf.Min(cfg.maxEffectiveMass, effectiveMass) * r.speed * r.speed;
            // For example, 1.5 kg at 10 m/s gives 75 J before the three gates scale it down.
            r.effectiveEnergy = kinetic * alignment
                * Geometry.Smooth01(cfg.minIncidence, cfg.fullIncidence, r.incidence)
                * Geometry.Smooth01(speedRamp.x, speedRamp.y, r.speed);

            r.threshold = type == ImpactType.Thrust ? region.thrustThresholdJ : region.slashThresholdJ;
            // Flat never cuts at any energy. Energy equal to the threshold does not cut either.
            r.cuts = type != ImpactType.Flat
                && r.effectiveEnergy > r.threshold;
            return r;
        }

        /// <param name="scale">Multiplier on the region's resistance.</param>
        /// <param name="stiffening">Resistance multiplier reached at the region's maximum depth;
        /// clamped ≥ 1.</param>
        public static float ResistanceN(in RegionProfile region, ImpactType type, float depthM,
            float scale, float stiffening)
        {
            float perCm = type == ImpactType.Thrust ? region.thrustResistanceJPerCm : region.slashResistanceJPerCm;
            // The 1 cm floor keeps the depth ratio finite when maxDepthCm is zero.
            float maxDepthM = Mathf.Max(0.01f, region.maxDepthCm * 0.01f);
            // Resistance rises linearly with depth from 1× to the stiffening factor at maxDepth.
            return Mathf.Max(1f, perCm) * 100f * scale * Mathf.Lerp(1f, Mathf.Max(1f, stiffening), Mathf.Clamp01(depthM / maxDepthM));
        }

        /// <summary>
        /// How deep this strike penetrates: the energy above the region threshold is spent
        /// against the resistance in 1 mm steps, capped at maxDepthCm.
        /// </summary>
        public static float StopDepth(in RegionProfile region, ImpactType type, float energy,
            float scale, float stiffening)
        {
            float above = type == ImpactType.Thrust ? region.thrustThresholdJ : region.slashThresholdJ;
            float e = Mathf.Max(0f, energy - above);
            float depth = 0f;
            // There is no floor here. A maxDepthCm of zero skips the loop and returns 0.
            float maxDepthM = region.maxDepthCm * 0.01f;
            const float stepM = 0.001f;
            // Each step spends one millimetre of resistance. The last step may overdraw e, so the
            // depth rounds up to the next millimetre. A 10 cm region runs at most about 100 steps.
            while (e > 0f && depth < maxDepthM)
            {
                e -= ResistanceN(region, type, depth, scale, stiffening) * stepM;
                depth += stepM;
            }
            // Summing 0.001 repeatedly can overshoot maxDepthM slightly, and this trims it.
            return Mathf.Min(depth, maxDepthM);
        }
    }
}
