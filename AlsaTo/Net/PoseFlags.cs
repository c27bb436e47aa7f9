namespace AlsaTo.Net
{
    /// <summary>A pose snapshot's hand state. Travels as a byte.</summary>
    [System.Flags]
    public enum PoseFlags : byte
    {
        /// <summary>
        /// Each hand state takes two adjacent bits, left first, then right.
        /// </summary>
        LeftTracked = 1 << 0,
        RightTracked = 1 << 1,
        LeftTrusted = 1 << 2,
        RightTrusted = 1 << 3,
        /// <summary>The hand holds something.</summary>
        LeftHolding = 1 << 4,
        RightHolding = 1 << 5,
    }
}
