namespace AlsaTo.Core
{
    /// <summary>
    /// The game skeleton's bones, in the order of the corpse layout (parents before children).
    /// Sent as a byte; 255 = none.
    /// </summary>
    public enum Bone : byte
    {
        Pelvis = 0, Chest = 1, Neck = 2, Head = 3,
        UpperArmL = 4, ForearmL = 5, HandL = 6,
        UpperArmR = 7, ForearmR = 8, HandR = 9,
        ThighL = 10, ShinL = 11, FootL = 12,
        ThighR = 13, ShinR = 14, FootR = 15,
        Count = 16
    }

    /// <summary>A hand. None is 0 ("no hand" on the wire); Main is the holding hand whatever its arm.</summary>
    public enum Hand : byte { None = 0, Left = 1, Right = 2, Main = 3 }

    /// <summary>The severable chains: the four limbs (same indices as <see cref="Limbs"/>) and the neck.</summary>
    public enum LimbChain : byte { LeftArm = 0, RightArm = 1, LeftLeg = 2, RightLeg = 3, Neck = 4, None = 255 }

    /// <summary>Body region of a hit volume. Byte on the wire; 255 = none.</summary>
    public enum RegionType : byte { Head = 0, Neck = 1, Torso = 2, Arm = 3, Leg = 4 }

    /// <summary>Organs, in the bit order of the masks in <see cref="Organs"/>. Byte on the wire; 255 = none.</summary>
    public enum OrganType : byte
    {
        Brain = 0, Heart = 1, Lung = 2, Liver = 3, NeckArtery = 4, Stomach = 5, Intestines = 6,
        Kidney = 7, Spleen = 8, Spine = 9, Artery = 10, Trachea = 11, Vein = 12, SmallArtery = 13
    }

    public enum BleedKind : byte { Arterial, Venous, Capillary }

    public enum ShapeKind : byte { Sphere, Capsule, Box }

    /// <summary>How a blade met the body. Byte on the wire; 255 = none.</summary>
    public enum ImpactType : byte { Slash, Thrust, Flat }

    /// <summary>What a held item is. The names are what the backend sees; Prop is 8.</summary>
    public enum ItemKind : byte { Sword, Axe, Mace, Spear, Fist, Bow, Crossbow, Shield, Prop }

    /// <summary>Which build this is: a playtest build uses its own protocol, room and gates.</summary>
    public static class BuildChannel
    {
#if ALSATO_PLAYTEST
        public static bool Playtest => true;
#else
        public static bool Playtest => false;
#endif
    }
}
