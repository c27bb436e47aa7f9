/*
 * Holds the server's combat tunables as a Unity asset made from the asset menu. Its fields are
 * plain serialized values grouped under Inspector headers, and the class changes none of them
 * itself. Two lookups map an ImpactType to its speed band and its damage rate. Every type other
 * than Flat and Thrust gets the slash values. No state is shared between calls and no call order
 * is needed.
 */
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    /// <summary>
    /// Server-side combat tunables: blade sweep quality, strike lifecycle, impact classification,
    /// damage model and clash thresholds. Only the game server consumes this file's values.
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "AlsaTo/Combat Config", fileName = "CombatConfig")]
    public sealed class CombatConfig : ScriptableObject
    {
        /// <summary>
        /// The delays in this group are seconds. With defaults, combatDelay 0.15 sits 0.25 s below
        /// the maxCombatDelay cap of 0.4.
        /// </summary>
        [Header("Server timeline / latency compensation")]
        [Tooltip("Blade samples are processed this long (s) after their timestamp, so late " +
                 "packets from both duelists (attacker path + defender block window) have " +
                 "arrived before the server judges a strike.")]
        public float combatDelay = 0.15f;
        [Tooltip("Upper bound (s) for the adaptive combat delay (it grows with measured sample lateness over the internet).")]
        public float maxCombatDelay = 0.4f;
        /// <summary>
        /// The default rewind of 0.1 s is a third of the 0.3 s maxRewind cap. Nothing here ties it
        /// to NetConfig.interpolationDelay, so the two must be kept equal by hand.
        /// </summary>
        [Tooltip("Defender bodies and blades are rewound by this much (s) when judging an attacker sample. " +
                 "Match NetConfig.interpolationDelay: it reconstructs what the attacker saw on screen.")]
        public float attackerViewRewind = 0.1f;
        [Tooltip("Upper bound (s) on rewind, whatever interpolation delay the attacker reports.")]
        public float maxRewind = 0.3f;
        [Tooltip("Defender-favouring window (s) after the attacker-view time in which a slow guard still counts as a block.")]
        public float blockGraceWindow = 0.06f;
        /// <summary>
        /// Worked: at the default 3 m/s, a blade midpoint moving for the whole 0.06 s grace window
        /// covers at most 0.18 m.
        /// </summary>
        [Tooltip("Only defender blade poses slower than this (m/s, blade midpoint) count inside the grace window. " +
                 "Fast blades only block when they intersected in the attacker's own view.")]
        public float blockGraceMaxBladeSpeed = 3f;
        /// <summary>
        /// This defaults to the same 0.15 s as combatDelay, but the two are separate fields and can
        /// be tuned apart.
        /// </summary>
        [Tooltip("Gaps (s) between consecutive blade samples larger than this break the sweep chain (packet loss).")]
        public float maxSampleGap = 0.15f;

        /// <summary>
        /// Range attributes in this class bound only the Inspector slider. Values set from code or
        /// read from serialized data are not clamped by them.
        /// </summary>
        [Header("Swept blade test")]
        [Tooltip("Points sampled along the blade, base to tip. Each point is swept as a sphere between sub-steps.")]
        [Range(3, 24)] public int bladeSamplePoints = 10;
        /// <summary>
        /// Worked: a point that travels 0.3 m in one interval needs 0.3 / 0.025 = 12 sub-steps.
        /// With maxSubsteps at 24, any travel beyond 24 × 0.025 = 0.6 m leaves sub-steps longer
        /// than 0.025 m.
        /// </summary>
        [Tooltip("Sub-step the sample interval so no blade point moves more than this (m) per sub-step.")]
        public float maxSubstepDistance = 0.025f;
        [Range(1, 64)] public int maxSubsteps = 24;
        [Tooltip("Radius (m) of the swept sphere at each blade point (blade half-thickness plus tolerance).")]
        public float edgeRadius = 0.012f;
        /// <summary>
        /// Worked: contact starts within the 0.012 m edgeRadius, but separation needs 0.012 + 0.015
        /// = 0.027 m of clearance. A blade between the two distances keeps its current state.
        /// </summary>
        [Tooltip("Hysteresis (m): the blade must be this much further than the entry radius from " +
                 "every volume to count as separated.")]
        public float separationMargin = 0.015f;

        /// <summary>
        /// At defaults, exitGrace 0.06 s is a fifth of maxStrikeDuration 0.3 s. rearmSeparation
        /// 0.12 s is about half of minRehitInterval 0.25 s.
        /// </summary>
        [Header("Strike lifecycle (anti-jitter / anti-rubbing)")]
        [Tooltip("A strike ends when the blade has not touched the target for this long (s).")]
        public float exitGrace = 0.06f;
        [Tooltip("A strike is always judged after this long (s) even if the blade stays in contact.")]
        public float maxStrikeDuration = 0.3f;
        [Tooltip("Within this window (s) after first contact a later, stronger region entry may replace the primary contact.")]
        public float primarySelectWindow = 0.04f;
        [Tooltip("After a strike, the blade must be fully separated from the target for this long (s) " +
                 "before it can strike again. Resting or rubbing contact keeps resetting this timer.")]
        public float rearmSeparation = 0.12f;
        [Tooltip("Minimum time (s) between two judged strikes from the same sword on the same target.")]
        public float minRehitInterval = 0.25f;

        [Header("Impact classification")]
        [Tooltip("Blade fraction (0 = base, 1 = tip) from which a contact may count as a thrust.")]
        [Range(0.5f, 1f)] public float tipZoneStart = 0.85f;
        [Tooltip("|cos| between contact velocity and blade axis required for a thrust.")]
        [Range(0f, 1f)] public float thrustAxialMin = 0.6f;
        /// <summary>
        /// Worked: edge alignment 0.45 is about 63° off the edge direction, and 0.85 is about 32°.
        /// </summary>
        [Tooltip("Cross-blade velocity alignment with the edge direction below which the contact is a flat (blunt) hit.")]
        [Range(0f, 1f)] public float edgeAlignMin = 0.45f;
        [Tooltip("Edge alignment at which edge quality reaches 1.")]
        [Range(0f, 1f)] public float edgeAlignFull = 0.85f;
        [Tooltip("Thrust axial alignment at which thrust quality reaches 1.")]
        [Range(0f, 1f)] public float thrustAlignFull = 0.92f;
        /// <summary>
        /// Worked: incidence 0.10 is about 84° from the inward normal, and 0.5 is exactly 60°.
        /// </summary>
        [Tooltip("Incidence cos(angle between velocity and inward surface normal) below which the hit glances off for no damage.")]
        [Range(0f, 1f)] public float minIncidence = 0.10f;
        [Tooltip("Incidence at which the incidence factor reaches 1.")]
        [Range(0f, 1f)] public float fullIncidence = 0.5f;

        /// <summary>
        /// In each Vector2, x is the min speed and y is the full speed. Thrust has the lowest band
        /// (1 to 4 m/s) and flat the highest (2 to 8 m/s).
        /// </summary>
        [Header("Speed gating (relative contact speed, m/s)")]
        [Tooltip("Below min there is no damage at all (slow touches); between min and full damage ramps smoothly.")]
        public Vector2 slashSpeedMinFull = new(1.5f, 6f);
        public Vector2 thrustSpeedMinFull = new(1.0f, 4f);
        public Vector2 flatSpeedMinFull = new(2.0f, 8f);

        /// <summary>Speed gating band (min→full, m/s) for an impact type, for tooling.</summary>
        public Vector2 SpeedMinFull(ImpactType t) => t switch
        {
            ImpactType.Flat => flatSpeedMinFull,
            ImpactType.Thrust => thrustSpeedMinFull,
            _ => slashSpeedMinFull,
        };

        /// <summary>Hit points per joule for an impact type.</summary>
        public float DamagePerJoule(ImpactType t) => t switch
        {
            ImpactType.Flat => flatDamagePerJoule,
            ImpactType.Thrust => thrustDamagePerJoule,
            _ => slashDamagePerJoule,
        };

        /// <summary>
        /// Worked: 10 J of effective energy gives 9 HP slashing, 20 thrusting and 2.5 flat, before
        /// region multipliers. A slash needs about 94 J to reach the 85 HP single-hit cap.
        /// </summary>
        [Header("Energy -> damage")]
        [Tooltip("Hit points per joule of effective impact energy, per impact type, before region multipliers.")]
        public float slashDamagePerJoule = 0.9f;
        public float thrustDamagePerJoule = 2.0f;
        public float flatDamagePerJoule = 0.25f;
        /// <summary>
        /// Worked: with both hands on the weapon, 0.8 kg × twoHandMassScale 1.6 = 1.28 kg, still
        /// under the 3 kg effective-mass clamp.
        /// </summary>
        [Tooltip("Extra effective mass (kg) contributed by the hand/arm driving a held sword.")]
        public float heldMassBonus = 0.8f;
        [Tooltip("Clamp on effective mass (kg) at the contact point.")]
        public float maxEffectiveMass = 3f;
        [Tooltip("Absolute cap on damage from a single strike, organs included.")]
        public float globalMaxDamagePerHit = 85f;

        [Header("Blunt trauma")]
        [Tooltip("A blunt (flat / mace) hit does at most this fraction of the region's maxDamagePerHit to the body wall.")]
        [Range(0f, 1f)] public float bluntMaxDamageFraction = 0.5f;
        [Tooltip("Effective energy (J) above which a blunt hit bruises or ruptures the organs right under the impact.")]
        public float bluntOrganThresholdJ = 25f;
        /// <summary>
        /// Worked: at 12 J per cm, the 4 cm depth limit amounts to 48 J of reach.
        /// </summary>
        [Tooltip("Joules per cm of organ reach for blunt trauma, and the deepest it reaches (cm).")]
        public float bluntOrganJPerCm = 12f;
        public float bluntOrganMaxCm = 4f;
        [Tooltip("Organ damage and bleeding of blunt trauma relative to a penetrating wound.")]
        [Range(0f, 1f)] public float bluntOrganDamageScale = 0.5f;
        /// <summary>
        /// At 140 J, this is more than five times the 25 J organ threshold.
        /// </summary>
        [Tooltip("A blunt blow to the head kills outright (skull fracture into the brain) only from this effective energy (J).")]
        public float skullCrushEnergyJ = 140f;

        [Header("Organ probing")]
        [Tooltip("A slash opens a sheet along the edge: organs are probed from this many points along the blade around the entry.")]
        public int slashOrganProbes = 5;
        [Tooltip("Spacing (m) of the slash probes along the blade.")]
        public float slashProbeSpacing = 0.035f;
        /// <summary>
        /// This equals edgeRadius (0.012 m) by default, but the two are separate fields.
        /// </summary>
        [Tooltip("Radius (m) of a thrust's wound channel when probing organs (a blade is wider than a line).")]
        public float thrustProbeRadius = 0.012f;

        [Header("Grips")]
        [Tooltip("With both hands on a weapon the arms put this much more mass behind a blow (scale on heldMassBonus).")]
        public float twoHandMassScale = 1.6f;
        /// <summary>
        /// Worked: a slash worth 20 HP scaled by 0.55 gives 11 HP when half-swording.
        /// </summary>
        [Tooltip("Second hand on the blade (half-swording): thrusts go this much deeper, and the edge cuts this much worse (no swing).")]
        public float halfSwordPenetration = 1.3f;
        [Range(0f, 1f)] public float halfSwordSlashScale = 0.55f;
        /// <summary>
        /// This shares the 0.14 m default with grappleReach, but the two are tuned separately.
        /// </summary>
        [Tooltip("The second hand counts as on the weapon within this distance (m) of its axis.")]
        public float gripDetectRadius = 0.14f;

        [Header("Unarmed and pommel")]
        [Tooltip("An empty hand closed into a fist strikes as a blunt weapon.")]
        public bool fists = true;
        /// <summary>
        /// Worked: fist mass 0.55 kg plus heldMassBonus 0.8 kg is 1.35 kg, below maxEffectiveMass.
        /// </summary>
        [Tooltip("Mass (kg) of the fist itself (the arm behind it is heldMassBonus) and its radius (m).")]
        public float fistMass = 0.55f;
        public float fistRadius = 0.045f;
        [Tooltip("How far the grip has to be squeezed (0..1) for the hand to count as a fist.")]
        [Range(0f, 1f)] public float fistMinGrip = 0.6f;
        [Tooltip("Damage scale of a fist's blunt blows.")]
        public float fistDamageScale = 1.2f;
        [Tooltip("The pommel end of a held weapon strikes as a blunt point.")]
        public bool pommelStrikes = true;
        /// <summary>
        /// The pommel radius is about half of fistRadius.
        /// </summary>
        public float pommelRadius = 0.022f;

        [Header("Grappling")]
        [Tooltip("An empty hand closing on an opponent's weapon or wrist takes hold of it.")]
        public bool grappling = true;
        [Tooltip("How near (m) the hand has to be to the weapon or the wrist.")]
        public float grappleReach = 0.14f;
        /// <summary>
        /// The hold ends at whichever limit comes first: 0.4 m of drag or 6 s held.
        /// </summary>
        [Tooltip("The hold breaks when the hand is dragged further than this (m) from what it holds, or after this long (s).")]
        public float grappleBreakDistance = 0.4f;
        public float grappleMaxTime = 6f;
        [Tooltip("Force (N) with which the grabbing hand holds on to the other's weapon.")]
        public float grappleForce = 380f;
        /// <summary>
        /// Worked: at 0.6, a walk of 2 m/s slows to 1.2 m/s.
        /// </summary>
        [Tooltip("Walking speed of a fighter whose wrist or weapon is held.")]
        [Range(0.1f, 1f)] public float grappledMoveScale = 0.6f;

        [Header("Blocking")]
        [Tooltip("Extra distance (m) beyond both blade half-widths at which blades count as touching.")]
        public float blockContactMargin = 0.010f;
        [Tooltip("A strike is blocked if its blade touched the defender's blade within this long (s) before the body entry.")]
        public float blockLookback = 0.12f;
        [Tooltip("Defender blades only block while held.")]
        public bool requireHeldToBlock = true;

        /// <summary>
        /// Worked: if the other blade approaches at 2.5 m/s, the parrier needs more than 1.6 × 2.5
        /// = 4 m/s. The other blade must also be moving at 2 m/s or more.
        /// </summary>
        [Header("Parry (beat)")]
        [Tooltip("Speed (m/s) the parrying blade must drive into the other blade.")]
        public float parryMinSpeed = 3.0f;
        [Tooltip("Parrier approach speed must exceed the other blade's approach speed by this factor.")]
        public float parryDominance = 1.6f;
        [Tooltip("The parried blade must itself be moving at least this fast (m/s), i.e. it was attacking.")]
        public float parryVictimMinSpeed = 2.0f;
        [Tooltip("Parried player cannot land strikes for this long (s); their sword is weakened locally.")]
        public float parryStunDuration = 0.6f;
        /// <summary>
        /// The default cooldown equals minRehitInterval at 0.25 s.
        /// </summary>
        [Tooltip("Minimum time (s) between clash events for the same pair of swords.")]
        public float clashCooldown = 0.25f;
    }
}
