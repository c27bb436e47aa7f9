// Stands in for AlsaTo's account backend (the HTTPS service at NetConfig.backendUrl), which is
// not part of the game's source. Plain HTTP on 127.0.0.1: device sign-in, the weapon catalog,
// integrity verdicts, profiles, the shop and loadouts, match tickets signed with the shards'
// shared key (the format JoinTicket.Verify reads), and the shards' kill, violation, report and
// event calls. Accounts are kept in memory and saved to a JSON file after every change.
//
//   dotnet run --project stubs/Backend -- --port 8787 --data accounts.json --serverKey KEY
//
// Clients send "Authorization: Bearer <token>" from sign-in; shards send "X-Server-Key: <key>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlsaTo.Backend
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8787;
            string data = "backend-accounts.json";
            string key = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && int.TryParse(value, out int p)) port = p;
                else if (args[i] == "--data" && value != null) data = value;
                else if (args[i] == "--serverKey" && value != null) key = value.Trim();
                else
                {
                    Console.Error.WriteLine("usage: AlsaTo.Backend [--port N] [--data FILE] [--serverKey KEY]");
                    return 2;
                }
            }
            var api = new Api(Store.Load(data), string.IsNullOrEmpty(key) ? null : key);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"[Backend] listening on http://127.0.0.1:{port}"
                + (api.HasKey ? "" : " (no --serverKey: no tickets, shard calls refused)"));
            while (true) api.Handle(listener.GetContext());
        }
    }

    /// <summary>What the game sees of an account: the field names of its ProfileDto.</summary>
    sealed class Profile
    {
        public string accountId, displayName = "", primary = "sword", secondary = "shield";
        public string body = "male", turnStyle = "snap45", integrity = "pending", integrityDetail = "";
        public string banReason = "";
        public bool onboarded, banned, banPermanent, beta;
        public int coins, kills, deaths;
        public string[] owned = { "sword", "shield" };
        public long banUntil;
    }

    sealed class Mark
    {
        public long time;
        public int shard, points;
        public string kind, detail, by;
    }

    sealed class Account
    {
        public string deviceId, secretHash, platform = "";
        public Profile profile = new Profile();
        public List<Mark> violations = new List<Mark>(), reports = new List<Mark>();
    }

    sealed class Store
    {
        public List<Account> accounts = new List<Account>();
        public List<string> rewardedKills = new List<string>();
        [System.Text.Json.Serialization.JsonIgnore] public string path;

        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static Store Load(string path)
        {
            Store s = File.Exists(path)
                ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Json) : new Store();
            s.path = path;
            Console.WriteLine($"[Backend] {s.accounts.Count} accounts from {Path.GetFullPath(path)}");
            return s;
        }

        public void Save()
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, true);
        }
    }

    // Request bodies, with the field names of the game's DTOs.
    sealed class AuthIn { public string deviceId, secret, platform, clientVersion; }
    sealed class ReportIn { public bool periodic; public string[] signals; public string buildHash, attestation; }
    sealed class OnboardIn { public string displayName, turnStyle, body; }
    sealed class BodyIn { public string body; }
    sealed class BuyIn { public string weaponId; }
    sealed class LoadoutIn { public string primary, secondary; }
    sealed class KillIn { public string killId, killer, victim, weapon, wound; public int shard; }
    sealed class ViolationIn { public string account, kind, detail; public int shard, points; public bool kicked; }
    sealed class PlayerReportIn { public string reporter, target, reason, detail; public int shard; }
    sealed class EventIn { public string category, kind, account, text; public int shard, players; }

    sealed class Api
    {
        const int KillReward = 20;
        const int TicketSeconds = 120;
        const int BanPoints = 12;          // violation points within a day that ban an account
        const long BanSeconds = 86400;

        /// <summary>id, name, price; the shield is the one item that only fits the secondary slot.</summary>
        static readonly (string id, string name, int price)[] s_Catalog =
        {
            ("sword", "Sword", 0), ("shield", "Shield", 0), ("axe", "Axe", 40), ("mace", "Mace", 60),
            ("spear", "Spear", 60), ("bow", "Bow", 80), ("crossbow", "Crossbow", 100),
        };

        readonly Store m_Store;
        readonly byte[] m_Key;
        readonly Dictionary<string, Account> m_Sessions = new Dictionary<string, Account>();

        public Api(Store store, string key)
        {
            m_Store = store;
            m_Key = key != null ? Encoding.UTF8.GetBytes(key) : null;
        }

        public bool HasKey => m_Key != null;

        readonly struct Reply
        {
            public readonly int status;
            public readonly object body;
            public Reply(int status, object body) { this.status = status; this.body = body; }
        }

        static Reply Ok(object body) => new Reply(200, body);
        static Reply Fail(int status, string error) => new Reply(status, new { error });

        public void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest q = ctx.Request;
            Reply r;
            try
            {
                string json;
                using (var reader = new StreamReader(q.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                r = Route(q.HttpMethod + " " + q.Url.AbsolutePath, string.IsNullOrWhiteSpace(json) ? "{}" : json, q.Headers);
                if (q.HttpMethod == "POST" && r.status < 300) m_Store.Save();
            }
            catch (JsonException e)
            {
                r = Fail(400, "bad JSON body: " + e.Message);
            }
            catch (Exception e)
            {
                r = Fail(500, e.GetType().Name + ": " + e.Message);
            }
            Console.WriteLine($"[Backend] {q.HttpMethod} {q.Url.AbsolutePath} {r.status}");
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(r.body, Store.Json);
            ctx.Response.StatusCode = r.status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Store.Json);

        Reply Route(string route, string json, System.Collections.Specialized.NameValueCollection headers)
        {
            switch (route)
            {
                case "POST /v1/auth/device": return SignIn(Read<AuthIn>(json));
                case "GET /v1/catalog":
                    return Ok(new { weapons = s_Catalog.Select(w => new { w.id, w.price }), killReward = KillReward });
            }
            if (route.StartsWith("POST /v1/server/"))
            {
                string given = headers["X-Server-Key"];
                if (m_Key == null || given == null
                    || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), m_Key))
                    return Fail(401, "bad server key");
                switch (route)
                {
                    case "POST /v1/server/kill": return Kill(Read<KillIn>(json));
                    case "POST /v1/server/violation": return Violation(Read<ViolationIn>(json));
                    case "POST /v1/server/report": return PlayerReport(Read<PlayerReportIn>(json));
                    case "POST /v1/server/event": return Event(Read<EventIn>(json));
                }
                return Fail(404, "no such endpoint");
            }

            string auth = headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !m_Sessions.TryGetValue(auth.Substring(7), out Account a))
                return Fail(401, "not signed in");
            Profile p = Fresh(a.profile);
            switch (route)
            {
                case "GET /v1/integrity/nonce":
                    return Ok(new { nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), guard = "light" });
                case "POST /v1/integrity/report": return IntegrityReport(p, Read<ReportIn>(json));
                case "GET /v1/profile": return Ok(new { profile = p, message = "" });
                case "POST /v1/profile/onboard": return Onboard(p, Read<OnboardIn>(json));
                case "POST /v1/profile/body":
                {
                    string body = Read<BodyIn>(json).body;
                    if (body != "male" && body != "female") return Fail(400, "body is male or female");
                    p.body = body;
                    return Ok(new { profile = p, message = "Body: " + body });
                }
                case "POST /v1/shop/buy": return Buy(p, Read<BuyIn>(json).weaponId);
                case "POST /v1/loadout": return Loadout(p, Read<LoadoutIn>(json));
                case "POST /v1/match/ticket": return Ticket(a, p);
            }
            return Fail(404, "no such endpoint");
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>A ban that has run out is lifted when the account is next seen.</summary>
        static Profile Fresh(Profile p)
        {
            if (p.banned && !p.banPermanent && p.banUntil <= Now)
            {
                p.banned = false;
                p.banReason = "";
                p.banUntil = 0;
            }
            return p;
        }

        static string Hash(string secret) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

        Reply SignIn(AuthIn req)
        {
            if (string.IsNullOrEmpty(req.deviceId) || string.IsNullOrEmpty(req.secret))
                return Fail(400, "deviceId and secret are required");
            Account a = m_Store.accounts.Find(x => x.deviceId == req.deviceId);
            if (a == null)
            {
                a = new Account { deviceId = req.deviceId, secretHash = Hash(req.secret) };
                a.profile.accountId = Guid.NewGuid().ToString("N");
                m_Store.accounts.Add(a);
                Console.WriteLine($"[Backend] new account {a.profile.accountId}");
            }
            else if (a.secretHash != Hash(req.secret))
            {
                return Fail(401, "this device id is registered with another secret");
            }
            a.platform = req.platform ?? "";
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            m_Sessions[token] = a;
            return Ok(new { token, profile = Fresh(a.profile) });
        }

        /// <summary>Any signal the device reports flags it; nothing here blocks a device.</summary>
        static Reply IntegrityReport(Profile p, ReportIn req)
        {
            string[] reasons = req.signals ?? Array.Empty<string>();
            p.integrity = reasons.Length == 0 ? "ok" : "flagged";
            p.integrityDetail = string.Join(", ", reasons);
            return Ok(new { verdict = p.integrity, reasons });
        }

        /// <summary>The name rule of the game's NameKeyboard: 3 to 24 letters, digits, spaces,
        /// hyphens, underscores and apostrophes.</summary>
        static bool NameValid(string name)
            => name.Length >= 3 && name.Length <= 24
               && name.All(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '\'');

        static Reply Onboard(Profile p, OnboardIn req)
        {
            string name = (req.displayName ?? "").Trim();
            if (!NameValid(name))
                return Fail(400, "A name is 3 to 24 characters: letters, digits, spaces, hyphens, underscores and apostrophes.");
            string turn = req.turnStyle ?? "";
            if (!turn.StartsWith("snap") || !int.TryParse(turn.Substring(4), out _))
                return Fail(400, "unknown turn style " + turn);
            if (req.body != "male" && req.body != "female") return Fail(400, "body is male or female");
            string message = p.onboarded ? "Name changed to " + name : "Welcome, " + name;
            p.displayName = name;
            p.turnStyle = turn;
            p.body = req.body;
            p.onboarded = true;
            return Ok(new { profile = p, message });
        }

        static int Find(string id) => Array.FindIndex(s_Catalog, w => w.id == id);

        static Reply Buy(Profile p, string weaponId)
        {
            int i = Find(weaponId);
            if (i < 0) return Fail(404, "no such weapon: " + weaponId);
            var w = s_Catalog[i];
            if (p.owned.Contains(w.id)) return Fail(409, "You already own the " + w.name);
            if (p.coins < w.price)
                return Fail(402, $"Not enough coins: the {w.name} costs {w.price}, you have {p.coins}");
            p.coins -= w.price;
            p.owned = p.owned.Append(w.id).ToArray();
            return Ok(new { profile = p, message = $"Bought the {w.name} for {w.price} coins" });
        }

        static Reply Loadout(Profile p, LoadoutIn req)
        {
            string pri = req.primary ?? "", sec = req.secondary ?? "";
            if (pri == "") return Fail(400, "no primary weapon");
            foreach (string id in sec == "" ? new[] { pri } : new[] { pri, sec })
                if (!p.owned.Contains(id)) return Fail(400, id + " not owned");
            if (pri == "shield") return Fail(400, "a shield only goes in the secondary slot");
            if (pri == sec) return Fail(400, "the two slots need two different items");
            p.primary = pri;
            p.secondary = sec;
            string Name(string id) => id == "" ? "nothing" : s_Catalog[Find(id)].name;
            return Ok(new { profile = p, message = $"Loadout: {Name(pri)} + {Name(sec)}" });
        }

        /// <summary>
        /// A match ticket: base64url(JSON payload) "." lower-case hex HMAC-SHA256 of the first
        /// part under the shards' key. The payload carries the fields of the game's TicketPayload.
        /// </summary>
        Reply Ticket(Account a, Profile p)
        {
            if (m_Key == null) return Fail(503, "this backend has no shard key to sign tickets with");
            if (!p.onboarded) return Fail(409, "Set up your fighter first");
            if (p.banned) return Fail(403, "This account is banned from rooms: " + p.banReason);
            var payload = new
            {
                acc = p.accountId, name = p.displayName, pri = p.primary, sec = p.secondary, owned = p.owned,
                integ = p.integrity, body = p.body, plat = a.platform,
                att = false,   // no attestation service here vouches for a headset
                beta = p.beta,
                nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                exp = Now + TicketSeconds,
            };
            string head = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload, Store.Json))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string sig = Convert.ToHexStringLower(HMACSHA256.HashData(m_Key, Encoding.ASCII.GetBytes(head)));
            return Ok(new { ticket = head + "." + sig });
        }

        Account ById(string id) => m_Store.accounts.Find(x => x.profile.accountId == id);

        /// <summary>A kill pays its killer once per killId.</summary>
        Reply Kill(KillIn req)
        {
            Account killer = ById(req.killer), victim = ById(req.victim);
            string refused = killer == null ? "unknown killer account"
                : victim == null ? "unknown victim account"
                : killer == victim ? "same account"
                : string.IsNullOrEmpty(req.killId) ? "no kill id"
                : m_Store.rewardedKills.Contains(req.killId) ? "this kill was already rewarded"
                : null;
            if (refused != null)
                return Ok(new { granted = false, reason = refused, amount = 0, coins = killer?.profile.coins ?? 0 });
            m_Store.rewardedKills.Add(req.killId);
            killer.profile.coins += KillReward;
            killer.profile.kills++;
            victim.profile.deaths++;
            Console.WriteLine($"[Backend] kill {req.killId}: {killer.profile.displayName} +{KillReward} coins ({req.weapon}, {req.wound})");
            return Ok(new { granted = true, reason = "", amount = KillReward, coins = killer.profile.coins });
        }

        Reply Violation(ViolationIn req)
        {
            Account a = ById(req.account);
            if (a == null) return Fail(404, "unknown account");
            long now = Now;
            a.violations.Add(new Mark { time = now, shard = req.shard, points = req.points, kind = req.kind, detail = req.detail });
            int points24h = a.violations.Where(v => v.time > now - BanSeconds).Sum(v => v.points);
            Profile p = Fresh(a.profile);
            if (!p.banned && points24h >= BanPoints)
            {
                p.banned = true;
                p.banUntil = now + BanSeconds;
                p.banReason = "repeated impossible movement data";
                Console.WriteLine($"[Backend] banned {p.accountId} ({points24h} points in 24 h)");
            }
            return Ok(new { banned = p.banned, points24h });
        }

        Reply PlayerReport(PlayerReportIn req)
        {
            Account target = ById(req.target);
            if (target == null || ById(req.reporter) == null) return Fail(404, "unknown account");
            target.reports.Add(new Mark { time = Now, shard = req.shard, kind = req.reason, detail = req.detail, by = req.reporter });
            Console.WriteLine($"[Backend] report {req.reporter} -> {req.target} (shard {req.shard}): {req.detail}");
            return Ok(new { });
        }

        static Reply Event(EventIn req)
        {
            Console.WriteLine($"[Backend] event {req.category}/{req.kind} {req.account} shard {req.shard}, {req.players} players: {req.text}");
            return Ok(new { });
        }
    }
}
