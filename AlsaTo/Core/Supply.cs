namespace AlsaTo.Core
{
    /// <summary>A first-aid item held in a hand.</summary>
    public enum Supply : byte
    {
        /// <summary>
        /// First, so the default value 0 means an empty hand.
        /// </summary>
        None,
        Bandage,
        Tourniquet,
    }
}
