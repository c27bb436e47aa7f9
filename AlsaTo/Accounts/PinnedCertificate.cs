using System.Security.Cryptography;
using UnityEngine.Networking;

namespace AlsaTo.Accounts
{
    /// <summary>
    /// Accepts a server certificate only when the SHA-256 of its DER
    /// encoding matches the pin. With no pin configured, every certificate
    /// is refused.
    /// </summary>
    public sealed class PinnedCertificate : CertificateHandler
    {
        readonly string m_Pin;

        public PinnedCertificate(string sha256Hex)
        {
            // Normalized once here so every comparison uses the same form.
            m_Pin = Normalize(sha256Hex);
        }

        /// <summary>
        /// Accepts "aa:bb:..." or a bare hex digest, upper or lower case.
        /// </summary>
        public static string Normalize(string pin)
        {
            // For example, "AB:cd 01" becomes "abcd01".
            return (pin ?? "").Replace(":", "").Replace(" ", "").Trim().ToLowerInvariant();
        }

        protected override bool ValidateCertificate(byte[] certificateData)
        {
            // An empty pin refuses every certificate, so no HTTPS request gets through without
            // one.
            if (certificateData == null || string.IsNullOrEmpty(m_Pin)) return false;
            using (var sha = SHA256.Create())
                return JoinTicket.Hex(sha.ComputeHash(certificateData)) == m_Pin;
        }
    }
}
