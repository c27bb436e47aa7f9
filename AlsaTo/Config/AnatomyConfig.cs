/*
 * Holds the tuning for the anatomy model as a Unity asset: the global numbers for bleeding,
 * dressing wounds, limb impairment, an opened belly, partial cuts, stuck blades and lost limbs,
 * plus four tables of region profiles, organ profiles, bone-attached hit volumes and organ
 * volumes. Region and Organ scan those tables by enum value. ResetToDefaults rewrites the global
 * numbers and rebuilds all four tables. It sizes the limb, neck and vessel shapes from an
 * AvatarConfig, so the volumes follow that avatar's proportions. Other code reads the fields
 * directly; nothing in this class checks them against each other.
 */
using System;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    // Settings for the anatomy model: tissue resistance, damage, bleeding,
    // organ lethality, the bone hit-volume map, the organ volumes and the
    // multipliers applied to them.
    [CreateAssetMenu(menuName = "AlsaTo/Anatomy Config", fileName = "AnatomyConfig")]
    public sealed class AnatomyConfig : ScriptableObject
    {
        /// <summary>
        /// The field initializers match the values ResetToDefaults writes for the same fields, so a
        /// freshly created asset and a reset asset agree; a changed default has to be changed in
        /// both places. With the default tables the neck's severDamage of 200 is twice this 100.
        /// </summary>
        public float maxHealth = 100f;

        /// <summary>
        /// Header and Tooltip only label the Inspector and change no value. Each Tooltip attaches
        /// to the single field declared right after it.
        /// </summary>
        [Header("Bleeding (global)")]
        [Tooltip("Wounds shallower than this (cm) do not bleed.")]
        public float minDepthForBleedCm = 0.5f;
        /// <summary>
        /// With both defaults, a single wound can bleed anywhere from 0.05 to 25 HP/s before it is
        /// dropped or the total is capped: a range of 500 to 1.
        /// </summary>
        [Tooltip("Total bleed rate (HP/s) across all wounds is capped here.")]
        public float maxTotalBleedRate = 25f;
        [Tooltip("Wounds whose decayed rate drops below this (HP/s) stop bleeding.")]
        public float minBleedRate = 0.05f;

        /// <summary>
        /// bandagesPerLife is an int with no Range attribute, so the Inspector accepts negative
        /// counts as well as 0.
        /// </summary>
        [Header("Stopping the bleeding: an empty hand pressed on the wound, then a bandage")]
        [Tooltip("Bandages a fighter carries each life. 0: wounds can only be held shut, never dressed.")]
        public int bandagesPerLife = 4;
        [Tooltip("Seconds an empty hand has to stay pressed on a wound to bandage it.")]
        public float bandageTime = 2.2f;
        [Tooltip("The same for the stump of a severed limb (a tourniquet).")]
        public float tourniquetTime = 3.5f;
        [Tooltip("How near (m) the hand has to be to the wound.")]
        public float bandageReach = 0.17f;
        /// <summary>
        /// Range limits only the Inspector slider. A value assigned from script or written into the
        /// asset file can still fall outside 0..1.
        /// </summary>
        [Tooltip("A wound bleeds at this fraction of its rate while a hand presses on it.")]
        [Range(0f, 1f)] public float pressureBleedFactor = 0.45f;
        [Tooltip("What is left of a wound's own bleeding once it is bandaged, and how fast that clots (half-life, s).")]
        [Range(0f, 1f)] public float bandageBleedFactor = 0.08f;
        /// <summary>
        /// This field has no Tooltip of its own; the tooltip on bandageBleedFactor above also
        /// describes this half-life.
        /// </summary>
        public float bandageClotHalfLife = 5f;
        [Tooltip("A bandage cannot reach an organ or a deep vessel: this much of that bleeding goes on, clotting no slower than this half-life (s).")]
        [Range(0f, 1f)] public float bandageOrganFactor = 0.45f;
        /// <summary>
        /// This field shares the tooltip on bandageOrganFactor above. With the defaults, organ
        /// bleeding under a bandage keeps 0.45 of its rate against 0.08 for an ordinary wound, and
        /// it clots with a 25 s half-life instead of 5 s.
        /// </summary>
        public float bandageOrganClotHalfLife = 25f;

        [Header("Supplies on the belt: a bare hand only slows a wound, a bandage or a tourniquet stops it")]
        [Tooltip("Tourniquets a fighter carries each life.")]
        public int tourniquetsPerLife = 2;
        [Tooltip("How near (m) an empty hand has to close to a pouch to take something out of it.")]
        public float supplyReach = 0.2f;
        /// <summary>
        /// The two pouch defaults mirror each other across the pelvis frame's X axis: -0.15 m and
        /// +0.15 m to the sides, both 0.02 m up and 0.12 m forward. The tourniquetPouch field below
        /// has no Tooltip of its own.
        /// </summary>
        [Tooltip("Where the bandage pouch and the tourniquet hang on the belt, in the pelvis bone's frame (+X the body's right, +Z forward).")]
        public Vector3 bandagePouch = new Vector3(-0.15f, 0.02f, 0.12f);
        public Vector3 tourniquetPouch = new Vector3(0.15f, 0.02f, 0.12f);
        /// <summary>
        /// Worked through the defaults: a bandaged stump keeps 0.5 of its bleeding, a tourniquet
        /// leaves 0.05, and a plain bandage on an ordinary wound leaves 0.08.
        /// </summary>
        [Tooltip("A bandage alone does little for the stump of a limb: this much of its bleeding goes on.")]
        [Range(0f, 1f)] public float bandageStumpFactor = 0.5f;
        [Tooltip("What is left of every wound on a limb below a tourniquet.")]
        [Range(0f, 1f)] public float tourniquetBleedFactor = 0.05f;
        [Tooltip("A limb under a tourniquet is at least this impaired (0..1): it goes numb.")]
        [Range(0f, 1f)] public float tourniquetImpairment = 0.6f;

        [Header("Injuries that change how you fight")]
        [Tooltip("Impairment (0..1) of an arm or a leg per cm of cut into it.")]
        public float armImpairPerCm = 0.09f;
        /// <summary>
        /// legImpairPerCm has no Tooltip of its own and shares the one on armImpairPerCm. The leg
        /// default of 0.07 per cm is below the arm's 0.09.
        /// </summary>
        public float legImpairPerCm = 0.07f;
        [Tooltip("The same per point of damage from a blunt blow on the limb.")]
        public float bluntImpairPerDamage = 0.012f;
        [Tooltip("Extra impairment when the blow opened a vessel in the limb.")]
        public float vesselImpairment = 0.2f;
        /// <summary>
        /// The lower Range bound of 0.1 keeps the Inspector from setting a fully impaired arm to
        /// zero strength; limpMoveScale and gutsMoveScale use the same bound.
        /// </summary>
        [Tooltip("Strength left in a fully impaired arm (strike energy on the server, hand force on the client).")]
        [Range(0.1f, 1f)] public float woundedArmStrength = 0.45f;
        [Tooltip("Walking speed left with a fully impaired leg.")]
        [Range(0.1f, 1f)] public float limpMoveScale = 0.5f;
        [Tooltip("Dressing a wound on a limb takes this share of its impairment away.")]
        [Range(0f, 1f)] public float bandageImpairRelief = 0.3f;
        [Tooltip("Breath lost (0..1) per wounded lung, and for a cut windpipe.")]
        public float lungBreathLoss = 0.5f;
        /// <summary>
        /// tracheaBreathLoss shares the tooltip on lungBreathLoss. With the defaults, two wounded
        /// lungs add up to 1.0 before the windpipe's 0.35 is counted.
        /// </summary>
        public float tracheaBreathLoss = 0.35f;

        [Header("An opened belly")]
        [Tooltip("A slash across the belly at least this deep (cm) that reaches the bowel opens it: the gut starts to slip out.")]
        public float eviscerateDepthCm = 4.5f;
        [Tooltip("Seconds for the gut to slip all the way out of an open belly left alone.")]
        public float gutsSpillTime = 7f;
        [Tooltip("Seconds of a hand pressed on the wound to push it all back in.")]
        public float gutsPushTime = 1.8f;
        [Tooltip("Extra blood loss (HP/s) with the gut all the way out.")]
        public float gutsBleed = 1.2f;
        [Tooltip("Walking speed with the gut all the way out.")]
        [Range(0.1f, 1f)] public float gutsMoveScale = 0.55f;

        [Header("Partial cuts and bisection")]
        [Tooltip("A slash that goes most of the way through a limb leaves it hanging by a flap.")]
        public bool allowHanging = true;
        /// <summary>
        /// The default of 0.55 sits below every severable region's severDepthFraction in the
        /// default table (0.85 neck, 0.8 arm and leg). That leaves a band of depths that can leave
        /// a limb hanging without severing it.
        /// </summary>
        [Tooltip("Depth, as a fraction of the limb's thickness, from which a slash leaves the limb hanging (to sever: the region's severDepthFraction).")]
        [Range(0.2f, 1f)] public float hangDepthFraction = 0.55f;
        /// <summary>
        /// Worked through the default table: 0.6 of severMinEnergyJ is 19.2 J for an arm (of 32),
        /// 30 J for a leg (of 50) and 22.8 J for the neck (of 38).
        /// </summary>
        [Tooltip("Energy needed for that, as a fraction of the region's severMinEnergyJ.")]
        [Range(0.2f, 1f)] public float hangEnergyFraction = 0.6f;
        [Tooltip("Bleeding of a hanging limb relative to a clean stump.")]
        public float hangBleedScale = 0.85f;
        [Tooltip("A later blow doing at least this much damage to that limb tears it the rest of the way off.")]
        public float hangTearDamage = 5f;
        [Tooltip("A slash across the trunk with enough behind it goes right through: the body falls in two.")]
        public bool allowBisection = true;
        /// <summary>
        /// The default of 140 J is almost three times the highest sever energy in the default
        /// region table, the leg's 50 J. The Torso profile itself is not severable.
        /// </summary>
        [Tooltip("Effective energy (J) a slash needs to go through the trunk.")]
        public float bisectMinEnergyJ = 140f;
        [Tooltip("Depth needed, as a fraction of the trunk's thickness along the cut.")]
        [Range(0.3f, 1f)] public float bisectDepthFraction = 0.7f;

        [Header("Stuck blades")]
        [Tooltip("Extra bleeding (HP/s) when a lodged blade is drawn back out of the wound.")]
        public float drawOutBleedRate = 1.2f;
        [Tooltip("Extra bleeding (HP/s) when a lodged blade is ripped out by force.")]
        public float ripOutBleedRate = 3f;
        /// <summary>
        /// extractionClotHalfLife has no Tooltip. ResetToDefaults does not assign drawOutBleedRate,
        /// ripOutBleedRate, this field or ripOutDamage, so a reset leaves these four at whatever
        /// they already hold.
        /// </summary>
        public float extractionClotHalfLife = 20f;
        [Tooltip("Tearing damage of ripping a stuck blade out.")]
        public float ripOutDamage = 6f;

        [Header("Dismemberment consequences")]
        [Tooltip("Locomotion speed multiplier with one leg severed.")]
        public float oneLegMoveScale = 0.5f;
        [Tooltip("Locomotion speed multiplier with both legs severed.")]
        public float bothLegsMoveScale = 0.25f;
        /// <summary>
        /// decapitationKills is a flag of its own. The Neck profile's severDamage of 200 is a
        /// separate number in the region table.
        /// </summary>
        [Tooltip("A severed neck is a decapitation: instant death.")]
        public bool decapitationKills = true;

        /// <summary>
        /// Region and Organ return the first matching entry, so a second entry for the same enum
        /// value further down is never read.
        /// </summary>
        public RegionProfile[] regions = Array.Empty<RegionProfile>();
        public OrganProfile[] organs = Array.Empty<OrganProfile>();
        /// <summary>
        /// Hit volumes and organ volumes are separate tables. An organ volume names only a bone and
        /// an organ type, not the region it lies in.
        /// </summary>
        public HitVolumeDef[] volumes = Array.Empty<HitVolumeDef>();
        public OrganVolumeDef[] organVolumes = Array.Empty<OrganVolumeDef>();

        // ---------------------------------------------------------------- Lookup

        public RegionProfile Region(RegionType r)
        {
            for (int i = 0; i < regions.Length; i++)
                if (regions[i].region == r)
                    return regions[i];
            // When nothing matches, it falls back to the first entry rather than failing; with the
            // default table that is the Head profile. Only an empty array yields the type's
            // default value.
            return regions.Length > 0 ? regions[0] : default;
        }

        /// <summary>
        /// Looks up an organ's profile the same way Region does, first match wins, but with no
        /// fallback entry.
        /// </summary>
        public OrganProfile Organ(OrganType o)
        {
            for (int i = 0; i < organs.Length; i++)
                if (organs[i].organ == o)
                    return organs[i];
            // An organ type missing from the table yields the type's default value, not the first
            // organ's profile, unlike Region.
            return default;
        }

        // ------------------------------------------------------------- Defaults

        // Limb lengths, neck length and the wrist offset are read off the
        // AvatarConfig, so the hit volumes and organs fit the avatar's body.
        public void ResetToDefaults(AvatarConfig a)
        {
            maxHealth = 100f;

            minDepthForBleedCm = 0.5f;
            maxTotalBleedRate = 25f;
            minBleedRate = 0.05f;
            bandagesPerLife = 4;
            bandageTime = 2.2f;
            tourniquetTime = 3.5f;
            bandageReach = 0.17f;
            pressureBleedFactor = 0.45f;
            bandageBleedFactor = 0.08f;
            bandageClotHalfLife = 5f;
            bandageOrganFactor = 0.45f;
            bandageOrganClotHalfLife = 25f;
            tourniquetsPerLife = 2;
            supplyReach = 0.2f;
            bandagePouch = new Vector3(-0.15f, 0.02f, 0.12f);
            tourniquetPouch = new Vector3(0.15f, 0.02f, 0.12f);
            bandageStumpFactor = 0.5f;
            tourniquetBleedFactor = 0.05f;
            tourniquetImpairment = 0.6f;
            armImpairPerCm = 0.09f;
            legImpairPerCm = 0.07f;
            bluntImpairPerDamage = 0.012f;
            vesselImpairment = 0.2f;
            woundedArmStrength = 0.45f;
            limpMoveScale = 0.5f;
            bandageImpairRelief = 0.3f;
            lungBreathLoss = 0.5f;
            tracheaBreathLoss = 0.35f;
            eviscerateDepthCm = 4.5f;
            gutsSpillTime = 7f;
            gutsPushTime = 1.8f;
            gutsBleed = 1.2f;
            gutsMoveScale = 0.55f;
            allowHanging = true;
            hangDepthFraction = 0.55f;
            hangEnergyFraction = 0.6f;
            hangBleedScale = 0.85f;
            hangTearDamage = 5f;
            allowBisection = true;
            bisectMinEnergyJ = 140f;
            bisectDepthFraction = 0.7f;
            oneLegMoveScale = 0.5f;
            bothLegsMoveScale = 0.25f;
            decapitationKills = true;

            // Each call replaces the arrays as a whole, discarding any entries edited in the
            // Inspector. Head is listed first on purpose: Region falls back to regions[0].
            regions = new[]
            {
                new RegionProfile
                {
                    // The Head and Torso profiles set severable = false and leave severMinEnergyJ,
                    // severDepthFraction, severDamage and the stump fields at their defaults.
                    region = RegionType.Head,
                    slashMultiplier = 1.3f, thrustMultiplier = 1.4f, flatMultiplier = 1.6f,
                    slashThresholdJ = 6f, slashResistanceJPerCm = 8f,
                    thrustThresholdJ = 4f, thrustResistanceJPerCm = 2.5f,
                    maxDepthCm = 12f,
                    slashDamagePerCm = 3f, thrustDamagePerCm = 3f, maxDamagePerHit = 90f,
                    bleedPerCm = 0.35f, slashBleedFactor = 1.0f, thrustBleedFactor = 0.7f,
                    clotHalfLife = 12f,
                    severable = false
                },
                new RegionProfile
                {
                    region = RegionType.Neck,
                    slashMultiplier = 1.6f, thrustMultiplier = 1.3f, flatMultiplier = 1.0f,
                    slashThresholdJ = 3f, slashResistanceJPerCm = 4f,
                    thrustThresholdJ = 2f, thrustResistanceJPerCm = 1.5f,
                    maxDepthCm = 10f,
                    slashDamagePerCm = 4f, thrustDamagePerCm = 3f, maxDamagePerHit = 95f,
                    bleedPerCm = 0.6f, slashBleedFactor = 1.0f, thrustBleedFactor = 0.8f,
                    clotHalfLife = 15f,
                    severable = true, severMinEnergyJ = 38f, severDepthFraction = 0.85f,
                    severDamage = 200f,
                    stumpBleedRate = 20f, stumpClotHalfLife = 0f
                },
                new RegionProfile
                {
                    region = RegionType.Torso,
                    slashMultiplier = 1.0f, thrustMultiplier = 1.1f, flatMultiplier = 0.8f,
                    slashThresholdJ = 5f, slashResistanceJPerCm = 8f,
                    thrustThresholdJ = 3f, thrustResistanceJPerCm = 1.6f,
                    maxDepthCm = 30f,
                    slashDamagePerCm = 1.5f, thrustDamagePerCm = 2f, maxDamagePerHit = 70f,
                    bleedPerCm = 0.2f, slashBleedFactor = 1.0f, thrustBleedFactor = 0.7f,
                    clotHalfLife = 10f,
                    severable = false
                },
                new RegionProfile
                {
                    region = RegionType.Arm,
                    slashMultiplier = 0.6f, thrustMultiplier = 0.5f, flatMultiplier = 0.5f,
                    slashThresholdJ = 3f, slashResistanceJPerCm = 5f,
                    thrustThresholdJ = 2f, thrustResistanceJPerCm = 1.5f,
                    maxDepthCm = 10f,
                    slashDamagePerCm = 1f, thrustDamagePerCm = 1f, maxDamagePerHit = 35f,
                    bleedPerCm = 0.15f, slashBleedFactor = 1.0f, thrustBleedFactor = 0.7f,
                    clotHalfLife = 8f,
                    severable = true, severMinEnergyJ = 32f, severDepthFraction = 0.8f,
                    severDamage = 20f,
                    stumpBleedRate = 3.5f, stumpClotHalfLife = 25f
                },
                new RegionProfile
                {
                    region = RegionType.Leg,
                    slashMultiplier = 0.7f, thrustMultiplier = 0.6f, flatMultiplier = 0.5f,
                    slashThresholdJ = 4f, slashResistanceJPerCm = 5f,
                    thrustThresholdJ = 2.5f, thrustResistanceJPerCm = 1.8f,
                    maxDepthCm = 16f,
                    slashDamagePerCm = 1f, thrustDamagePerCm = 1f, maxDamagePerHit = 45f,
                    bleedPerCm = 0.2f, slashBleedFactor = 1.0f, thrustBleedFactor = 0.7f,
                    clotHalfLife = 8f,
                    severable = true, severMinEnergyJ = 50f, severDepthFraction = 0.8f,
                    severDamage = 25f,
                    stumpBleedRate = 5f, stumpClotHalfLife = 25f
                }
            };

            // Fourteen profiles, one per OrganType used by the organ volumes below. Brain is the
            // only one that sets consequence and lethalPenetrationCm; the other thirteen keep the
            // defaults for those two fields. The Heart and Artery profiles have a clotHalfLife of
            // 0, the same value as the Neck region's stumpClotHalfLife.
            organs = new[]
            {
                new OrganProfile
                {
                    // The Brain gets the highest minPenetrationCm paired with lethalPenetrationCm:
                    // a hit must reach 1 cm to touch it at all, and 2 cm is the lethal depth.
                    organ = OrganType.Brain, minPenetrationCm = 1.0f,
                    baseDamage = 60f, damagePerCm = 15f, maxDamage = 150f,
                    bleedRate = 1.0f, clotHalfLife = 20f,
                    consequence = OrganConsequence.InstantKill, lethalPenetrationCm = 2f
                },
                new OrganProfile
                {
                    organ = OrganType.Heart, minPenetrationCm = 1.0f,
                    baseDamage = 35f, damagePerCm = 8f, maxDamage = 80f,
                    bleedRate = 9f, clotHalfLife = 0f
                },
                new OrganProfile
                {
                    organ = OrganType.Lung, minPenetrationCm = 1.5f,
                    baseDamage = 15f, damagePerCm = 3f, maxDamage = 40f,
                    bleedRate = 2f, clotHalfLife = 25f
                },
                new OrganProfile
                {
                    organ = OrganType.Liver, minPenetrationCm = 1.5f,
                    baseDamage = 15f, damagePerCm = 3f, maxDamage = 40f,
                    bleedRate = 3f, clotHalfLife = 20f
                },
                new OrganProfile
                {
                    organ = OrganType.NeckArtery, minPenetrationCm = 0.30f,
                    baseDamage = 10f, damagePerCm = 5f, maxDamage = 30f,
                    bleedRate = 6f, clotHalfLife = 40f
                },
                new OrganProfile
                {
                    organ = OrganType.Stomach, minPenetrationCm = 1.5f,
                    baseDamage = 12f, damagePerCm = 2f, maxDamage = 30f,
                    bleedRate = 1.5f, clotHalfLife = 30f
                },
                new OrganProfile
                {
                    organ = OrganType.Intestines, minPenetrationCm = 1.5f,
                    baseDamage = 10f, damagePerCm = 2f, maxDamage = 25f,
                    bleedRate = 1.2f, clotHalfLife = 40f
                },
                new OrganProfile
                {
                    organ = OrganType.Kidney, minPenetrationCm = 1.0f,
                    baseDamage = 18f, damagePerCm = 3f, maxDamage = 40f,
                    bleedRate = 3.5f, clotHalfLife = 20f
                },
                new OrganProfile
                {
                    organ = OrganType.Spleen, minPenetrationCm = 1.0f,
                    baseDamage = 15f, damagePerCm = 3f, maxDamage = 35f,
                    bleedRate = 4f, clotHalfLife = 15f
                },
                new OrganProfile
                {
                    organ = OrganType.Spine, minPenetrationCm = 0.8f,
                    baseDamage = 30f, damagePerCm = 8f, maxDamage = 70f,
                    bleedRate = 0.5f, clotHalfLife = 30f
                },
                new OrganProfile
                {
                    organ = OrganType.Artery, minPenetrationCm = 0.30f,
                    baseDamage = 8f, damagePerCm = 4f, maxDamage = 22f,
                    bleedRate = 7f, clotHalfLife = 0f
                },
                new OrganProfile
                {
                    organ = OrganType.Trachea, minPenetrationCm = 0.5f,
                    baseDamage = 10f, damagePerCm = 3f, maxDamage = 25f,
                    bleedRate = 1.5f, clotHalfLife = 30f
                },
                new OrganProfile
                {
                    organ = OrganType.Vein, minPenetrationCm = 0.30f,
                    baseDamage = 4f, damagePerCm = 2f, maxDamage = 12f,
                    bleedRate = 2.2f, clotHalfLife = 18f
                },
                new OrganProfile
                {
                    organ = OrganType.SmallArtery, minPenetrationCm = 0.30f,
                    baseDamage = 5f, damagePerCm = 2.5f, maxDamage = 14f,
                    bleedRate = 3f, clotHalfLife = 16f
                }
            };

            // The limb lengths are read once into locals and reused for both the hit volumes and
            // the vessels inside them. Limb capsules sit at half the bone length along bone-local
            // Y. With an upperArmLength of 0.30, for example, the upper-arm capsule is centred at
            // y = 0.15 with a height of 0.32, and the brachial artery is centred there too with a
            // height of 0.225.
            float upperArmLen = a.upperArmLength;
            float foreLen = a.forearmLength;
            float thighLen = a.thighLength;
            float shinLen = a.shinLength;
            // Subtracting the avatar's wrist offset moves the right hand's box back toward its
            // bone. With a wristOffset of (0.01, 0.10, 0), for example, the centre is (0, -0.093,
            // 0).
            Vector3 handCenterR = new Vector3(0.010f, 0.007f, 0f) - a.wristOffset;
            // The left hand negates only X, so both hands stay mirror images for any wristOffset.
            // Both share the handBox size below.
            Vector3 handCenterL = new Vector3(-handCenterR.x, handCenterR.y, handCenterR.z);
            Vector3 handBox = new Vector3(0.07f, 0.105f, 0.095f);

            // Hit map in bone-local space.
            volumes = new[]
            {
                Vol("Head", Bone.Head, RegionType.Head, 1f,
                    ShapeDef.Sphere(new Vector3(0f, 0.010f, 0f), 0.105f)),
                Vol("Neck", Bone.Neck, RegionType.Neck, 1f,
                    ShapeDef.Capsule(new Vector3(0f, a.neckLength * 0.5f, 0.005f), 0.055f, a.neckLength + 0.04f, default)),
                Vol("Chest", Bone.Chest, RegionType.Torso, 1f,
                    ShapeDef.Box(new Vector3(0f, 0.045f, 0f), new Vector3(0.34f, 0.32f, 0.22f), default)),
                Vol("Abdomen", Bone.Pelvis, RegionType.Torso, 1f,
                    ShapeDef.Box(new Vector3(0f, 0.075f, 0f), new Vector3(0.31f, 0.275f, 0.21f), default)),
                Vol("UpperArmL", Bone.UpperArmL, RegionType.Arm, 1f,
                    ShapeDef.Capsule(new Vector3(0f, upperArmLen * 0.5f, 0f), 0.048f, upperArmLen + 0.02f, default)),
                Vol("ForearmL", Bone.ForearmL, RegionType.Arm, 0.9f,
                    ShapeDef.Capsule(new Vector3(0f, foreLen * 0.5f, 0f), 0.040f, foreLen + 0.02f, default)),
                Vol("HandL", Bone.HandL, RegionType.Arm, 0.7f,
                    ShapeDef.Box(handCenterL, handBox, default)),
                Vol("UpperArmR", Bone.UpperArmR, RegionType.Arm, 1f,
                    ShapeDef.Capsule(new Vector3(0f, upperArmLen * 0.5f, 0f), 0.048f, upperArmLen + 0.02f, default)),
                Vol("ForearmR", Bone.ForearmR, RegionType.Arm, 0.9f,
                    ShapeDef.Capsule(new Vector3(0f, foreLen * 0.5f, 0f), 0.040f, foreLen + 0.02f, default)),
                Vol("HandR", Bone.HandR, RegionType.Arm, 0.7f,
                    ShapeDef.Box(handCenterR, handBox, default)),
                Vol("ThighL", Bone.ThighL, RegionType.Leg, 1f,
                    ShapeDef.Capsule(new Vector3(0f, thighLen * 0.5f, 0f), 0.075f, thighLen + 0.04f, default)),
                Vol("ShinL", Bone.ShinL, RegionType.Leg, 0.9f,
                    ShapeDef.Capsule(new Vector3(0f, shinLen * 0.5f, 0f), 0.055f, shinLen + 0.02f, default)),
                Vol("FootL", Bone.FootL, RegionType.Leg, 0.6f,
                    ShapeDef.Box(new Vector3(0f, -0.035f, 0.060f), new Vector3(0.10f, 0.07f, 0.25f), default)),
                Vol("ThighR", Bone.ThighR, RegionType.Leg, 1f,
                    ShapeDef.Capsule(new Vector3(0f, thighLen * 0.5f, 0f), 0.075f, thighLen + 0.04f, default)),
                Vol("ShinR", Bone.ShinR, RegionType.Leg, 0.9f,
                    ShapeDef.Capsule(new Vector3(0f, shinLen * 0.5f, 0f), 0.055f, shinLen + 0.02f, default)),
                Vol("FootR", Bone.FootR, RegionType.Leg, 0.6f,
                    ShapeDef.Box(new Vector3(0f, -0.035f, 0.060f), new Vector3(0.10f, 0.07f, 0.25f), default))
            };

            // ny is the neck length. The carotids and jugulars use it as their capsule height,
            // while the trachea and cervical spine add 0.03 and 0.04 to it.
            float ny = a.neckLength;
            // Many volumes share one OrganType: every Artery capsule, from the aortas to the
            // popliteals, resolves through Organ to the same profile, and only the name tells them
            // apart. Left and right pairs mostly differ in the sign of X. The kidneys also differ
            // in height, at 0.115 and 0.105. The subclavian and iliac capsules are the only organ
            // shapes given a non-default last argument. The iliac pair uses -32 and +32, mirroring
            // each other.
            organVolumes = new[]
            {
                Org("Brain", Bone.Head, OrganType.Brain,
                    ShapeDef.Sphere(new Vector3(0f, 0.020f, -0.005f), 0.072f)),
                Org("CarotidL", Bone.Neck, OrganType.NeckArtery,
                    ShapeDef.Capsule(new Vector3(-0.022f, ny * 0.5f, 0.012f), 0.012f, ny, default)),
                Org("CarotidR", Bone.Neck, OrganType.NeckArtery,
                    ShapeDef.Capsule(new Vector3(0.022f, ny * 0.5f, 0.012f), 0.012f, ny, default)),
                Org("Trachea", Bone.Neck, OrganType.Trachea,
                    ShapeDef.Capsule(new Vector3(0f, ny * 0.5f, 0.030f), 0.011f, ny + 0.03f, default)),
                Org("CervicalSpine", Bone.Neck, OrganType.Spine,
                    ShapeDef.Capsule(new Vector3(0f, ny * 0.5f, -0.022f), 0.017f, ny + 0.04f, default)),

                Org("Heart", Bone.Chest, OrganType.Heart,
                    ShapeDef.Sphere(new Vector3(-0.025f, 0.030f, 0.025f), 0.050f)),
                Org("LungL", Bone.Chest, OrganType.Lung,
                    ShapeDef.Capsule(new Vector3(-0.088f, 0.045f, -0.008f), 0.062f, 0.22f, default)),
                Org("LungR", Bone.Chest, OrganType.Lung,
                    ShapeDef.Capsule(new Vector3(0.088f, 0.045f, -0.008f), 0.062f, 0.22f, default)),
                Org("ThoracicAorta", Bone.Chest, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(-0.016f, 0.020f, -0.058f), 0.013f, 0.24f, default)),
                Org("ThoracicSpine", Bone.Chest, OrganType.Spine,
                    ShapeDef.Capsule(new Vector3(0f, 0.040f, -0.088f), 0.022f, 0.32f, default)),

                Org("Liver", Bone.Pelvis, OrganType.Liver,
                    ShapeDef.Box(new Vector3(0.065f, 0.165f, 0.005f), new Vector3(0.15f, 0.09f, 0.12f), default)),
                Org("Stomach", Bone.Pelvis, OrganType.Stomach,
                    ShapeDef.Sphere(new Vector3(-0.060f, 0.150f, 0.035f), 0.050f)),
                Org("Spleen", Bone.Pelvis, OrganType.Spleen,
                    ShapeDef.Sphere(new Vector3(-0.105f, 0.160f, -0.035f), 0.034f)),
                Org("KidneyL", Bone.Pelvis, OrganType.Kidney,
                    ShapeDef.Capsule(new Vector3(-0.062f, 0.115f, -0.062f), 0.030f, 0.10f, default)),
                Org("KidneyR", Bone.Pelvis, OrganType.Kidney,
                    ShapeDef.Capsule(new Vector3(0.062f, 0.105f, -0.062f), 0.030f, 0.10f, default)),
                Org("Intestines", Bone.Pelvis, OrganType.Intestines,
                    ShapeDef.Box(new Vector3(0f, 0.030f, 0.030f), new Vector3(0.24f, 0.15f, 0.12f), default)),
                Org("AbdominalAorta", Bone.Pelvis, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(-0.010f, 0.090f, -0.055f), 0.012f, 0.22f, default)),
                Org("LumbarSpine", Bone.Pelvis, OrganType.Spine,
                    ShapeDef.Capsule(new Vector3(0f, 0.080f, -0.085f), 0.024f, 0.26f, default)),

                Org("BrachialL", Bone.UpperArmL, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(-0.028f, upperArmLen * 0.5f, 0.012f), 0.009f, upperArmLen * 0.75f, default)),
                Org("BrachialR", Bone.UpperArmR, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(0.028f, upperArmLen * 0.5f, 0.012f), 0.009f, upperArmLen * 0.75f, default)),
                Org("FemoralL", Bone.ThighL, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(-0.030f, thighLen * 0.35f, 0.030f), 0.011f, thighLen * 0.6f, default)),
                Org("FemoralR", Bone.ThighR, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(0.030f, thighLen * 0.35f, 0.030f), 0.011f, thighLen * 0.6f, default)),

                Org("JugularL", Bone.Neck, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(-0.036f, ny * 0.5f, 0.004f), 0.011f, ny, default)),
                Org("JugularR", Bone.Neck, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(0.036f, ny * 0.5f, 0.004f), 0.011f, ny, default)),
                Org("SubclavianL", Bone.Chest, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(-0.095f, 0.168f, 0.012f), 0.009f, 0.11f,
                        new Vector3(0f, 0f, 90f))),
                Org("SubclavianR", Bone.Chest, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(0.095f, 0.168f, 0.012f), 0.009f, 0.11f,
                        new Vector3(0f, 0f, 90f))),
                Org("VenaCavaThoracic", Bone.Chest, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(0.022f, 0.030f, -0.045f), 0.013f, 0.20f, default)),
                Org("VenaCavaAbdominal", Bone.Pelvis, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(0.020f, 0.090f, -0.052f), 0.012f, 0.20f, default)),
                Org("IliacL", Bone.Pelvis, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(-0.050f, -0.025f, -0.010f), 0.009f, 0.12f,
                        new Vector3(0f, 0f, -32f))),
                Org("IliacR", Bone.Pelvis, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(0.050f, -0.025f, -0.010f), 0.009f, 0.12f,
                        new Vector3(0f, 0f, 32f))),
                Org("FemoralVeinL", Bone.ThighL, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(-0.043f, thighLen * 0.35f, 0.017f), 0.011f, thighLen * 0.6f, default)),
                Org("FemoralVeinR", Bone.ThighR, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(0.043f, thighLen * 0.35f, 0.017f), 0.011f, thighLen * 0.6f, default)),
                Org("PoplitealL", Bone.ThighL, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(0f, thighLen * 0.9f, -0.030f), 0.009f, thighLen * 0.18f, default)),
                Org("PoplitealR", Bone.ThighR, OrganType.Artery,
                    ShapeDef.Capsule(new Vector3(0f, thighLen * 0.9f, -0.030f), 0.009f, thighLen * 0.18f, default)),
                Org("TibialL", Bone.ShinL, OrganType.SmallArtery,
                    ShapeDef.Capsule(new Vector3(-0.012f, shinLen * 0.5f, -0.020f), 0.007f, shinLen * 0.7f, default)),
                Org("TibialR", Bone.ShinR, OrganType.SmallArtery,
                    ShapeDef.Capsule(new Vector3(0.012f, shinLen * 0.5f, -0.020f), 0.007f, shinLen * 0.7f, default)),
                Org("BasilicL", Bone.UpperArmL, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(-0.030f, upperArmLen * 0.5f, -0.008f), 0.008f, upperArmLen * 0.7f, default)),
                Org("BasilicR", Bone.UpperArmR, OrganType.Vein,
                    ShapeDef.Capsule(new Vector3(0.030f, upperArmLen * 0.5f, -0.008f), 0.008f, upperArmLen * 0.7f, default)),
                Org("RadialL", Bone.ForearmL, OrganType.SmallArtery,
                    ShapeDef.Capsule(new Vector3(-0.014f, foreLen * 0.6f, 0.012f), 0.006f, foreLen * 0.6f, default)),
                Org("RadialR", Bone.ForearmR, OrganType.SmallArtery,
                    ShapeDef.Capsule(new Vector3(0.014f, foreLen * 0.6f, 0.012f), 0.006f, foreLen * 0.6f, default)),
                Org("UlnarL", Bone.ForearmL, OrganType.SmallArtery,
                    ShapeDef.Capsule(new Vector3(-0.014f, foreLen * 0.6f, -0.012f), 0.006f, foreLen * 0.6f, default)),
                Org("UlnarR", Bone.ForearmR, OrganType.SmallArtery,
                    ShapeDef.Capsule(new Vector3(0.014f, foreLen * 0.6f, -0.012f), 0.006f, foreLen * 0.6f, default))
            };
        }

        /// <summary>
        /// Builds one hit-volume entry from its parts. damageScale is passed straight through, so
        /// the per-limb scaling lives entirely in the calls above.
        /// </summary>
        private static HitVolumeDef Vol(string n, Bone b, RegionType r, float scale, ShapeDef s) =>
            new HitVolumeDef { name = n, bone = b, region = r, damageScale = scale, shape = s };

        /// <summary>
        /// Builds an organ-volume entry. It has no damage scale or region, so what a hit on it does
        /// comes from the OrganProfile that Organ finds for its type.
        /// </summary>
        private static OrganVolumeDef Org(string n, Bone b, OrganType o, ShapeDef s) =>
            new OrganVolumeDef { name = n, bone = b, organ = o, shape = s };
    }
}
