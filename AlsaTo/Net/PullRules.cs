namespace AlsaTo.Net
{
    /// <summary>The pure allow/deny for taking a thing back out of someone.</summary>
    public static class PullRules
    {
        /// <param name="handDistance">how far from the weapon the grabbing hand is</param>
        /// <param name="reach">how far the hand may be from the weapon</param>
        public static bool Allowed(bool hasVictim, bool stuckInVictim,
                                   bool victimAlive, bool handUsable,
                                   bool ownWeapon, bool alreadyPulled,
                                   bool meleeWeapon,
                                   float handDistance, float reach,
                                   out string reason)
        {
            // The checks run in order and only the first one that fails gives the reason.
            reason = null;
            if (!hasVictim)
                reason = "no such player";
            else if (ownWeapon)
                reason = "your own weapon (just grab it)";
            else if (!meleeWeapon)
                // Only melee weapons can be pulled out.
                reason = "not a blade";
            else if (alreadyPulled)
                reason = "already being pulled out";
            else if (!victimAlive)
                reason = "dead";
            else if (!stuckInVictim)
                reason = "it is not stuck in you";
            else if (!handUsable)
                reason = "that hand is gone";
            else if (handDistance > reach)
                reason = $"hand not on the weapon ({handDistance:F2} m)";
            // True only when no check set a reason.
            return reason == null;
        }
    }
}
