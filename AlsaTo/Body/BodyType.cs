namespace AlsaTo.Body
{
    /// <summary>Which character body a fighter wears; indexes <see cref="Mannequin.characters"/> (male, female).</summary>
    public enum BodyType
    {
        /// <summary>
        /// The values index the per-character arrays, so the order here must match them.
        /// </summary>
        Male = 0,
        Female
    }
}
