namespace AlsaTo.Integrity
{
    /// <summary>
    /// Easy Anti-Cheat on a shard: Off, Optional (verify without turning anyone away), Required (remove an
    /// unverified Windows player), Strict (headsets must attest too).
    /// </summary>
    public enum EacMode : byte { Off, Optional, Required, Strict }
}
