using UnityEngine;

namespace AlsaTo.Integrity
{
    /// <summary>
    /// The seat side of Easy Anti-Cheat's session protection. Its native client
    /// is not part of this build, so a session is never protected and shards
    /// see this seat as unprotected (their EacMode decides what that means).
    /// </summary>
    public static class EacClient
    {
        static bool s_Begun;

        /// <summary>Starts protection once per run.</summary>
        public static void Begin()
        {
            // Later calls do nothing, so the message is logged once per run.
            if (s_Begun) return;
            s_Begun = true;
            Debug.Log("[AlsaTo] Easy Anti-Cheat not available: this build has no EAC client");
        }
    }
}
