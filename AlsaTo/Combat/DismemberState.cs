using System;
using AlsaTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Combat
{
    /// <summary>
    /// Five cut points, serialized. Severed pieces are not serialized: they are derived
    /// from this state on every peer.
    /// </summary>
    public struct DismemberState : INetworkSerializable, IEquatable<DismemberState>
    {
        /// <summary>
        /// Each chain holds at most one cut. The field order here matches the serialization order
        /// below.
        /// </summary>
        public LimbCut leftArm, rightArm, leftLeg, rightLeg, neck;

        /// <summary>
        /// Any other value, LimbChain.None included, yields a default LimbCut.
        /// </summary>
        public LimbCut Get(LimbChain chain)
        {
            switch (chain)
            {
                case LimbChain.LeftArm:  return leftArm;
                case LimbChain.RightArm: return rightArm;
                case LimbChain.LeftLeg:  return leftLeg;
                case LimbChain.RightLeg: return rightLeg;
                case LimbChain.Neck:     return neck;
                default:                 return default;
            }
        }

        /// <summary>
        /// Any other value, LimbChain.None included, writes nothing.
        /// </summary>
        public void Set(LimbChain chain, LimbCut v)
        {
            switch (chain)
            {
                case LimbChain.LeftArm:  leftArm = v; break;
                case LimbChain.RightArm: rightArm = v; break;
                case LimbChain.LeftLeg:  leftLeg = v; break;
                case LimbChain.RightLeg: rightLeg = v; break;
                case LimbChain.Neck:     neck = v; break;
            }
        }

        public bool Any => leftArm.IsCut || rightArm.IsCut || leftLeg.IsCut || rightLeg.IsCut || neck.IsCut;

        /// <summary>The bone is gone: its own chain is cut at a bone proximal to it.</summary>
        public bool IsBoneRemoved(Bone b)
        {
            LimbChain c = LimbChains.ChainOf(b);
            if (c == LimbChain.None) return false;
            LimbCut cut = Get(c);
            // The comparison is strict, so the cut bone itself is kept and only bones with a
            // higher Order on that chain are removed.
            return cut.IsCut && LimbChains.Order(b) > LimbChains.Order(cut.Bone);
        }

        /// <summary>
        /// The cut at this bone's own point, if one has been made there.
        /// </summary>
        public bool TryGetCut(Bone b, out LimbCut cut)
        {
            LimbChain c = LimbChains.ChainOf(b);
            cut = c == LimbChain.None ? default : Get(c);
            // A cut elsewhere on the same chain still fills out cut but returns false.
            return cut.IsCut && cut.Bone == b;
        }

        /// <summary>
        /// The main hand is always usable; the offhand only while its arm is uncut.
        /// </summary>
        public bool HandUsable(Hand h) => h == Hand.Main || !Get(LimbChains.ArmOf(h)).IsCut;

        public int LegsLost => (leftLeg.IsCut ? 1 : 0) + (rightLeg.IsCut ? 1 : 0);

        /// <summary>
        /// Merge one resolved cut. Returns true if it changes the state; a cut at an already
        /// removed bone, or no more proximal than the existing cut on the same bone, is ignored.
        ///
        /// hanging records that the piece is still attached to the body. A neck cut is
        /// never hanging.
        /// </summary>
        public bool ApplyCut(Bone b, float t, Vector3 normal, bool hanging = false)
        {
            LimbChain c = LimbChains.ChainOf(b);
            if (c == LimbChain.None || IsBoneRemoved(b)) return false;
            // A neck cut is forced free whatever the caller passed.
            if (c == LimbChain.Neck) hanging = false;
            LimbCut cut = Get(c);
            // A second cut at the same bone only replaces the first when its t is smaller. An
            // equal t is ignored, so reapplying a cut returns false.
            if (cut.IsCut && cut.Bone == b && cut.T <= t) return false;
            Set(c, LimbCut.Make(b, t, normal, hanging));
            return true;
        }

        public bool IsHanging(LimbChain c) => Get(c).IsHanging;

        /// <summary>
        /// Frees a hanging piece from the body. No-op for an already-free or intact limb.
        /// </summary>
        public bool TearOff(LimbChain c)
        {
            LimbCut cut = Get(c);
            if (!cut.IsHanging) return false;
            // Only the hanging bit is cleared. The cut stays, and the state now compares unequal
            // to the hanging one.
            cut.flags = (byte)(cut.flags & ~LimbCut.HangingFlag);
            Set(c, cut);
            return true;
        }

        /// <summary>
        /// Every peer must read and write in this same order, or the fields land in the wrong
        /// limbs.
        /// </summary>
        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            leftArm.NetworkSerialize(s);
            rightArm.NetworkSerialize(s);
            leftLeg.NetworkSerialize(s);
            rightLeg.NetworkSerialize(s);
            neck.NetworkSerialize(s);
        }

        public bool Equals(DismemberState o) =>
            leftArm.Equals(o.leftArm) && rightArm.Equals(o.rightArm) &&
            leftLeg.Equals(o.leftLeg) && rightLeg.Equals(o.rightLeg) && neck.Equals(o.neck);

        public override bool Equals(object obj) => obj is DismemberState o && Equals(o);

        /// <summary>
        /// This combines the same five fields that Equals compares, so equal states hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(leftArm, rightArm, leftLeg, rightLeg, neck);
    }
}
