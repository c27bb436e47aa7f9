namespace AlsaTo.Net
{
    /// <summary>Which loadout item a spawned weapon is. Travels as a byte.</summary>
    public enum LoadoutSlot : byte
    {
        /// <summary>
        /// Cast to byte for an item's Slot value and written into its object name.
        /// </summary>
        Primary,
        Secondary,
    }
}
