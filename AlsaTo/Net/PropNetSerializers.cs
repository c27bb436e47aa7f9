/*
 * Three network-serializable structs carry prop state: timestamped motion samples, a resting pose,
 * and who holds the prop with which hands. PropSample blends between two samples through LerpTo,
 * while PropRest and PropHold offer field-by-field equality. PropHold writes fewer fields when
 * nobody holds the prop.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Net
{
    // ---------------- PropSample — timed sample for prop interpolation ----------------
    public struct PropSample : INetworkSerializable, ITimedSample<PropSample>
    {
        public double time;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;

        public double Time => time;

        public PropSample LerpTo(in PropSample b, float t)
        {
            var r = this;
            // Time and position are unclamped, so t above 1 extrapolates: times 1.0 and 2.0 at t =
            // 1.5 give 2.5.
            r.time = time + (b.time - time) * t;
            r.position = Vector3.LerpUnclamped(position, b.position, t);
            // Rotation may overshoot by at most a quarter past b (t capped at 1.25) and never
            // turns back past this sample.
            r.rotation = Quaternion.SlerpUnclamped(rotation, b.rotation, Mathf.Clamp(t, 0f, 1.25f));
            // Velocity is clamped to the range between the two samples and is never extrapolated.
            r.velocity = Vector3.Lerp(velocity, b.velocity, Mathf.Clamp01(t));
            return r;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            // Reading and writing share this field order, so reordering breaks the wire format.
            s.SerializeValue(ref time);
            s.SerializeValue(ref position);
            s.SerializeValue(ref rotation);
            s.SerializeValue(ref velocity);
        }

        /// <summary>
        /// Explicit interface member that forwards to the public LerpTo.
        /// </summary>
        PropSample ITimedSample<PropSample>.LerpTo(in PropSample other, float t) => LerpTo(in other, t);
    }

    // ---------------- PropRest — resting pose + settled flag ----------------
    public struct PropRest : INetworkSerializable, IEquatable<PropRest>
    {
        public Vector3 position;
        public Quaternion rotation;
        public bool resting;
        public ushort seq;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref position);
            s.SerializeValue(ref rotation);
            s.SerializeValue(ref resting);
            s.SerializeValue(ref seq);
        }

        /// <summary>
        /// Exact comparison with no tolerance; a different seq alone makes two poses unequal.
        /// </summary>
        public bool Equals(PropRest o) =>
            position == o.position && rotation == o.rotation && resting == o.resting && seq == o.seq;
    }

    // ---------------- PropHold — hold state ----------------
    // Hand poses are only written while something holds the prop (holder nonzero); the support
    // hand's pose is only written when a second hand holds it as well.
    public struct PropHold : INetworkSerializable, IEquatable<PropHold>
    {
        public ulong holder;      // 0 = free
        public byte hand;
        public byte supportHand;  // 0 = one hand
        public Vector3 handPos;
        public Vector3 supportPos;
        public Quaternion handRot;
        public Quaternion supportRot;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref holder);
            s.SerializeValue(ref hand);
            s.SerializeValue(ref supportHand);
            // When reading, this test uses the holder just read, so skipped fields keep whatever
            // the struct already held.
            if (holder == 0) return;
            s.SerializeValue(ref handPos);
            s.SerializeValue(ref handRot);
            if (supportHand == 0) return;
            s.SerializeValue(ref supportPos);
            s.SerializeValue(ref supportRot);
        }

        /// <summary>
        /// Pose fields are compared even when they were never serialized.
        /// </summary>
        public bool Equals(PropHold o) =>
            holder == o.holder && hand == o.hand && supportHand == o.supportHand &&
            handPos == o.handPos && handRot == o.handRot &&
            supportPos == o.supportPos && supportRot == o.supportRot;
    }
}
