/*
 * Drives a lobby avatar from the local headset and controllers, but only while the player is in
 * the lobby without a local network player. Start must run first: it builds the estimator that
 * Show and LateUpdate rely on. Each LateUpdate decides visibility, matches the body type to the
 * account profile, and picks a pose for each hand. It then feeds the estimator, fills a
 * PoseSnapshot, solves the skeleton, applies it to the avatar and sets the finger poses.
 */
using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Phys;

namespace AlsaTo.Player
{
    /// <summary>The avatar standing in the lobby, driven from the real headset
    /// like a fighter. A simplification of PlayerPose: only the estimator,
    /// the solver and the hand poses.</summary>
    [DefaultExecutionOrder(210)]
    public sealed class LobbyBody : MonoBehaviour
    {
        public AvatarView avatar;

        private readonly Skeleton m_Skeleton = new Skeleton();
        private BodyStateEstimator m_Estimator;
        /// <summary>
        /// Starts true so that the Show(false) call in Start passes the no-change check and
        /// actually hides the renderers.
        /// </summary>
        private bool m_Shown = true;
        private bool m_HasType;
        private BodyType m_Type;

        private void Start()
        {
            // Disabling the component also stops LateUpdate, so no later code has to check for a
            // missing avatar or estimator.
            if (DedicatedServer.Active || avatar == null) { enabled = false; return; }
            m_Estimator = new BodyStateEstimator(GameConfig.Instance.avatar);
            avatar.SetOwnerView(true, false);
            Show(false);
        }

        private void Show(bool on)
        {
            if (m_Shown == on) return;
            m_Shown = on;
            // The renderers are switched off rather than the GameObject being deactivated;
            // inactive children are included so none stay visible.
            foreach (var r in avatar.GetComponentsInChildren<Renderer>(true))
                r.forceRenderingOff = !on;
            // Clears estimator state left over from before the avatar was hidden.
            if (on) m_Estimator.Reset();
        }

        private void LateUpdate()
        {
            var rig = LocalPlayerRig.Instance;
            bool show = (rig != null && rig.IsValid && LobbyRoom.InLobby && NetworkPlayer.Local == null);
            Show(show);
            if (!show) return;

            var accounts = AccountService.Instance;
            // A missing account service, a missing profile, or any body value other than "female"
            // gives Male.
            var body = accounts != null && accounts.Profile != null && accounts.Profile.body == "female"
                ? BodyType.Female : BodyType.Male;
            // m_HasType forces the first visible frame to apply a body type, whatever m_Type's
            // default value is.
            if (!m_HasType || body != m_Type)
            {
                m_HasType = true;
                m_Type = body;
                avatar.SetBodyType(body);
                avatar.SetOwnerView(true, false);
            }

            float dt = Time.deltaTime;
            rig.GetHead(out Vector3 headPos, out Quaternion headRot, out _);
            var lp = HandPose(rig, Hand.Left, headPos, headRot, out bool leftTracked,
                out bool holdingL, out var heldL);
            var rp = HandPose(rig, Hand.Right, headPos, headRot, out bool rightTracked,
                out bool holdingR, out var heldR);
            m_Estimator.Update(dt, headPos, headRot, lp.position, leftTracked, rp.position, rightTracked, rig.FloorY);
            var snap = new PoseSnapshot
            {
                headPos = headPos, headRot = headRot,
                leftPos = lp.position, leftRot = lp.rotation,
                rightPos = rp.position, rightRot = rp.rotation
            };
            // Runs after the tracked head and hand poses are set, so the estimator only adds its
            // own fields on top of them.
            m_Estimator.WriteTo(ref snap);
            BodySolver.Solve(in snap, GameConfig.Instance.avatar, m_Skeleton);
            avatar.Apply(m_Skeleton);
            rig.GetFingerInput(Hand.Left, out float leftGrip, out float leftTrigger);
            rig.GetFingerInput(Hand.Right, out float rightGrip, out float rightTrigger);
            avatar.SetHandPose(Hand.Left, leftGrip, leftTrigger, holdingL, heldL);
            avatar.SetHandPose(Hand.Right, rightGrip, rightTrigger, holdingR, heldR);
        }

        /// <summary>The hand's pose and whether it holds something: a held prop,
        /// the rig's own grip, or a grip pose from the physical hands.</summary>
        private Pose HandPose(LocalPlayerRig rig, Hand hand, Vector3 headPos, Quaternion headRot,
            out bool tracked, out bool holding, out Transform held)
        {
            rig.GetHand(hand, out Vector3 pos, out Quaternion rot, out tracked);
            // With no active XR device, hands count as tracked, so they follow the rig's hand pose
            // instead of the rest pose.
            if (!UnityEngine.XR.XRSettings.isDeviceActive) tracked = true;
            holding = false;
            held = null;
            // An untracked hand hangs at a rest pose derived from the head and never counts as
            // holding.
            if (!tracked) return new Pose(m_Estimator.RestHandPosition(hand == Hand.Left, headPos, headRot),
                m_Estimator.RestHandRotation());
            var prop = PhysProp.HeldBy(hand, out bool physical);
            if (prop != null)
            {
                holding = true;
                held = prop.transform;
                // A non-physical prop may supply its own hand pose; otherwise
                // the hand stays on the controller.
                if (!physical && prop.TryGetHandPose(hand, out var pose)) return pose;
                return new Pose(pos, rot);
            }
            // The checks run in order: a held prop first, then the rig's own hold, then a
            // PhysHands grip pose (which leaves holding false), and finally the plain controller
            // pose.
            if (rig.HandHolding(hand))
            {
                holding = true;
                return new Pose(pos, rot);
            }
            var hands = PhysHands.Instance;
            if (hands != null && hands.TryGetPose(hand, out var grip)) return grip;
            return new Pose(pos, rot);
        }
    }
}
