using System;
using System.Collections;
using UnityEngine;

namespace AlsaTo.Integrity
{
    /// <summary>
    /// What a seat tells the account server about itself at sign-in and on every
    /// recheck. The server turns it into a verdict.
    /// </summary>
    [Serializable]
    public sealed class IntegrityReport
    {
        /// <summary>
        /// Signals start as an empty array, not null.
        /// </summary>
        public bool periodic;
        /// <summary>DeviceGuard signals ("speed:timescale", "inject:bepinex", ...).</summary>
        public string[] signals = Array.Empty<string>();
        /// <summary>BuildFingerprint of the game's code, empty when unknown.</summary>
        public string buildHash = "";
        /// <summary>The platform's signed statement about this headset, for the nonce.</summary>
        public string attestation = "";
    }

    /// <summary>
    /// Builds the integrity report and names its signals for players. The device
    /// scan itself is DeviceGuard's; headset attestation needs the platform's
    /// attestation service.
    /// </summary>
    public static class IntegrityChecker
    {
        /// <summary>
        /// The report before any scan: no signals yet, and the hash of the game's
        /// own assembly (a DeviceGuard scan replaces it with the whole build's).
        /// </summary>
        public static IntegrityReport CollectLocal()
        {
            // The hash covers only the file behind this class's assembly until a scan replaces it.
            return new IntegrityReport { buildHash = BuildFingerprint.OfFile(typeof(IntegrityChecker).Assembly.Location) };
        }

        /// <summary>
        /// Whether this device can have its integrity attested by its platform. This
        /// build carries no attestation service, so never.
        /// </summary>
        public static bool AttestationAvailable
        {
            get { return false; }
        }

        /// <summary>
        /// Asks the platform to sign the nonce. Without an attestation service
        /// the report goes without a statement and the server sees it unattested.
        /// </summary>
        public static IEnumerator Attest(string nonce, IntegrityReport report)
        {
            // Any statement already in the report is cleared, so none is sent. The coroutine ends
            // at once without waiting.
            report.attestation = "";
            Debug.Log("[AlsaTo] headset attestation not available on this device");
            yield break;
        }

        /// <summary>A signal or server reason in words a player can act on.</summary>
        public static string Describe(string signal)
        {
            // Both debugger signals read the same. Unknown signals and server reasons come back
            // unchanged, and null comes back null.
            switch (signal)
            {
                case "speed:timescale": return "the game's speed was changed";
                case "speed:clock-drift": return "the clock runs faster than real time";
                case "debug:debugger":
                case "debug:native": return "a debugger is attached";
                case "inject:bepinex": return "BepInEx mod loader";
                case "inject:melonloader": return "MelonLoader mod loader";
                case "inject:harmony": return "a code patching library (Harmony)";
                case "inject:explorer": return "Unity Explorer";
                case "inject:doorstop": return "an injector beside the game (doorstop)";
                case "inject:cheatengine": return "Cheat Engine";
                case "hook:frida": return "Frida hooks";
                case "guard:deep-checks-paused": return "deep checks paused on this device";
                case "guard:error": return "the device check failed to run";
                default: return signal;
            }
        }
    }
}
