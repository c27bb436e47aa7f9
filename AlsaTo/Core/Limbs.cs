/*
 * Maps arm and leg bones, and hands, to limb indices 0 to 3, with Count one past the last. Any
 * other bone, or a hand neither Left nor Right, yields -1, which must be checked before it is used
 * as an index.
 */
namespace AlsaTo.Core
{
    /// <summary>A limb: maps a bone to a limb index.</summary>
    public static class Limbs
    {
        public const int ArmL = 0, ArmR = 1, LegL = 2, LegR = 3, Count = 4;

        public static int Of(Bone b)
        {
            switch (b)
            {
                case Bone.UpperArmL: case Bone.ForearmL: case Bone.HandL:   return ArmL;
                case Bone.UpperArmR: case Bone.ForearmR: case Bone.HandR:   return ArmR;
                case Bone.ThighL: case Bone.ShinL: case Bone.FootL:         return LegL;
                case Bone.ThighR: case Bone.ShinR: case Bone.FootR:         return LegR;
                default: return -1;
            }
        }

        public static int OfArm(Hand h) => h == Hand.Left ? ArmL : h == Hand.Right ? ArmR : -1;
    }
}
