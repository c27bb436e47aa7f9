namespace AlsaTo.Net
{
    /// <summary>What a refused message was refused for. Indexes CheatMonitor's counters (1..8); None is 0.</summary>
    public enum CheatKind : byte
    {
        /// <summary>
        /// The values are array indexes, so a kind added after Throw needs CheatMonitor's Kinds
        /// raised.
        /// </summary>
        None = 0,
        Reach,
        Speed,
        SustainedSpeed,
        Bounds,
        Flood,
        Malformed,
        Timestamp,
        /// <summary>A throw released too fast, or a flight that broke ballistics.</summary>
        Throw,
    }
}
