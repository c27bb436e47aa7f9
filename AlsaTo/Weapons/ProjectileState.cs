/*
 * Holds one projectile's replicated state and writes it to the network stream. Launch data and
 * phase are always sent; the target, bone and stuck pose are written only once the phase is no
 * longer Flying.
 */
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// The replicated state of one projectile: how it was launched and, once it stops, what it is
    /// stuck in and where. Flying shots send only the launch.
    /// </summary>
    public struct ProjectileState : INetworkSerializable, System.IEquatable<ProjectileState>
    {
        /// <summary>
        /// Values of phase; Projectile.Place handles InWorld directly and anchors every other
        /// non-flying phase to a target.
        /// </summary>
        public const byte Flying = 0;
        public const byte InWorld = 1;
        public const byte InBody = 2;
        public const byte InShield = 3;

        public Vector3 origin;
        public Vector3 velocity;
        /// <summary>
        /// Network-clock time the flight curve is measured from; Projectile subtracts it from
        /// NetClock.Now or RenderTime.
        /// </summary>
        public double launchTime;
        public ulong shooterObjectId;
        public ushort shotId;
        public byte phase;
        public ulong target;
        public byte bone;
        public Vector3 stuckPos;
        public Quaternion stuckRot;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref origin);
            s.SerializeValue(ref velocity);
            s.SerializeValue(ref launchTime);
            s.SerializeValue(ref shooterObjectId);
            s.SerializeValue(ref shotId);
            s.SerializeValue(ref phase);
            // While flying, the stuck fields are neither written nor read, so a reader keeps
            // whatever values its struct already held.
            if (phase == Flying)
            {
                return;
            }
            s.SerializeValue(ref target);
            s.SerializeValue(ref bone);
            s.SerializeValue(ref stuckPos);
            s.SerializeValue(ref stuckRot);
        }

        /// <summary>
        /// Value equality over every field, including the stuck fields that are not sent while
        /// flying.
        /// </summary>
        public bool Equals(ProjectileState o) =>
            origin == o.origin && velocity == o.velocity && launchTime.Equals(o.launchTime)
            && shooterObjectId == o.shooterObjectId && shotId == o.shotId && phase == o.phase
            && target == o.target && bone == o.bone && stuckPos == o.stuckPos && stuckRot == o.stuckRot;
    }
}
