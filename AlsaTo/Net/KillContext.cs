namespace AlsaTo.Net
{
    /// <summary>What the shard knows about one death when it decides on a reward.</summary>
    public struct KillContext
    {
        /// <summary>
        /// A plain value type: copies are independent, and a default one has no killer, zero ids
        /// and null accounts.
        /// </summary>
        public bool hasKiller;
        public ulong killerObjectId;
        public ulong victimObjectId;
        public bool killerIsBot;
        public bool victimIsBot;
        public bool killerVerified;
        public bool victimVerified;
        public string killerAccount;
        public string victimAccount;
        /// <summary>Seconds from the killer's last wound to the death.</summary>
        public float sinceLastWound;
        public float creditWindow;
        public bool alreadyRewarded;
    }
}
