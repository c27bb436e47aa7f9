namespace AlsaTo.Net
{
    /// <summary>CheatMonitor's decision about one refusal. The default value means: nothing to do.</summary>
    public struct CheatVerdict
    {
        /// <summary>
        /// Stays None in a default verdict, which Refused returns when anti-cheat is off or the
        /// kind is None.
        /// </summary>
        public CheatKind kind;
        /// <summary>The score over the window, this refusal counted.</summary>
        public float score;
        public string detail;
        /// <summary>Write the player down (and tell the account server).</summary>
        public bool flag;
        /// <summary>Remove the player from the room.</summary>
        public bool kick;
    }
}
