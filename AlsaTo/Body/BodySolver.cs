using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>A bone's pose relative to its parent.</summary>
    public struct BonePose
    {
        public Vector3 position;
        public Quaternion rotation;
        public BonePose(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    /// <summary>Local pose for every game bone (Bone enum order).</summary>
    public sealed class Skeleton
    {
        /// <summary>
        /// One entry per game bone, indexed by (int)Bone; Bone.Count fixes the length.
        /// </summary>
        public readonly BonePose[] bones = new BonePose[(int)Bone.Count];

        /// <summary>
        /// Returns a reference into the array, so assigning through the indexer writes the stored
        /// pose rather than a copy.
        /// </summary>
        public ref BonePose this[Bone b] => ref bones[(int)b];

        public void CopyFrom(Skeleton other)
        {
            // BonePose is a struct, so this copies every pose by value and later changes to other
            // do not reach this skeleton.
            System.Array.Copy(other.bones, bones, bones.Length);
        }
    }

    /// <summary>
    /// Pure solver: pose snapshot (tracking + body state) -> local bone pose per bone.
    /// Shared by the local body driver and remote players so one human reads identically
    /// on every headset. No Unity components, GameObjects, or rendering.
    /// </summary>
    public static class BodySolver
    {
        /// <summary>
        /// Writes pelvis, chest, neck, head and the three bones of each arm and leg. All positions
        /// and rotations are in the snapshot's own space. Only the torso yaw is read from the body
        /// state; the chest's lean comes from the pelvis-to-neck line.
        /// </summary>
        public static void Solve(in PoseSnapshot s, AvatarConfig cfg, Skeleton outSkel)
        {
            Quaternion headRot = s.headRot;
            Vector3 eye = s.headPos;
            Quaternion torsoRot = Quaternion.Euler(0f, s.torsoYaw, 0f);
            Vector3 fwd = torsoRot * Vector3.forward;

            Vector3 head = eye + headRot * cfg.eyeToHeadCenter;
            Vector3 neckTop = eye + headRot * cfg.eyeToNeckTop;
            Vector3 neckBase = NeckBase(neckTop, cfg);

            Vector3 pelvis = s.pelvisPos;
            Vector3 chestAxis = neckBase - pelvis;
            // Pelvis and neck base at the same point would give a zero axis, which Normalize
            // cannot turn into a direction, so the chest stands upright instead.
            if (chestAxis.sqrMagnitude < 1e-6f)
            {
                chestAxis = Vector3.up;
            }
            chestAxis.Normalize();

            Quaternion chestRotP = AxisRotation(chestAxis, fwd);
            // The pelvis leans half as far as the chest: a chest tipped 30° forward gives a pelvis
            // tipped about 15°.
            Quaternion pelvisRot = AxisRotation(Vector3.Slerp(Vector3.up, chestAxis, 0.5f), fwd);

            outSkel[Bone.Pelvis]   = new BonePose(pelvis, pelvisRot);
            outSkel[Bone.Chest]    = new BonePose(Vector3.Lerp(pelvis, neckBase, cfg.chestFraction), chestRotP);
            Vector3 neckDir = neckTop - neckBase;
            // The neck twists with the head's facing. neckDir is zero when neckLength is zero, and
            // then the neck follows the chest axis.
            outSkel[Bone.Neck]     = new BonePose(neckBase, AxisRotation(
                neckDir.sqrMagnitude > 1e-8f ? neckDir.normalized : chestAxis, headRot * Vector3.forward));
            outSkel[Bone.Head]     = new BonePose(head, headRot);

            SolveArm(Hand.Left,  s.leftPos,  s.leftRot,  neckBase, chestRotP, cfg, outSkel);
            SolveArm(Hand.Right, s.rightPos, s.rightRot, neckBase, chestRotP, cfg, outSkel);

            SolveLeg(Hand.Left,  s.leftFoot,  pelvis, pelvisRot, torsoRot, fwd, cfg, outSkel);
            SolveLeg(Hand.Right, s.rightFoot, pelvis, pelvisRot, torsoRot, fwd, cfg, outSkel);
        }

        /// <summary>Shoulders sit under the back of the neck.</summary>
        public static Vector3 NeckBase(Vector3 neckTop, AvatarConfig cfg)
        {
            // Always straight down in world space, whatever the head's tilt: a neck top at y 1.60
            // with neckLength 0.10 gives a base at y 1.50.
            return neckTop - Vector3.up * cfg.neckLength;
        }

        /// <summary>Neck base straight from the eye position and head rotation.</summary>
        public static Vector3 NeckBaseFromHead(Vector3 eye, Quaternion headRot, AvatarConfig cfg)
        {
            return NeckBase(eye + headRot * cfg.eyeToNeckTop, cfg);
        }

        /// <summary>The wrist point under the controller, mirrored for the left hand.</summary>
        public static Vector3 WristFromController(Hand hand, Vector3 pos, Quaternion rot,
                                                  AvatarConfig cfg)
        {
            Vector3 offset = cfg.wristOffset;
            if (hand == Hand.Left)
            {
                // The offset is set up for the right hand. The left hand mirrors it in x, so an x
                // of 0.02 becomes -0.02.
                offset.x = -offset.x;
            }
            return pos + rot * offset;
        }

        /// <summary>Shoulder, elbow and wrist from the controller, bent toward the elbow hint.</summary>
        static void SolveArm(Hand hand, Vector3 ctrlPos, Quaternion ctrlRot,
                             Vector3 neckBase, Quaternion chestRot, AvatarConfig cfg, Skeleton skel)
        {
            // Mirrors the shoulder offset and the elbow hint: -1 for the left side, +1 for the
            // right.
            float side = hand == Hand.Left ? -1f : 1f;
            Vector3 shoulder = neckBase + chestRot * new Vector3(side * cfg.shoulderHalfWidth,
                                                                 -cfg.shoulderDrop, 0f);
            Vector3 wrist = WristFromController(hand, ctrlPos, ctrlRot, cfg);

            Vector3 hint = cfg.elbowHint;
            hint.x *= side;
            Vector3 pole = chestRot * hint;

            Vector3 elbow, hand2;
            TwoBoneIK.Solve(shoulder, wrist, cfg.upperArmLength, cfg.forearmLength, pole,
                            out elbow, out hand2);

            Bone upper = hand == Hand.Left ? Bone.UpperArmL : Bone.UpperArmR;
            Bone fore  = hand == Hand.Left ? Bone.ForearmL : Bone.ForearmR;
            Bone handB = hand == Hand.Left ? Bone.HandL : Bone.HandR;

            // An orthonormal rest frame in chest space. restLocal is unit length (0.36 + 0.64 =
            // 1), and the look vector is unit length and perpendicular to it (-0.288 + 0.288 = 0).
            // restLocal becomes the frame's up, so it is the direction the upper arm's local Y
            // points at rest.
            Vector3 restLocal = new Vector3(0.6f * side, 0f, 0.8f);
            Quaternion restFrame = Quaternion.LookRotation(new Vector3(-0.48f * side, 0.8f, 0.36f), restLocal);

            // In chest space so the swing is measured from restLocal. Elbow and shoulder at the
            // same point fall back to hanging straight down.
            Vector3 upDir = Quaternion.Inverse(chestRot) * (elbow - shoulder);
            if (upDir.sqrMagnitude < 1e-10f)
            {
                upDir = Vector3.down;
            }
            // Swings the rest frame so its up runs from shoulder to elbow, then returns it to
            // world space through the chest rotation.
            skel[upper] = new BonePose(shoulder, chestRot
                * Quaternion.FromToRotation(restLocal, upDir.normalized) * restFrame);

            // The forearm takes the grip's frame, turned so its up runs from elbow to wrist.
            Quaternion gripRot = ctrlRot * cfg.GripRest * s_HandToForearm;
            // When elbow and end point coincide, the fallback equals the grip's up, so the
            // FromToRotation below is the identity and the forearm keeps the grip's frame.
            Vector3 foreDir = hand2 - elbow;
            if (foreDir.sqrMagnitude < 1e-10f)
            {
                foreDir = gripRot * Vector3.up;
            }
            // The shortest turn from the grip's up to the elbow-to-wrist line, which keeps the
            // grip's twist about the forearm.
            skel[fore] = new BonePose(elbow, Quaternion.FromToRotation(
                gripRot * Vector3.up, foreDir.normalized) * gripRot);
            skel[handB] = new BonePose(wrist, ctrlRot);
        }

        /// <summary>Hip, knee and ankle, the knee bent forward; the foot follows the torso yaw.</summary>
        static void SolveLeg(Hand side, Vector3 ankle,
                             Vector3 pelvis, Quaternion pelvisRot, Quaternion yawRot, Vector3 fwd,
                             AvatarConfig cfg, Skeleton skel)
        {
            float sign = side == Hand.Left ? -1f : 1f;
            Vector3 hip = pelvis + pelvisRot * new Vector3(sign * cfg.hipHalfWidth,
                                                           -cfg.hipDrop, 0f);
            // The knee pole is the torso's forward tipped slightly down, so knees always bend
            // forward.
            Vector3 hint = fwd + Vector3.down * 0.1f;

            Vector3 knee, foot;
            TwoBoneIK.Solve(hip, ankle, cfg.thighLength, cfg.shinLength, hint, out knee, out foot);

            Bone thigh = side == Hand.Left ? Bone.ThighL : Bone.ThighR;
            Bone shin  = side == Hand.Left ? Bone.ShinL : Bone.ShinR;
            Bone footB = side == Hand.Left ? Bone.FootL : Bone.FootR;

            skel[thigh] = new BonePose(hip,  AxisRotation(knee - hip, fwd));
            skel[shin]  = new BonePose(knee, AxisRotation(foot - knee, fwd));
            // The foot ignores the leg's direction and only turns with the torso yaw.
            skel[footB] = new BonePose(foot, yawRot);
        }

        /// <summary>Rotation with local Y along yAxis, as close to zHint as possible.</summary>
        public static Quaternion AxisRotation(Vector3 yAxis, Vector3 zHint)
        {
            // Each fallback keeps the result a valid rotation. A zero axis becomes world up. A
            // hint parallel to the axis is replaced by world forward, then by world right. No axis
            // is parallel to both, so z is never zero at the end.
            if (yAxis.sqrMagnitude < 1e-10f)
            {
                yAxis = Vector3.up;
            }
            yAxis.Normalize();
            Vector3 z = Vector3.ProjectOnPlane(zHint, yAxis);
            if (z.sqrMagnitude < 1e-8f)
            {
                z = Vector3.ProjectOnPlane(Vector3.forward, yAxis);
                if (z.sqrMagnitude < 1e-8f)
                {
                    z = Vector3.ProjectOnPlane(Vector3.right, yAxis);
                }
            }
            return Quaternion.LookRotation(z.normalized, yAxis);
        }

        /// <summary>The fixed rotation from the hand's frame to the forearm's (local up
        /// pointing down the hand's y).</summary>
        static readonly Quaternion s_HandToForearm =
            Quaternion.LookRotation(Vector3.forward, Vector3.down);
    }
}
