/*
 * Checks a kill context against an ordered series of conditions, deciding whether a death earns
 * its killer a reward and naming the first condition that fails.
 */
namespace AlsaTo.Net
{
    /// <summary>Whether a death earns its killer a reward, and if not, why.</summary>
    public static class KillRewardRules
    {
        public static bool Eligible(in KillContext k, out string reason)
        {
            reason = null;
            // Only the first failing check sets reason, so a bot that kills a player who is not
            // signed in is refused as a training-dummy kill.
            if (!k.hasKiller)
                reason = "no killer (died without an opponent's wound)";
            else if (k.alreadyRewarded)
                reason = "this death was already rewarded";
            else if (k.killerObjectId == k.victimObjectId)
                reason = "self-kill";
            else if (k.killerIsBot)
                reason = "killed by a training dummy";
            else if (k.victimIsBot)
                reason = "training dummies give no coins";
            else if (!k.killerVerified || !k.victimVerified)
                reason = "both players must be signed in";
            else if (string.IsNullOrEmpty(k.killerAccount) || k.killerAccount == k.victimAccount)
                reason = "same account";
            else if (k.sinceLastWound > k.creditWindow)
                reason = "last wound too long ago";
            // Reason stays null on success, so a null reason always means eligible.
            return reason == null;
        }
    }
}
