namespace AlsaTo.Net
{
    /// <summary>What else a <see cref="HitReport"/> says. Travels as a byte.</summary>
    [System.Flags]
    public enum HitFlags : byte
    {
        /// <summary>
        /// Each flag is one bit and seven are used, so any combination fits the byte.
        /// </summary>
        None = 0,
        /// <summary>The severed part still hangs from the body.</summary>
        Hanging = 1 << 0,
        Bisected = 1 << 1,
        Unarmed = 1 << 2,
        Pommel = 1 << 3,
        /// <summary>Both hands on the weapon.</summary>
        Gripped = 1 << 4,
        HalfSword = 1 << 5,
        /// <summary>A hanging part was torn free.</summary>
        TornOff = 1 << 6,
    }
}
