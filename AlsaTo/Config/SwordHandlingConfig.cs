/*
 * Collects the settings for how a held weapon follows the player's hand and reacts to contact:
 * grip orientation, PD gains and limits, two-handed support, disarming and grabbing, rigidbody
 * tuning, separation recovery, flesh and lodging physics, swept blade collision, haptics and sound
 * thresholds. GripRotation is the only logic. It composes three Euler rotations into a
 * grip-pose-relative orientation. Everything else is serialized data that other systems read.
 */
using UnityEngine;

namespace AlsaTo.Config
{
    [CreateAssetMenu(menuName = "AlsaTo/Sword Handling Config", fileName = "SwordHandlingConfig")]
    public sealed class SwordHandlingConfig : ScriptableObject
    {
        [Header("Grip")]
        public GripMode gripMode;
        [Tooltip("Blade pitch (deg) above the grip pose's forward axis. The OpenXR grip pose forward axis already runs through the tube of the curled fingers (like a hilt), so 0 is a natural hammer grip with the flat facing the palm.")]
        public float bladeTiltUp;
        [Tooltip("Blade yaw (deg) around the controller's up axis.")]
        public float bladeYaw;
        [Tooltip("Blade roll (deg) around its own axis.")]
        public float bladeRoll;
        /// <summary>
        /// Grip-pose-relative rotation of the sword: blade tilt and yaw, then the fixed hilt alignment, then the roll
        /// around the blade's own axis.
        /// </summary>
        public Quaternion GripRotation()
        {
            // The product applies right to left. The roll turns the sword about its own Y blade
            // axis first. The fixed (0, 90, 90) rotation then carries local +Y onto the grip
            // pose's forward +Z, the +X edge onto +Y and the flat normal onto +X. Finally tilt and
            // yaw act in grip-pose space. The tilt is negated because a positive X Euler angle
            // pitches forward vectors downward, so positive bladeTiltUp raises the blade.
            return Quaternion.Euler(-bladeTiltUp, bladeYaw, 0f)
                * Quaternion.Euler(0f, 90f, 90f)
                * Quaternion.Euler(0f, bladeRoll, 0f);
        }
        [Tooltip("Grip centre offset in controller grip-pose space.")]
        public Vector3 gripPositionOffset = new Vector3(0f, 0f, 0f);

        [Header("Position PD (stable PD, mass-normalised)")]
        [Tooltip("Natural frequency (Hz). Higher = stiffer, more responsive.")]
        public float positionFrequency = 14f;
        [Tooltip("Damping ratio. 1 = critically damped.")]
        public float positionDamping = 1f;
        [Tooltip("Maximum force (N) the hand can apply to the sword. Limits how hard a block can be pushed through.")]
        public float maxForce = 450f;
        public bool gravityCompensation = true;

        [Header("Rotation PD")]
        public float rotationFrequency = 14f;
        public float rotationDamping = 1f;
        [Tooltip("Maximum torque (N m) the wrist can apply.")]
        public float maxTorque = 60f;

        [Header("Two hands on one weapon")]
        [Tooltip("A second hand closing on a held melee weapon (hilt, haft or blade) steadies and levers it.")]
        public bool twoHanded = true;
        [Tooltip("Extra pushing force of the second hand, as a fraction of maxForce.")]
        public float supportForce = 0.75f;
        [Tooltip("Force (N) the second hand can put on the weapon across its length: its torque is this times the distance between the hands.")]
        public float supportLeverForce = 320f;
        [Tooltip("Hands closer together than this (m) along the weapon do not steer it.")]
        public float supportMinSeparation = 0.07f;
        [Tooltip("Seconds for the second hand to take up its share after closing (no snap).")]
        public float supportBlendTime = 0.12f;
        [Tooltip("The second hand lets go if it strays further than this (m) from where it holds the weapon.")]
        public float supportBreakDistance = 0.3f;

        [Header("Hands")]
        [Tooltip("Fingers close until they touch what the hand holds (and cannot close through the world) instead of playing a fixed grip.")]
        public bool fingerPhysics = true;
        [Tooltip("A confirmed hit doing at least this much damage to a hand or forearm knocks the weapon out of that hand (local player).")]
        public float disarmDamage = 9;
        [Tooltip("Seconds before a hand that was disarmed can grip again.")]
        public float disarmRegripDelay = 0.45f;
        [Tooltip("Severed limbs, gibs and corpses can be picked up, dragged and thrown with an empty hand.")]
        public bool grabGore = true;
        [Tooltip("Reach (m) of an empty hand closing on a piece.")]
        public float grabRadius = 0.1f;

        [Header("Rigidbody")]
        public float maxAngularVelocity = 60f;
        public int solverIterations = 12;
        public int solverVelocityIterations = 4;
        public float linearDamping = 0.05f;
        public float angularDamping = 0.05f;
        [Tooltip("Cap (m/s) on how fast PhysX may push an overlapping blade out (keeps binds against kinematic proxies from popping).")]
        public float maxDepenetrationVelocity = 1.5f;

        [Header("Separation safety")]
        [Tooltip("If the sword is further than this (m) from the hand for breakTime, it is snapped back to the hand.")]
        public float breakDistance = 0.6f;
        public float breakTime = 0.4f;
        [Tooltip("Show a ghost of the real controller when the sword grip lags by more than this (m).")]
        public float ghostShowDistance = 0.06f;

        [Header("Contact response")]
        [Tooltip("Fraction of PD strength while the blade is cutting through a body (local feel only).")]
        [Range(0f, 1f)] public float bodyContactStrength = 0.55f;
        public float bodyContactDuration = 0.08f;
        [Tooltip("Fraction of PD strength while stunned by a parry.")]
        [Range(0f, 1f)] public float parryStunStrength = 0.25f;
        [Tooltip("Impulse (N s) applied to a parried sword along the clash normal.")]
        public float parryImpulse = 2.5f;

        [Header("Flesh: bodies are solid to weak blows, cut by strong ones")]
        [Tooltip("Owner-side procedural flesh physics: blunt contacts stop on the body surface, edge/point blows above the region's threshold cut in against its resistance, and a blade that runs out of momentum inside the body lodges there.")]
        public bool fleshPhysics = true;
        [Tooltip("How far (m) a blunt contact may press into the hit volume (soft tissue give; lets the server register the touch).")]
        public float bodySoftDepth = 0.012f;
        [Range(0f, 1.5f)] public float bluntFriction = 0.45f;
        [Tooltip("Scale on the region resistance (J per cm = 100 N): 1 makes the local cut depth match the server's energy depth.")]
        public float cutResistanceScale = 1f;
        [Tooltip("Resistance multiplier reached at the region's maximum depth (bone, spine).")]
        public float cutDepthStiffening = 2.5f;
        [Tooltip("Force (N) holding a cutting blade in its own plane (it cannot move sideways through flesh).")]
        public float planeHoldForce = 1800f;
        [Tooltip("Torque (N m) resisting twisting a blade out of its cut.")]
        public float twistHoldTorque = 45f;

        [Header("Lodging: blades stuck in a wound")]
        public bool enableLodging = true;
        [Tooltip("A cut deeper than this (m) whose blade stops inside the body lodges there.")]
        public float lodgeMinDepth = 0.025f;
        [Tooltip("The cut has stalled when the blade's speed into the wound drops below this (m/s).")]
        public float lodgeStallSpeed = 0.4f;
        [Tooltip("Static friction (N) gripping a lodged blade; it holds the sword's weight when let go.")]
        public float lodgeStaticFriction = 140f;
        [Tooltip("Extra viscous resistance (N per m/s) to drawing a lodged blade out or along its length.")]
        public float lodgeSlideDamping = 260f;
        [Tooltip("Torque (N m) holding a lodged blade's angle in the wound (levering it).")]
        public float lodgeHoldTorque = 30f;
        [Tooltip("How far (deg) a stabbed blade can pivot about the wound.")]
        public float lodgeMaxAngle = 9f;
        [Tooltip("Yank: the hand pulling this far (m) from the stuck hilt rips the blade out of the wound.")]
        public float lodgeYankDistance = 0.30f;
        [Tooltip("The blade comes free when pulled back out to within this distance (m) of the entry wound.")]
        public float lodgeExitDepth = 0.004f;
        [Tooltip("Safety: a held lodge never lasts longer than this (s).")]
        public float lodgeMaxDuration = 10f;
        [Tooltip("A blade let go of stays stuck this long (s) before falling out.")]
        public float unheldLodgeDuration = 25f;
        [Tooltip("A blade that stopped in bone (a skull, the ribs, the bone of a limb) is gripped this many times harder than one in flesh.")]
        public float boneGrip = 2.4f;
        [Tooltip("Levering and twisting a blade stuck in bone works it loose: fraction of the extra grip lost per second of full wrist effort.")]
        public float boneWrenchRate = 0.9f;
        [Tooltip("How much of its speed a blade that lands flat (or too slow to cut) bounces back with.")]
        [Range(0f, 0.8f)] public float flatBounce = 0.3f;
        [Tooltip("Locomotion speed scale while someone's blade is stuck in you.")]
        [Range(0f, 1f)] public float impaledMoveScale = 0.4f;

        [Header("Pulling a stuck blade out of yourself")]
        [Tooltip("The player a blade is stuck in can grab it and pull it out, then hold it this long (s) before it drops.")]
        public float pulledOutHoldTime = 3f;
        [Tooltip("The server accepts a pull when the hand is within this distance (m) of the weapon.")]
        public float pullReach = 0.5f;

        [Header("Blade vs blade swept collision (anti tunnelling)")]
        [Tooltip("Physics collision radius of the blade (m). Larger than the visual thickness so binds stay stable.")]
        public float bladeCollisionRadius = 0.012f;
        [Tooltip("Swept blade-vs-blade check every physics step: catches fast blades crossing between steps.")]
        public bool sweptBladeGuard = true;
        [Tooltip("Restitution of the guard's corrective bounce.")]
        [Range(0f, 1f)] public float guardBounce = 0.2f;

        [Header("Haptics (amplitude 0..1, duration s)")]
        public Vector2 clashHaptic = new Vector2(0.6f, 0.06f);
        public Vector2 bodyContactHaptic = new Vector2(0.45f, 0.05f);
        public Vector2 confirmedHitHaptic = new Vector2(0.8f, 0.08f);
        public Vector2 takenHitHaptic = new Vector2(1f, 0.15f);
        public Vector2 parryHaptic = new Vector2(1f, 0.2f);

        [Header("Weapon sounds")]
        [Tooltip("Blade tip speed (m/s) at which a swing whooshes.")]
        public float swingSoundSpeed = 6.5f;
        [Tooltip("The tip has to slow below this (m/s) before the next whoosh.")]
        public float swingSoundRearmSpeed = 3.5f;
        [Tooltip("Collision impulse (N s) that maps to full clash haptic/sound intensity.")]
        public float clashFullImpulse = 3f;
        /// <summary>
        /// Impulses from 0.15 up to 3 N s give partial intensity, and anything at or above 3 N s
        /// gives full intensity.
        /// </summary>
        [Tooltip("Collision impulses below this produce no feedback (resting contact).")]
        public float clashMinImpulse = 0.15f;
    }
}
