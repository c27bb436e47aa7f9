using System;
using AlsaTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// A severance: which bone was cut, where along it (t from the bone's root joint to
    /// its end) and the cut plane's normal in the bone's local frame. Carrying this — not
    /// world-space plane data — lets every peer rebuild an identical truncated chain.
    /// Directions and ratios are quantized to bytes for the network.
    /// </summary>
    public struct LimbCut : INetworkSerializable, IEquatable<LimbCut>
    {
        /// <summary>Bone+1; 0 means "no cut".</summary>
        public byte boneCode;
        /// <summary>t × 250 (0 = cut at the parent joint, 250 = at the end).</summary>
        public byte t;
        /// <summary>Cut-plane normal × 127 in bone-local space.</summary>
        public sbyte nx, ny, nz;
        public const byte HangingFlag = 1;
        /// <summary>Bit 0: the part still hangs from the body instead of falling free.</summary>
        public byte flags;

        public bool IsCut => boneCode != 0;
        /// <summary>
        /// Meaningful only when IsCut.
        /// </summary>
        public Bone Bone => (Bone)(byte)(boneCode - 1);
        /// <summary>
        /// For example, t = 125 reads as 0.5.
        /// </summary>
        public float T => t / 250f;
        /// <summary>
        /// After quantization the normal may be slightly off unit length.
        /// </summary>
        public Vector3 Normal => new Vector3(nx, ny, nz) / 127f;
        public bool IsHanging => boneCode != 0 && (flags & HangingFlag) != 0;

        /// <summary>
        /// Flags are ignored here, so a cut that only changes its hanging state is the same place.
        /// Equals compares flags too.
        /// </summary>
        public bool SamePlace(in LimbCut o)
            => boneCode == o.boneCode && t == o.t && nx == o.nx && ny == o.ny && nz == o.nz;

        public static LimbCut Make(Bone bone, float t, Vector3 normal, bool hanging = false)
        {
            // A near-zero normal falls back to up instead of normalizing to NaN.
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            return new LimbCut
            {
                boneCode = (byte)((byte)bone + 1),
                t = (byte)Mathf.Clamp(Mathf.RoundToInt(t * 250f), 1, 250),
                nx = (sbyte)Mathf.RoundToInt(normal.x * 127f),
                ny = (sbyte)Mathf.RoundToInt(normal.y * 127f),
                nz = (sbyte)Mathf.RoundToInt(normal.z * 127f),
                flags = hanging ? HangingFlag : (byte)0
            };
        }

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            // Field order is the wire format, so every peer must serialize in this same order.
            s.SerializeValue(ref boneCode);
            s.SerializeValue(ref t);
            s.SerializeValue(ref nx);
            s.SerializeValue(ref ny);
            s.SerializeValue(ref nz);
            s.SerializeValue(ref flags);
        }

        public bool Equals(LimbCut o)
            => boneCode == o.boneCode && t == o.t && nx == o.nx && ny == o.ny && nz == o.nz && flags == o.flags;
        public override bool Equals(object obj) => obj is LimbCut c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(boneCode, t, nx, ny, nz, flags);
    }
}
