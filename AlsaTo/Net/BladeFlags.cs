namespace AlsaTo.Net
{
    /// <summary>A blade sample's state. Travels as a byte.</summary>
    [System.Flags]
    public enum BladeFlags : byte
    {
        Held = 1 << 0,
        /// <summary>With Held: the left hand holds it, else the right.</summary>
        HeldLeft = 1 << 1,
        /// <summary>The holding hand's tracking is trusted.</summary>
        Trusted = 1 << 2,
        Holstered = 1 << 3,
        Thrown = 1 << 4,
        /// <summary>The blade jumped: no sweep across this sample.</summary>
        Teleported = 1 << 5,
        Lodged = 1 << 6,
        /// <summary>
        /// Bit 7 is the top bit of the byte, so any further flag needs a wider underlying type.
        /// </summary>
        Ripped = 1 << 7,
    }
}
