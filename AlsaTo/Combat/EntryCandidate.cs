namespace AlsaTo.Combat
{
    /// <summary>The best entry of a blade into one volume over a substep.</summary>
    public struct EntryCandidate
    {
        /// <summary>
        /// Index of the volume entered.
        /// </summary>
        public int volume;
        /// <summary>
        /// The contact point of that entry.
        /// </summary>
        public ContactInfo contact;
        /// <summary>How much the entry would hurt; the highest becomes the primary contact.</summary>
        public float score;
        /// <summary>The volume lies on a limb chain.</summary>
        public bool severable;
    }
}
