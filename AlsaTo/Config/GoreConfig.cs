/*
 * Holds the gore layer's tuning as a Unity asset made from the AlsaTo menu; other code reads its
 * public fields, and its one method turns a wound's bleed kind into a blood colour. The fields are
 * grouped by header: spray, vessel colours, airway blood, entrails, sparks, body wounds, blade
 * blood, pools and stains, soaking, open wounds, drips and footprints, gibs, ragdolls and severed
 * pieces. Many values are Vector2 pairs whose two components are the ends of a range, in the order
 * each tooltip states, and some of those pairs run from large to small.
 */
using UnityEngine;
using AlsaTo.Core;

namespace AlsaTo.Config
{
    /// <summary>
    /// Every number of the injury/gore layer: what blood looks like, how loud a wound bleeds,
    /// how long the world remembers it, and how many gibs a strike may throw. Reduce the
    /// budgets here if a headset runs short of particles.
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Gore Config", fileName = "GoreConfig")]
    public sealed class GoreConfig : ScriptableObject
    {
        /// <summary>Colour of blood from a wound of the given kind.</summary>
        public Color BloodColor(BleedKind kind)
        {
            // Arterial and Venous each get their own colour field; every other BleedKind value
            // falls through to the generic bloodColor, so a new kind needs a branch here before it
            // can look different.
            if (kind == BleedKind.Arterial) return arterialColor;
            if (kind == BleedKind.Venous) return venousColor;
            return bloodColor;
        }

        /// <summary>
        /// Nothing in this class reads the switch, and BloodColor answers the same whether it is on
        /// or off.
        /// </summary>
        public bool enableGore = true;

        /// <summary>
        /// Colours are RGBA from 0 to 1, and bloodColor is the fallback that BloodColor returns for
        /// kinds that are neither arterial nor venous.
        /// </summary>
        [Header("Blood")]
        public Color bloodColor = new Color(0.36f, 0.01f, 0.01f, 0.95f);
        public Color fleshColor = new Color(0.55f, 0.08f, 0.07f, 1f);
        public Color boneColor = new Color(0.86f, 0.83f, 0.76f, 1f);

        /// <summary>
        /// At 2.4 droplets per point, a 20-point hit means 48 droplets and a hit of about 46 points
        /// reaches 110, the value of spurtMax.
        /// </summary>
        [Tooltip("Droplets per point of damage in the impact spurt.")]
        public float spurtPerDamage = 2.4f;
        public int spurtMax = 110;
        [Tooltip("Scale on how fast the drops of a spurt leave the wound (how far they reach: walls, the attacker).")]
        public float spurtSpeedScale = 1.3f;
        [Tooltip("Heavy drops in a full gout (a limb off, an artery opened, a body cut through): they land as large splats.")]
        public int goutDrops = 16;
        /// <summary>
        /// For example, a wound bleeding 2 HP/s at 18 particles per HP/s asks for 36 stream
        /// particles a second.
        /// </summary>
        [Tooltip("Stream particles per second per HP/s of wound bleed.")]
        public float streamPerBleed = 18f;
        [Tooltip("Particles per second pouring from a fresh stump.")]
        public float stumpStreamRate = 100f;
        [Tooltip("Max simultaneous wound streams per body.")]
        public int maxStreamsPerBody = 12;

        /// <summary>
        /// The pair is a width range from 4 to 11 mm.
        /// </summary>
        [Tooltip("Width of a drop of blood in flight (m). Drops are beads of a few millimetres: any larger and a spray reads as dark discs hanging in the air.")]
        public Vector2 dropSize = new Vector2(0.004f, 0.011f);
        [Tooltip("Mist particles for a full-strength spray.")]
        public int mistParticles = 70;
        /// <summary>
        /// 105 beats per minute is one pulse about every 0.57 s, and the 165 of shockHeartRate
        /// shortens that to about 0.36 s.
        /// </summary>
        [Tooltip("Heartbeat of arterial streams (beats per minute).")]
        public float heartRate = 105f;

        [Header("Vessels: what a wound's blood looks like")]
        [Tooltip("Oxygenated blood from an artery or the heart: brighter.")]
        public Color arterialColor = new Color(0.50f, 0.016f, 0.012f, 0.95f);
        [Tooltip("Blood from a vein, the liver, spleen or a kidney: darker.")]
        public Color venousColor = new Color(0.21f, 0.004f, 0.01f, 0.97f);
        [Tooltip("Heartbeat (beats per minute) of a body that has nearly bled out; arterial jets speed up toward it as they weaken.")]
        public float shockHeartRate = 165f;
        [Tooltip("Skin tint of a body that has lost most of its blood.")]
        public Color pallor = new Color(0.8f, 0.85f, 0.87f, 1f);
        /// <summary>
        /// The pair runs downward: x is where the tint begins and y is where it is complete, so at
        /// 0.65 health there is no tint, at 0.15 or less the skin is fully pale, and 0.40 is
        /// midway.
        /// </summary>
        [Tooltip("Health fraction at which pallor starts, and at which it is complete.")]
        public Vector2 pallorHealth = new Vector2(0.65f, 0.15f);

        [Header("Blood in the airway (lung, windpipe and stomach wounds)")]
        [Tooltip("How many times the victim coughs blood up, and the seconds between coughs.")]
        public int coughs = 4;
        /// <summary>
        /// Four coughs have three gaps of 1.4 to 3.2 s between them, so a full bout spans roughly
        /// 4.2 to 9.6 s.
        /// </summary>
        public Vector2 coughInterval = new Vector2(1.4f, 3.2f);
        [Tooltip("Blood beaten to a pink froth with air (lung wounds).")]
        public Color frothColor = new Color(0.66f, 0.20f, 0.19f, 0.85f);

        [Header("Evisceration: a deep cut across the belly lets loops of gut out")]
        public bool entrails = true;
        /// <summary>
        /// This depth is in centimetres, while the loop radius and lengths around it are in metres.
        /// </summary>
        [Tooltip("An edge cut into the abdomen at least this deep (cm) that reached the gut opens the belly.")]
        public float eviscerateDepthCm = 4.5f;
        [Tooltip("Loops of intestine hanging out of one wound (more for deeper, longer cuts).")]
        public int maxEntrailLoops = 6;
        public float entrailRadius = 0.0125f;
        /// <summary>
        /// The pair holds the shortest and the longest loop, 13 to 62 cm, once fully out.
        /// </summary>
        [Tooltip("Length (m) of a loop once it has slid all the way out.")]
        public Vector2 entrailLength = new Vector2(0.13f, 0.62f);
        [Tooltip("Seconds for a loop to slide out to its full length.")]
        public float entrailSpillTime = 4f;
        [Tooltip("Bodies (living or dead) that can trail entrails at once; the oldest is removed beyond this.")]
        public int maxEntrailBodies = 4;

        [Header("Sparks (steel on steel, steel on stone)")]
        [Tooltip("Sparks for a full-strength clash.")]
        public int sparksPerClash = 22;
        [Tooltip("A blade dragged along steel or stone faster than this (m/s) scrapes and throws sparks.")]
        public float scrapeMinSpeed = 1.2f;

        [Header("Wounds on bodies")]
        [Tooltip("Open gash half-width (m) per cm of wound depth, and its cap.")]
        public float gashWidthPerCm = 0.0012f;
        public float maxGashWidth = 0.014f;
        [Tooltip("Blood smear around a wound (m beyond its lips).")]
        public float smearWidth = 0.022f;
        [Tooltip("Bleeding (HP/s) above which blood runs down from the wound.")]
        public float streakMinBleed = 0.25f;
        /// <summary>
        /// Range of streak lengths in metres, 8 to 30 cm; streakMinBleed and dripMinBleed further
        /// down are separate fields that happen to share 0.25.
        /// </summary>
        public Vector2 streakLength = new Vector2(0.08f, 0.30f);

        [Header("Blood on blades")]
        [Tooltip("Seconds for blade blood to dry dark.")]
        public float bladeDryTime = 45f;
        [Tooltip("Seconds for blade blood to wear off completely.")]
        public float bladeFadeTime = 240f;
        [Tooltip("Tip speed (m/s) above which wet blood flies off the blade.")]
        public float castOffSpeed = 3.5f;

        [Header("Pools and stains")]
        [Tooltip("Blood marks kept in the world (a standalone headset keeps at most 250).")]
        public int maxPools = 400;
        /// <summary>
        /// Lifetime is in seconds and poolSize is a range in metres, 4 to 16 cm.
        /// </summary>
        public float poolLifetime = 240f;
        public Vector2 poolSize = new Vector2(0.04f, 0.16f);
        public int maxStainsPerBody = 96;

        [Header("Blood soaking into clothing round a wound")]
        public bool soakClothing = true;
        /// <summary>
        /// The two soak pairs are ordered from opposite ends: soakRadius runs from scratch to heavy
        /// bleeder, while soakTime runs from heavy bleeder to slow one, so the first time goes with
        /// the second radius.
        /// </summary>
        [Tooltip("Radius (m) of the soaked patch: for a scratch, and the most a heavy bleeder reaches.")]
        public Vector2 soakRadius = new Vector2(0.035f, 0.13f);
        [Tooltip("Seconds for the patch to spread to its full size: a heavy bleeder, a slow one.")]
        public Vector2 soakTime = new Vector2(7f, 26f);

        [Tooltip("Drops landing faster than this (m/s) leave directional splats instead of round pools.")]
        public float splatMinSpeed = 2.2f;
        /// <summary>
        /// The spines reach about three times the core, so marks from the fastest drop can span
        /// about half a metre.
        /// </summary>
        [Tooltip("Size (m) of a splat's core, slow drop to fast drop; its spines and satellites reach about three times as far.")]
        public Vector2 splatSize = new Vector2(0.05f, 0.17f);
        /// <summary>
        /// wallDripChance is a probability from 0 to 1; at 14 s per metre, a 0.5 m run takes 7 s
        /// and a 0.12 m run under 2 s.
        /// </summary>
        [Tooltip("Chance that a splat on a wall or pillar gathers into a run, how far it runs (m) and how slowly (s per metre).")]
        public float wallDripChance = 0.45f;
        public Vector2 dripLength = new Vector2(0.12f, 0.50f);
        public float dripSecondsPerMetre = 14f;
        /// <summary>
        /// With a 25 s delay and 70 s of drying, ground blood is fully dry 95 s after landing, well
        /// inside the 240 s poolLifetime.
        /// </summary>
        [Tooltip("Seconds before blood on the ground starts to dry, and how long drying takes (it darkens and goes matt, thin edges first).")]
        public float bloodDryDelay = 25f;
        public float bloodDryTime = 70f;

        [Header("Open wounds")]
        [Tooltip("A cut or stab at least openWoundDepthCm deep goes through the skin: a real hole, with the bones and organs under it showing.")]
        public bool openWounds = true;
        /// <summary>
        /// The 2 cm threshold sits just above the 1.8 cm gibWoundDepthCm, so a cut between the two
        /// depths can tear a gib without opening a hole.
        /// </summary>
        public float openWoundDepthCm = 2f;

        [Header("Blood left in the world by the living")]
        [Tooltip("A body bleeding faster than this (HP/s) drips: a trail behind it when it moves, a pool growing under it when it stands.")]
        public float dripMinBleed = 0.25f;
        /// <summary>
        /// The pair is heavy first, light second: 0.2 s is five drops a second, and 1.3 s is about
        /// one drop every 1.3 s.
        /// </summary>
        [Tooltip("Seconds between drops at heavy and at light bleeding.")]
        public Vector2 dripInterval = new Vector2(0.20f, 1.3f);
        [Tooltip("Feet that come down in blood leave prints.")]
        public bool footprints = true;
        [Tooltip("How much of the blood on a sole is left for the next step, and below what it stops marking.")]
        [Range(0.3f, 0.95f)] public float footprintFade = 0.82f;
        public float footprintMin = 0.10f;
        /// <summary>
        /// The pool spreads to 1.5 m across over 26 s.
        /// </summary>
        [Tooltip("Diameter (m) of the pool spreading under a dead body, and how long it takes.")]
        public float deathPoolSize = 1.5f;
        public float deathPoolSpreadTime = 26f;

        [Header("Gibs (modeled meat, bone shards, skin flaps, tendons)")]
        public int maxGibs = 80;
        [Tooltip("Seconds a gib lies around before shrinking away.")]
        public float gibLifetime = 90f;
        [Tooltip("Scale on how hard gibs are thrown.")]
        public float gibSpeed = 1f;
        [Tooltip("Drops per second trailing a flying gib.")]
        public float gibTrailRate = 30f;
        /// <summary>
        /// The tooltip asks for both conditions together: at least 18 damage and at least 1.8 cm of
        /// depth.
        /// </summary>
        [Tooltip("A slash doing at least this much damage (and cutting deep enough) tears a gib loose.")]
        public float gibWoundDamage = 18f;
        public float gibWoundDepthCm = 1.8f;

        [Header("Death ragdolls")]
        [Tooltip("Seconds a ragdoll corpse stays before sinking away.")]
        public float corpseLifetime = 75f;
        public int maxCorpses = 10;
        /// <summary>
        /// Setting 0 turns the twitching off.
        /// </summary>
        [Tooltip("Seconds a fresh corpse goes on twitching: jerks of the limbs in bursts that weaken and come further apart (0: it falls and lies still).")]
        public float deathThroes = 7f;
        [Tooltip("How hard a spasm jerks a limb (speed change, m/s).")]
        public float throesStrength = 0.9f;
        [Tooltip("A weapon hitting a corpse faster than this (m/s) opens it: blood, a mark, sometimes a piece torn off.")]
        public float corpseHitSpeed = 2.2f;

        [Header("Blood on whoever did it")]
        [Tooltip("Cutting someone open at close range spatters the attacker: hands, forearms, chest, face.")]
        public bool spatterAttacker = true;
        [Tooltip("How near (m) the attacker's body has to be to the wound to be spattered.")]
        public float spatterReach = 1.5f;
        /// <summary>
        /// The 70 kg is split over the ragdoll's parts; armMass, legMass and headMass below are
        /// separate fields in this asset and do not derive from it.
        /// </summary>
        [Tooltip("Total ragdoll mass (kg), split over the body parts.")]
        public float corpseMass = 70f;
        /// <summary>
        /// A scale of 1 is the impact's own momentum, so 1.6 adds 60%, and maxCorpseSpeed still
        /// limits any part to 9 m/s.
        /// </summary>
        [Tooltip("Scale on the killing blow's impulse (game feel; 1 = the impact's momentum).")]
        public float killImpulseScale = 1.6f;
        [Tooltip("Cap on any ragdoll part's starting speed (m/s).")]
        public float maxCorpseSpeed = 9f;

        [Header("Severed pieces")]
        public float pieceLifetime = 150f;
        public int maxPieces = 20;
        public float armMass = 2.5f;
        public float legMass = 6f;
        public float headMass = 4.5f;
    }
}
