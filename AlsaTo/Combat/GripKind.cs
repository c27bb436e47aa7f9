namespace AlsaTo.Combat
{
    /// <summary>How the owner held a weapon when it struck.</summary>
    public enum GripKind : byte
    {
        /// <summary>
        /// OneHand is 0: the default value, and the value None shares.
        /// </summary>
        OneHand,
        TwoHand,
        /// <summary>The free hand on the blade.</summary>
        HalfSword,
        /// <summary>No second hand on the weapon: the same as OneHand.</summary>
        None = OneHand,
    }
}
