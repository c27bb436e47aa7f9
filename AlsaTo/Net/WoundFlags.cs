namespace AlsaTo.Net
{
    /// <summary>How a <see cref="FatalWound"/> was dealt. Travels as a byte.</summary>
    [System.Flags]
    public enum WoundFlags : byte
    {
        None = 0,
        /// <summary>By the victim's own hand.</summary>
        Self = 1 << 0,
        Bisected = 1 << 1,
        /// <summary>An arrow or a bolt.</summary>
        Projectile = 1 << 2,
        /// <summary>With Projectile: a crossbow bolt.</summary>
        Bolt = 1 << 3,
        Thrown = 1 << 4,
        Severed = 1 << 5,
        /// <summary>A blade ripped out of the wound.</summary>
        Ripped = 1 << 6,
        /// <summary>
        /// Bit 7 is the top bit of the byte, so no further flag fits.
        /// </summary>
        Unarmed = 1 << 7,
    }
}
