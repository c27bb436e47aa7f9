using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Config
{
    /// <summary>
    /// Avatar body data, human bone lengths, rest-pose targets and the hand/pelvis estimation
    /// tunables. One file drives the owner-side estimator, the remote reconstruct path and the
    /// blade reconstruction.
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Avatar Config", fileName = "AvatarConfig")]
    public sealed class AvatarConfig : ScriptableObject
    {
        [Header("Head & neck (HMD local space)")]
        [Tooltip("Head sphere centre relative to the HMD (eye centre).")]
        public Vector3 eyeToHeadCenter = new(0f, -0.06f, -0.07f);
        [Tooltip("Top of the neck (skull base) relative to the HMD.")]
        public Vector3 eyeToNeckTop = new(0f, -0.12f, -0.09f);
        public float neckLength = 0.10f;

        [Header("Torso")]
        [Tooltip("Neck base to pelvis centre (m) when standing upright.")]
        public float spineLength = 0.545f;
        [Tooltip("Fraction the spine may stretch when the player is taller than the avatar.")]
        [Range(0f, 0.5f)] public float spineMaxStretch = 0.15f;
        [Tooltip("Chest bone position along pelvis -> neck base.")]
        [Range(0f, 1f)] public float chestFraction = 0.6f;
        public float shoulderHalfWidth = 0.18f;
        public float shoulderDrop = 0.05f;
        public float hipHalfWidth = 0.09f;
        public float hipDrop = 0.07f;

        [Header("Arms")]
        public float upperArmLength = 0.268f;
        public float forearmLength = 0.25f;
        [Tooltip("Wrist position relative to the right controller grip pose (x is mirrored for the left hand). " +
                 "OpenXR grip space: +Z runs through the fist toward the thumb, +X is the back of the right hand, +Y points back toward the user.")]
        public Vector3 wristOffset = new(0.030f, 0.0326f, -0.0483f);
        [Tooltip("How far (deg) a held grip lies across the palm instead of square to the forearm. A relaxed hand " +
                 "holds a hilt (and a controller) slanted: pommel toward the heel of the hand, blade leaning forward. " +
                 "The hand model is bound to the controller at this angle, so a natural guard shows a straight wrist.")]
        public float handGripTilt = 25f;
        [Tooltip("Elbow pole direction in chest space for the right arm (x mirrored for the left arm).")]
        public Vector3 elbowHint = new(0.6f, -1f, -0.5f);

        /// <summary>Total leg length, thigh plus shin.</summary>
        public float LegReach => thighLength + shinLength;

        /// <summary>Natural guard: straight wrist — the relaxed hand grip, pitched forward by the elbow couple like any sword grip.</summary>
        public Quaternion GripRest => Quaternion.AngleAxis(-handGripTilt, Vector3.right);
        /// <summary>
        /// HangingGrip is GripRest mirrored about X. With the default 25°, GripRest is -25° and
        /// HangingGrip is +25°.
        /// </summary>
        public Quaternion HangingGrip => Quaternion.AngleAxis(handGripTilt, Vector3.right);

        /// <summary>
        /// An arm's natural hold on a sword: the blade points along the grip (the hilt points back at the
        /// shoulder) and the elbow stays underneath. A relaxed hand holds the hilt slanted across the palm
        /// (pommel toward the heel, blade leaning forward — the same angle a Quest paddle sits at because that
        /// is how a hand naturally closes); the hand model is bound to the controller at that angle, so a
        /// relaxed grip shows a straight wrist. The slant stops a sword on the forearm from gimbal-
        /// flipping: square across the wrist, any sword held along the forearm axis sits on the
        /// singularity and mirrors between participants at small rotations.
        /// </summary>
        public static Quaternion NaturalGrip(Vector3 blade, Vector3 towardElbow)
        {
            // Nearly parallel blade and elbow vectors leave LookRotation without a usable up
            // direction, so the fixed offset pushes the up hint off the blade axis. The 1e-6 limit
            // is on the squared cross product, which for unit vectors is about 0.06° apart.
            if (Vector3.Cross(blade, towardElbow).sqrMagnitude < 1e-6f) towardElbow += new Vector3(0.1f, 0.2f, -0.3f);
            // The blade becomes forward (+Z), and +Y is turned as close to the elbow side as it
            // can get while staying square to the blade.
            return Quaternion.LookRotation(blade, towardElbow);
        }

        /// <summary>
        /// Hands and feet use fixed lengths that no field can change. Any bone not listed falls
        /// back to 0.2 m.
        /// </summary>
        public float BoneLength(Bone b) => b switch
        {
            Bone.UpperArmL or Bone.UpperArmR => upperArmLength,
            Bone.ForearmL or Bone.ForearmR => forearmLength,
            Bone.ThighL or Bone.ThighR => thighLength,
            Bone.ShinL or Bone.ShinR => shinLength,
            Bone.Neck => neckLength,
            Bone.HandL or Bone.HandR => 0.10f,
            Bone.FootL or Bone.FootR => 0.20f,
            _ => 0.2f,
        };

        [Header("Legs")]
        public float thighLength = 0.418f;
        public float shinLength = 0.412f;
        /// <summary>
        /// Ankle height, thigh, shin and hipDrop add up to the standing pelvis height: 0.075 +
        /// 0.418 + 0.412 + 0.07 = 0.975 m.
        /// </summary>
        [Tooltip("Ankle height above the floor.")]
        public float ankleHeight = 0.075f;
        [Tooltip("Lateral distance of each foot from the pelvis centre.")]
        public float footSpread = 0.11f;

        /// <summary>Pelvis height above the floor when standing with soles planted.</summary>
        public float StandingPelvisHeight => ankleHeight + LegReach + hipDrop;

        [Header("Owner body estimation")]
        [Tooltip("Head may turn this far (deg) from the torso before the torso is dragged along.")]
        public float torsoYawDeadZone = 35f;
        /// <summary>
        /// At 2.5 /s about e^-2.5 ≈ 8% of the yaw offset is left after one second.
        /// </summary>
        [Tooltip("Exponential rate (1/s) at which the torso realigns with the head inside the dead zone.")]
        public float torsoYawFollowRate = 2.5f;
        [Tooltip("How much the average hand direction pulls torso yaw (0..1).")]
        [Range(0f, 1f)] public float handYawInfluence = 0.3f;
        /// <summary>
        /// A rate of 10 /s gives a time constant of 0.1 s.
        /// </summary>
        [Tooltip("Exponential rate (1/s) at which the pelvis follows under the neck.")]
        public float pelvisFollowRate = 10f;
        [Tooltip("Lowest pelvis height above floor (deep crouch).")]
        public float minPelvisHeight = 0.35f;
        public float stepThreshold = 0.22f;
        public float stepAngleThreshold = 50f;
        public float stepDuration = 0.22f;
        public float stepHeight = 0.08f;
        [Tooltip("Feet snap instead of stepping beyond this error (m), e.g. after teleport/respawn.")]
        public float footSnapDistance = 1f;

        /// <summary>
        /// A lost hand reaches its rest pose 0.5 + 0.6 = 1.1 s after tracking drops.
        /// </summary>
        [Header("Tracking loss")]
        [Tooltip("A lost hand holds its last head-relative pose for this long (s).")]
        public float lostHoldTime = 0.5f;
        [Tooltip("Then blends to the rest pose over this long (s).")]
        public float lostBlendTime = 0.6f;
        [Tooltip("A regained hand blends back to its tracked pose over this long (s); the hand is untrusted for combat meanwhile.")]
        public float regainBlendTime = 0.2f;
        [Tooltip("Rest pose for a lost right hand in torso-yaw space relative to the neck base (x mirrored for left).")]
        public Vector3 restHandOffset = new(0.22f, -0.55f, 0.05f);
    }

}
