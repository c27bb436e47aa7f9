namespace AlsaTo.Feedback
{
    // what an impact sounds like; the first kinds follow ImpactAudio's clip folders one for one
    public enum ImpactSound
    {
        /// <summary>
        /// Values double as indices into ImpactAudio's clip and folder arrays, so the order must
        /// not change.
        /// </summary>
        Clash, Flesh, Blunt, Block, Parry, Environment, Wood, Squelch, Slice, Swing,
        Draw, Sheath, Stab, Bone, Gush, Gurgle, Guts, Bandage, Thud,
        Crack, Drop, Fall, Grab,
        // a body hitting the ground; it has no clip of its own
        Knockdown,
    }
}
