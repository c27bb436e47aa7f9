/*
 * Holds the tuning for one held item (geometry, mass, damage, blocking, grip, throwing and ranged
 * values) as serialized asset fields. Derived members turn those fields into what other code
 * consumes: the tip height, a contact radius with a fallback, separate WeaponProfile values for
 * melee and projectile hits, a projectile launch speed from the draw length, and an optional grip
 * pose. None of them caches anything, so each read builds its result from the current field
 * values, and editing the asset changes every later result.
 */
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    [CreateAssetMenu(menuName = "AlsaTo/Weapon Definition", fileName = "WeaponDefinition")]
    public sealed class SwordDefinition : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable id used by accounts, loadouts, the shop and the backend economy (economy.json).")]
        public string weaponId = "sword";
        public string displayName = "Longsword";
        [TextArea] public string description = "Two-edged longsword: cuts, thrusts and blocks well.";
        /// <summary>
        /// The kind feeds IsShield and IsRanged, and it selects the crossbow branch of LaunchSpeed,
        /// so it affects blocking checks and ranged firing as well as classification.
        /// </summary>
        public ItemKind kind;

        [Header("Geometry (m, weapon local Y)")]
        public float pommelY = -0.13f;
        public float guardY = 0.10f;
        public float bladeStartY = 0.11f;
        public float bladeLength = 0.84f;
        public float bladeWidth = 0.045f;
        public float bladeThickness = 0.008f;
        public float gripRadius = 0.016f;
        public float guardWidth = 0.20f;
        [Tooltip("Local X/Z offset of the damaging segment from the grip axis (an axe's bit sits beside the haft).")]
        public Vector2 bladeOffset = Vector2.zero;
        [Tooltip("Radius (m) of the swept contact spheres along the damaging part; 0 = CombatConfig.edgeRadius (a thin edge).")]
        public float contactRadius;
        public bool singleEdge;

        [Header("Mass")]
        public float mass = 1.3f;
        [Tooltip("Centre of mass in weapon local space.")]
        public Vector3 centerOfMass = new Vector3(0f, 0.10f, 0f);
        [Tooltip("Principal inertia (kg m^2) about the centre of mass along local X (edge), Y (blade axis), Z (flat).")]
        public Vector3 inertiaTensor = new Vector3(0.09f, 0.003f, 0.09f);

        [Header("Damage profile")]
        [Tooltip("This weapon judges strikes on the server (melee).")]
        public bool strikes = true;
        public bool canSlash = true;
        public bool canThrust = true;
        [Tooltip("+1: the edge faces local +X, -1: local -X (single-edged weapons).")]
        public float edgeSign = 1f;
        public float slashScale = 1f;
        public float thrustScale = 1f;
        public float bluntScale = 1f;
        public float penetrationScale = 1f;

        [Header("Blocking")]
        [Tooltip("The weapon blocks blades with the segment from here (local Y) to the tip: a haft blocks too.")]
        public float blockStartY = 0.11f;
        public bool canBlock = true;
        public bool IsShield => ItemKinds.IsShield(kind);

        [Header("Handling")]
        [Tooltip("Grip centre in controller grip-pose space.")]
        public Vector3 gripOffset = Vector3.zero;
        [Tooltip("Weapon rotation in controller grip-pose space (Euler).")]
        public Vector3 gripEuler = Vector3.zero;
        [Tooltip("Use gripOffset/gripEuler instead of the global sword grip (SwordHandlingConfig).")]
        public bool overrideGrip;
        [Tooltip("Hand force / torque limits relative to the sword's.")]
        public float forceScale = 1f;
        public float torqueScale = 1f;
        [Tooltip("Local Y range along the haft where a hand can take hold (0..0 = only at the grip).")]
        public float gripSlideMin;
        public float gripSlideMax;
        public HolsterStyle holster;

        [Header("Throwing")]
        public bool throwable;
        [Tooltip("Released faster than this (m/s) the weapon counts as thrown and may strike in flight.")]
        public float minThrowSpeed = 4.5f;
        [Tooltip("The server rejects a throw whose release speed exceeds this (m/s).")]
        public float maxThrowSpeed = 22f;

        [Header("Ranged (bow / crossbow)")]
        [Tooltip("Bow: maximum draw (m past brace height); crossbow: string travel from rest to the latch.")]
        public float maxDraw = 0.62f;
        [Tooltip("Bow: string rest distance (m) behind the grip.")]
        public float braceHeight = 0.18f;
        [Tooltip("Bow: draw force (N) at full draw (linear draw curve: stored energy = 0.5 F x).")]
        public float drawForceN = 230f;
        [Tooltip("Bow: fraction of the stored energy given to the arrow.")]
        public float efficiency = 0.78f;
        [Tooltip("Crossbow: energy (J) of a loosed bolt (fixed draw power).")]
        public float crossbowEnergyJ = 95f;
        [Tooltip("Shorter draws than this (m) do not loose an arrow (it just falls off).")]
        public float minDraw = 0.05f;
        public float fireCooldown = 0.5f;
        [Tooltip("Projectile mass (kg), radius and length (m).")]
        public float projectileMass = 0.045f;
        public float projectileRadius = 0.005f;
        public float projectileLength = 0.72f;
        [Tooltip("Damage scale for projectile (thrust) hits and its penetration scale.")]
        public float projectileDamageScale = 0.4f;
        public float projectilePenetrationScale = 1.3f;
        [Tooltip("Local positions (ranged frame): nocking point / string at rest, arrow rest, crossbow latch.")]
        public Vector3 nockLocal = new Vector3(0f, 0.02f, -0.18f);
        public Vector3 restLocal = new Vector3(0f, 0.04f, 0.02f);
        public Vector3 latchLocal = new Vector3(0f, 0.05f, -0.05f);

        /// <summary>Local +Y coordinate of the blade tip.</summary>
        public float TipY => bladeStartY + bladeLength;
        /// <summary>Half of the blade width.</summary>
        public float BladeHalfWidth => bladeWidth * 0.5f;
        /// <summary>Melee contact sphere radius for this weapon: the explicit `contactRadius`, else the given edge default.</summary>
        public float ContactRadius(float edgeRadius) => contactRadius > 0f ? contactRadius : edgeRadius;
        /// <summary>Ranged weapon (bow / crossbow).</summary>
        public bool IsRanged => ItemKinds.IsRanged(kind);
        /// <summary>
        /// Returns a new profile on every read, copying the melee fields unchanged except edgeSign,
        /// which is normalised to exactly +1 or -1.
        /// </summary>
        public WeaponProfile Profile => new WeaponProfile
        {
            canSlash = canSlash,
            canThrust = canThrust,
            singleEdge = singleEdge,
            edgeSign = edgeSign >= 0f ? 1f : -1f,
            slashScale = slashScale,
            thrustScale = thrustScale,
            bluntScale = bluntScale,
            penetrationScale = penetrationScale
        };
        /// <summary>The arrow/bolt flies with this profile when it hits a body.</summary>
        public WeaponProfile ProjectileProfile => new WeaponProfile
        {
            canSlash = false,
            canThrust = true,
            edgeSign = 1f,
            slashScale = 0f,
            thrustScale = projectileDamageScale,
            bluntScale = projectileDamageScale * 0.5f,
            penetrationScale = projectilePenetrationScale
        };
        /// <summary>Muzzle speed (m/s) of the projectile at this draw (m; crossbows ignore it). 0 = won't fire.</summary>
        public float LaunchSpeed(float draw)
        {
            // Floors the projectile mass at 5 g, so a zero or negative mass cannot divide by zero
            // or yield an unbounded speed.
            float mass = Mathf.Max(0.005f, projectileMass);
            float energy;
            if (kind == ItemKind.Crossbow)
            {
                // A crossbow always loads the fixed energy. The draw argument and minDraw are
                // ignored, so a crossbow never returns 0 here.
                energy = crossbowEnergyJ;
            }
            else
            {
                float x = Mathf.Clamp(draw, 0f, maxDraw);
                // Draws shorter than minDraw return 0, which callers treat as "does not fire". A
                // negative draw is first clamped to 0 and so lands here too.
                if (x < minDraw) return 0f;
                // The draw curve is linear: stiffness k = F / maxDraw, so the force reaches
                // drawForceN exactly at full draw, and the stored energy is 0.5 k x². With the
                // defaults k ≈ 371 N/m, and a full 0.62 m draw stores 0.5 × 230 × 0.62 = 71.3 J.
                // After 0.78 efficiency the arrow gets about 55.6 J.
                float stiffness = drawForceN / Mathf.Max(0.01f, maxDraw);
                energy = 0.5f * stiffness * x * x * Mathf.Clamp01(efficiency);
            }
            // Solves kinetic energy for speed, v = sqrt(2E / m). The default full-draw bow gives
            // sqrt(2 × 55.6 / 0.045) ≈ 49.7 m/s, and the default crossbow gives sqrt(2 × 95 /
            // 0.045) ≈ 65 m/s.
            return Mathf.Sqrt(2f * energy / mass);
        }
        public bool TryGetGrip(out Pose grip)
        {
            // The pose is always filled in, even when the method returns false, so callers must
            // check the return value before trusting the grip.
            grip = new Pose(gripOffset, Quaternion.Euler(gripEuler));
            return overrideGrip;
        }
    }
}
