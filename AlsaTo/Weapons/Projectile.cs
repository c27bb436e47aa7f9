/*
 * Keeps a networked arrow or bolt's transform in step with its server-written State on each
 * client. On spawn it joins the static All list, subscribes to State changes, records the current
 * phase and, if the local player fired it, removes the matching locally predicted copy before
 * placing it. A later phase change re-places it at once and plays an impact sound, and LateUpdate
 * re-places it every frame. Placement either replays the ballistic curve from launch time, uses a
 * fixed world pose, or follows a transform resolved from the target's network id.
 */
using System.Collections.Generic;
using AlsaTo.Feedback;
using AlsaTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// One networked arrow or bolt. The server owns State; clients place the visuals. Flying shots
    /// are replayed from their launch time: the shooter's own at the current network time, everyone
    /// else's at the render time. Stuck shots follow the world, a body bone or a shield.
    /// </summary>
    public sealed class Projectile : NetworkBehaviour
    {
        public static readonly List<Projectile> All = new List<Projectile>();

        [Tooltip("Tip offset (m) of the visual along +Z (the pivot is the tip).")]
        public float length = 0.72f;

        public bool IsBolt;

        public readonly NetworkVariable<ProjectileState> State = new NetworkVariable<ProjectileState>();

        /// <summary>
        /// Last phase acted on; 255 matches none of the phase constants. OnStateChanged reacts only
        /// when the phase differs from this.
        /// </summary>
        byte m_SeenPhase = 255;

        public override void OnNetworkSpawn()
        {
            All.Add(this);
            State.OnValueChanged += OnStateChanged;

            var s = State.Value;
            // Taking the spawn phase here means a projectile that spawns already stuck plays no
            // impact sound for a phase it arrived in.
            m_SeenPhase = s.phase;

            var local = NetworkPlayer.Local;
            if (local != null && s.shooterObjectId == local.NetworkObjectId)
            {
                // The server's copy now exists, so the shooter's predicted one is destroyed and
                // only one shot is drawn.
                PredictedProjectile.Claim(s.shooterObjectId, s.shotId);
            }

            Place();
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            State.OnValueChanged -= OnStateChanged;
        }

        void OnStateChanged(ProjectileState prev, ProjectileState cur)
        {
            if (cur.phase == m_SeenPhase)
            {
                return;
            }
            m_SeenPhase = cur.phase;

            // A dedicated server renders nothing, so it only tracks the phase and skips placement
            // and sound.
            if (DedicatedServer.Active)
            {
                return;
            }

            Place();
            var at = transform.position;
            // Only world and shield hits make a sound here; a body hit plays none.
            if (cur.phase == ProjectileState.InWorld)
            {
                ImpactAudio.Play(ImpactSound.Wood, at, 0.5f);
            }
            else if (cur.phase == ProjectileState.InShield)
            {
                ImpactAudio.Play(ImpactSound.Wood, at, 0.9f);
            }
        }

        // Moving with bodies and shields: place at the final Update of the frame, never a frame
        // behind.
        void LateUpdate()
        {
            if (!IsSpawned || DedicatedServer.Active)
            {
                return;
            }
            Place();
        }

        void Place()
        {
            var s = State.Value;
            switch (s.phase)
            {
                case ProjectileState.Flying:
                {
                    var local = NetworkPlayer.Local;
                    double now = local != null && s.shooterObjectId == local.NetworkObjectId
                        ? NetClock.Now : NetClock.RenderTime;
                    // Clamped at zero so a clock reading earlier than launch holds the shot at its
                    // origin instead of running the curve backwards.
                    float t = Mathf.Max(0f, (float)(now - s.launchTime));
                    var at = Ballistics.Position(s.origin, s.velocity, t);
                    var v = Ballistics.Velocity(s.velocity, t);
                    transform.SetPositionAndRotation(at,
                        Quaternion.LookRotation(v.sqrMagnitude > 0.0001f ? v : Vector3.forward));
                    break;
                }
                case ProjectileState.InWorld:
                    transform.SetPositionAndRotation(s.stuckPos, s.stuckRot);
                    break;
                // InBody and InShield, where stuckPos and stuckRot are local to the anchor. With
                // no anchor the transform stays where it last was.
                default:
                {
                    var anchor = ResolveAnchor(in s);
                    if (anchor != null)
                    {
                        transform.SetPositionAndRotation(
                            anchor.TransformPoint(s.stuckPos), anchor.rotation * s.stuckRot);
                    }
                    break;
                }
            }
        }

        Transform ResolveAnchor(in ProjectileState s)
        {
            if (NetworkManager == null || NetworkManager.SpawnManager == null)
            {
                return null;
            }
            // A target id not currently spawned on this machine yields no anchor.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(s.target, out var target)
                || target == null)
            {
                return null;
            }
            // A shield anchors to the target's root transform; a body anchors to the avatar bone
            // indexed by s.bone.
            if (s.phase == ProjectileState.InShield)
            {
                return target.transform;
            }
            var player = target.GetComponent<NetworkPlayer>();
            return player != null && player.avatar != null ? player.avatar.DisplayBone(s.bone) : null;
        }
    }
}
