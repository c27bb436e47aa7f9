using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace AlsaTo.Accounts
{
    /// <summary>
    /// What the account server vouches for in a match ticket. Short names: the
    /// ticket travels in the connection payload.
    /// </summary>
    [Serializable]
    public sealed class TicketPayload
    {
        /// <summary>
        /// These short names are the JSON keys inside the ticket, so they must match what the
        /// account server writes.
        /// </summary>
        public string acc;
        public string name;
        public string pri;
        public string sec;
        public string[] owned = Array.Empty<string>();
        public string integ;
        public string body;
        public string plat;
        /// <summary>The headset's attestation was verified.</summary>
        public bool att;
        /// <summary>On the playtest list.</summary>
        public bool beta;
        /// <summary>Single use: a shard admits each nonce once.</summary>
        public string nonce;
        /// <summary>Unix seconds after which the ticket is refused.</summary>
        public long exp;
    }

    /// <summary>
    /// Match tickets: base64url(JSON payload) + "." + lower-case hex of
    /// HMAC-SHA256(shard key, the base64url text). The account server signs them
    /// with the key it shares with the shards; a shard checks the signature,
    /// then the expiry, then that the ticket names an account.
    /// </summary>
    public static class JoinTicket
    {
        /// <summary>
        /// Two lower-case digits per byte, e.g. 0x0A gives "0a". A 32-byte HMAC gives 64
        /// characters.
        /// </summary>
        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static bool Verify(string ticket, string key, long nowUnix, out TicketPayload payload, out string why)
        {
            payload = null;
            int dot = ticket != null ? ticket.IndexOf('.') : -1;
            // No dot, or a dot at position 0 (empty payload), is rejected, and so is a missing
            // key. Nothing is hashed in those cases.
            if (dot <= 0 || string.IsNullOrEmpty(key))
            {
                why = "malformed ticket";
                return false;
            }
            string body = ticket.Substring(0, dot);
            byte[] expected;
            // The MAC covers the base64url text as ASCII, not the decoded JSON. The key is taken
            // as UTF-8 bytes.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                expected = Encoding.ASCII.GetBytes(Hex(hmac.ComputeHash(Encoding.ASCII.GetBytes(body))));
            // The signature is lower-cased so upper-case hex also matches. FixedTimeEquals takes
            // the same time wherever the bytes differ, and returns false on a length mismatch.
            byte[] given = Encoding.ASCII.GetBytes(ticket.Substring(dot + 1).ToLowerInvariant());
            if (!CryptographicOperations.FixedTimeEquals(expected, given))
            {
                why = "bad signature (not issued for this server)";
                return false;
            }

            // The payload is decoded only after the signature matches.
            TicketPayload p;
            try
            {
                string b64 = body.Replace('-', '+').Replace('_', '/');
                // This restores base64 padding. A 22-character body gives (4 - 2) % 4 = 2, so two
                // '=' are added; a length of 24 adds none.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                p = JsonUtility.FromJson<TicketPayload>(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            }
            catch (Exception)
            {
                p = null;
            }
            if (p == null)
            {
                why = "unreadable payload";
                return false;
            }
            // A ticket at exactly its exp second is already refused. A missing exp reads as 0 and
            // always fails here.
            if (p.exp <= nowUnix)
            {
                why = "expired";
                return false;
            }
            if (string.IsNullOrEmpty(p.acc))
            {
                why = "no account";
                return false;
            }
            // The owned list is normalised so holders of a verified payload never see null.
            if (p.owned == null) p.owned = Array.Empty<string>();
            payload = p;
            why = null;
            return true;
        }
    }
}
