namespace AlsaTo.Body
{
    /// <summary>What a vessel or passage on a stump's cut face is.</summary>
    public enum StumpPart
    {
        /// <summary>
        /// Members take their numbers from their order, so reordering changes any stored value.
        /// </summary>
        Artery,
        Vein,
        Nerve,
        Windpipe,
        Gullet,
        SpinalCord
    }
}
