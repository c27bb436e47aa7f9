using System.Collections.Generic;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Net
{
    /// <summary>What the server knows about each connected player (keyed by
    /// client id). Guests when the room does not require tickets.</summary>
    public sealed class PlayerAccount
    {
        /// <summary>
        /// Null for guests, so lookups by account id never match them.
        /// </summary>
        public string accountId;
        public string displayName;
        public string primary;
        public string secondary;
        public string[] owned = System.Array.Empty<string>();
        public string integrity = "ok";
        public string body = "male";           // what silhouette to show them with
        public string platform = "";
        public bool attested;
        public bool verified;   // true for signed-in players, false for guests
    }

    /// <summary>Server-side ticket verification.</summary>
    public static class ServerAccounts
    {
        /// <summary>
        /// Static, so entries outlive a session until Clear is called.
        /// </summary>
        private static readonly Dictionary<ulong, PlayerAccount> s_ByClient =
            new Dictionary<ulong, PlayerAccount>();
        private static readonly Dictionary<string, long> s_SeenNonces =
            new Dictionary<string, long>();

        /// <summary>The room's shared secret (-serverKey flag or env var).
        /// Null/empty means this room does not verify tickets and admits
        /// everyone as a guest (local tests and LAN games).</summary>
        public static string ServerKey
        {
            get
            {
                // The flag wins over the environment variable; a key of only whitespace counts as
                // none, and the key is trimmed.
                string key = CommandLine.Get("-serverKey", null);
                if (string.IsNullOrEmpty(key))
                    key = System.Environment.GetEnvironmentVariable("ALSATO_SERVER_KEY");
                return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
            }
        }

        /// <summary>Whether ticketless joiners are admitted as guests: always when the
        /// room has no key, otherwise only with -allowGuests or when the config does
        /// not require tickets.</summary>
        public static bool GuestsAllowed =>
            ServerKey == null || CommandLine.Has("-allowGuests")
            || !GameConfig.Instance.net.requireTickets;

        /// <summary>
        /// Only clients that were admitted have an entry.
        /// </summary>
        public static bool TryGet(ulong clientId, out PlayerAccount account)
            => s_ByClient.TryGetValue(clientId, out account);

        /// <summary>A verified player's connection, by account id.</summary>
        public static bool TryFindClient(string accountId, out ulong clientId)
        {
            // Guests are skipped, since they carry no account id.
            foreach (var kv in s_ByClient)
            {
                if (kv.Value.verified && kv.Value.accountId == accountId)
                {
                    clientId = kv.Key;
                    return true;
                }
            }
            clientId = 0;
            return false;
        }

        /// <summary>
        /// Seen nonces are kept, so the same ticket cannot rejoin after a disconnect.
        /// </summary>
        public static void Remove(ulong clientId) => s_ByClient.Remove(clientId);

        public static void Clear()
        {
            s_ByClient.Clear();
            s_SeenNonces.Clear();
        }

        /// <summary>Verifies an approval. Returns null on success, a refusal reason otherwise.
        /// On success the client's account is stored for the session.
        /// null/empty ticket = guest join, allowed only when guests are allowed.</summary>
        public static string Admit(ulong clientId, string ticket, long nowUnix)
        {
            string key = ServerKey;
            if (string.IsNullOrEmpty(ticket))
            {
                if (!GuestsAllowed)
                    return "Sign in required: this server only admits players with an account";
                s_ByClient[clientId] = Guest();
                return null;
            }
            // A ticket sent to a room with no key is not read at all.
            if (key == null)
            {
                s_ByClient[clientId] = Guest();
                return null;   // no key on the server: cannot verify, admit as guest
            }

            if (!JoinTicket.Verify(ticket, key, nowUnix, out TicketPayload p, out string why))
                return "Account ticket rejected: " + why;

            // Pruning runs before the replay check, so only nonces past their expiry can be
            // dropped.
            Prune(nowUnix);
            if (!string.IsNullOrEmpty(p.nonce))
            {
                if (s_SeenNonces.ContainsKey(p.nonce)) return "Account ticket already used";
                // The nonce is recorded before the checks below, so a ticket refused by any of
                // them cannot be used again. Its expiry is stored so Prune can drop it later.
                s_SeenNonces[p.nonce] = p.exp;
            }
            foreach (var existing in s_ByClient.Values)
            {
                // Only verified players are compared; guests never block an account.
                if (existing.verified && existing.accountId == p.acc)
                    return "This account is already in this room";   // one brain, one duellist
            }
            // The test ring admits only accounts carrying the playtest flag,
            // unless the operator opens it up on purpose (-openPlaytest).
            if (BuildChannel.Playtest && !p.beta && !CommandLine.Has("-openPlaytest"))
                return "This is the playtest room: your fighter is not on the playtest list";
            // A device the check found compromised is not admitted at all.
            if (p.integ == "blocked")
                return "Device integrity check failed: this server does not admit this device (see the lobby profile board)";
            if (!LoadoutValid(p, out string badLoadout))
                return "Invalid loadout: " + badLoadout;

            // Any body other than "female" is stored as "male"; an empty name becomes "Fighter".
            s_ByClient[clientId] = new PlayerAccount
            {
                accountId = p.acc,
                displayName = string.IsNullOrEmpty(p.name) ? "Fighter" : p.name,
                primary = p.pri,
                secondary = p.sec,
                owned = p.owned,
                integrity = p.integ,
                body = p.body == "female" ? "female" : "male",
                platform = p.plat ?? "",
                attested = p.att,
                verified = true,
            };
            return null;
        }

        private static PlayerAccount Guest()
        {
            // Without a catalog, guests get "sword" and "shield".
            var cat = GameConfig.Instance.catalog;
            return new PlayerAccount
            {
                displayName = "Guest",
                primary = cat != null ? cat.starterPrimary : "sword",
                secondary = cat != null ? cat.starterSecondary : "shield",
                verified = false,
            };
        }

        /// <summary>Loadouts are validated server-side to limit tampering
        /// reach (ownership + slot rules).</summary>
        public static bool LoadoutValid(TicketPayload p, out string why)
        {
            why = null;
            if (string.IsNullOrEmpty(p.pri)) { why = "no primary weapon"; return false; }
            // owned must not be null; Array.IndexOf throws on a null array.
            if (System.Array.IndexOf(p.owned, p.pri) < 0) { why = p.pri + " not owned"; return false; }
            bool hasSec = !string.IsNullOrEmpty(p.sec);
            if (hasSec && System.Array.IndexOf(p.owned, p.sec) < 0) { why = p.sec + " not owned"; return false; }

            var cat = GameConfig.Instance.catalog;
            // With no catalog, only ownership is checked.
            if (cat == null) return true;
            if (!cat.TryGet(p.pri, out var pri)) { why = "unknown weapon " + p.pri; return false; }
            CatalogEntry sec = default;
            if (hasSec && !cat.TryGet(p.sec, out sec)) { why = "unknown weapon " + p.sec; return false; }
            if (!WeaponCatalog.LoadoutAllowed(p.pri, pri.kind, p.sec, sec.kind, hasSec))
            { why = "slot rules (shield only in the secondary slot, two different items)"; return false; }
            return true;
        }

        private static void Prune(long now)
        {
            // Nothing is pruned until 512 nonces are held; with 600 held, every one whose expiry
            // is before now is removed.
            if (s_SeenNonces.Count < 512) return;
            var dead = new List<string>();
            foreach (var kv in s_SeenNonces) if (kv.Value < now) dead.Add(kv.Key);
            foreach (var k in dead) s_SeenNonces.Remove(k);
        }
    }
}
