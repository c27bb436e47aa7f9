namespace AlsaTo.Core
{
    /// <summary>Why a life ended. Travels as a byte.</summary>
    public enum DeathCause : byte
    {
        /// <summary>
        /// These values travel as bytes, so reordering or inserting a member changes what existing
        /// numbers mean; None is 0, the default of an unset value.
        /// </summary>
        None,
        HealthDepleted,
        BloodLoss,
        /// <summary>A lethal organ wound.</summary>
        InstantKill,
        Decapitated,
        Bisected,
        /// <summary>A kill asked for by a debug or test command.</summary>
        Debug,
    }
}
