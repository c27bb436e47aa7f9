using System;
using AlsaTo.Core;

namespace AlsaTo.Combat
{
    /// <summary>
    /// Which bone chain a bone belongs to and its order along it (root → end).
    /// </summary>
    public static class LimbChains
    {
        /// <summary>
        /// Each row's index is its LimbChain value. Rows run root to end, which Order relies on.
        /// </summary>
        static readonly Bone[][] s_Chains =
        {
            new[] { Bone.UpperArmL, Bone.ForearmL, Bone.HandL },
            new[] { Bone.UpperArmR, Bone.ForearmR, Bone.HandR },
            new[] { Bone.ThighL, Bone.ShinL, Bone.FootL },
            new[] { Bone.ThighR, Bone.ShinR, Bone.FootR },
            new[] { Bone.Neck, Bone.Head }
        };

        /// <summary>
        /// c must be a real chain. None is not an index into s_Chains.
        /// </summary>
        public static Bone[] Bones(LimbChain c) => s_Chains[(byte)c];

        /// <summary>The chain the bone belongs to, or None.</summary>
        public static LimbChain ChainOf(Bone b)
        {
            // Linear scan. A bone listed in no row yields None.
            for (int i = 0; i < s_Chains.Length; i++)
                if (Array.IndexOf(s_Chains[i], b) >= 0)
                    return (LimbChain)i;
            return LimbChain.None;
        }

        /// <summary>Position along the bone's chain, root 0 ... end last; -1 for non-limb bones.</summary>
        public static int Order(Bone b)
        {
            var c = ChainOf(b);
            return c == LimbChain.None ? -1 : Array.IndexOf(s_Chains[(byte)c], b);
        }

        /// <summary>
        /// Any hand other than Left maps to the right arm.
        /// </summary>
        public static LimbChain ArmOf(Hand h) => h == Hand.Left ? LimbChain.LeftArm : LimbChain.RightArm;
    }
}
