/*
 * Keeps the client's session with the account server. Start signs in with a device credential
 * stored in PlayerPrefs, then a coroutine sends a fresh integrity report every few minutes.
 * Sign-in sets Current to SigningIn, then to Ready, NeedsOnboarding or Offline. On success it
 * stores the bearer token on the one BackendClient, then loads the weapon catalog and sends the
 * first integrity report before clearing Busy. Profile, shop and loadout actions all go through
 * Call, which stores any profile the server returns and starts a new sign-in on a 401. State and
 * message changes are announced through Changed, and Profile holds the coins, ownership, ban and
 * integrity verdict that the getters read.
 */
using AlsaTo.Config;
using AlsaTo.Core;
using System;
using System.Collections;
using System.Security.Cryptography;
using UnityEngine;

namespace AlsaTo.Accounts
{
    /// <summary>
    /// The client's view of the account server: sign-in, profile, shop,
    /// loadout, integrity reports and tickets.
    /// </summary>
    public sealed class AccountService : MonoBehaviour
    {
        /// <summary>
        /// Offline is set on every failed sign-in. SignedIn accepts only Ready and NeedsOnboarding,
        /// and CanJoinRooms accepts only Ready.
        /// </summary>
        public enum State { Idle, SigningIn, NeedsOnboarding, Ready, Offline }

        const string PrefsPrefix = "alsato.device.";

        public static AccountService Instance { get; private set; }

        public State Current { get; private set; }
        public ProfileDto Profile { get; private set; }
        /// <summary>
        /// True while a sign-in or a Call request is in flight. KeepChecking skips its round while
        /// it is set, and SignIn refuses to start again only when it is set during SigningIn.
        /// </summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// The latest integrity verdict from the server, or "unknown" with
        /// no profile. Only "blocked" keeps an account out of rooms.
        /// </summary>
        public string IntegrityVerdict
        {
            // Reads Profile.integrity, which ReportIntegrity overwrites in place, so the getter
            // shows the newest verdict without the profile being replaced.
            get { return Profile == null ? "unknown" : Profile.integrity; }
        }

        public event Action Changed;

        BackendClient m_Client;
        NetConfig m_Net;

        void Awake()
        {
            Instance = this;
            m_Net = GameConfig.Instance.net;
            // The -backend and -backendPin arguments are looked up with the configured URL and
            // certificate pin passed as their defaults. The client built here carries the session
            // token for every later request.
            string url = CommandLine.Get("-backend", m_Net.backendUrl);
            string pin = CommandLine.Get("-backendPin", m_Net.backendCertSha256);
            m_Client = new BackendClient(url, pin);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Start()
        {
            // A dedicated server disables this component and returns before SignIn, so that
            // process never creates a device credential, a token or the integrity loop.
            if (AlsaTo.Net.DedicatedServer.Active)
            {
                enabled = false;
                return;
            }
            SignIn();
            StartCoroutine(KeepChecking());
        }

        const float RecheckSeconds = 180f;

        IEnumerator KeepChecking()
        {
            // Realtime waiting counts unscaled time, so a timeScale of 0 does not stop the
            // reports. The one wait object is reused on every loop.
            var wait = new WaitForSecondsRealtime(RecheckSeconds);
            while (true)
            {
                yield return wait;
                // A round is skipped rather than overlapped while signed out, while another
                // request holds Busy, or before a token exists.
                if (!SignedIn || Busy || m_Client.Token == null) continue;
                bool wasBanned = Banned;
                string before = IntegrityVerdict;
                yield return ReportIntegrity(periodic: true);
                // Both values are compared before and after the report, so Changed fires only when
                // the verdict or the ban state actually moved.
                if (IntegrityVerdict != before || Banned != wasBanned) Notify();
            }
        }

        void Notify(string message = null)
        {
            if (message != null) Message = message;
            if (Changed != null) Changed();
        }

        /// <summary>
        /// -profile NAME gives this running copy its own device credential,
        /// so one machine can run two clients on two accounts.
        /// </summary>
        static string Key
        {
            // For example, "-profile p2" gives "alsato.device.p2", and with no argument the key is
            // "alsato.device.default".
            get { return PrefsPrefix + CommandLine.Get("-profile", "default"); }
        }

        static void LoadOrCreateCredential(out string deviceId, out string secret)
        {
            // The stored value is "deviceId|secret". It is reused only when the id is non-empty
            // and more than 32 characters follow the '|'. An empty or missing value gives IndexOf
            // -1, so a new credential is made.
            string raw = PlayerPrefs.GetString(Key, "");
            int sep = raw.IndexOf('|');
            if (sep > 0 && raw.Length > sep + 32)
            {
                deviceId = raw.Substring(0, sep);
                secret = raw.Substring(sep + 1);
                return;
            }
            // A new credential pairs a GUID in "N" form with a hex string of 32 bytes from the
            // cryptographic generator. It is saved at once, so later runs under the same -profile
            // reuse it.
            deviceId = Guid.NewGuid().ToString("N");
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            secret = JoinTicket.Hex(bytes);
            PlayerPrefs.SetString(Key, deviceId + "|" + secret);
            PlayerPrefs.Save();
        }

        public void SignIn()
        {
            // Prevents a second concurrent sign-in.
            if (Busy && Current == State.SigningIn) return;
            StartCoroutine(SignInRoutine());
        }

        IEnumerator SignInRoutine()
        {
            // Busy stays set until the catalog and the first integrity report finish, which keeps
            // KeepChecking from sending a report of its own meanwhile.
            Busy = true;
            Current = State.SigningIn;
            Notify("Signing in...");
            string deviceId, secret;
            LoadOrCreateCredential(out deviceId, out secret);
            var req = new AuthRequest
            {
                deviceId = deviceId,
                secret = secret,
                platform = Application.platform.ToString(),
                clientVersion = m_Net.Protocol,
            };
            BackendResponse r = default(BackendResponse);
            // The callback fills r, and yielding the Send coroutine waits for the whole request,
            // so r is set when this line resumes.
            yield return m_Client.Send("POST", "/v1/auth/device",
                JsonUtility.ToJson(req), x => r = x);
            if (!r.Ok)
            {
                Busy = false;
                Current = State.Offline;
                // A status of 0 means the server could not be reached at all. Any other failure
                // shows the server's or the transport's reason.
                Notify(r.Unreachable
                    ? $"Account server unreachable ({m_Client.BaseUrl}): {r.error}"
                    : $"Sign-in failed: {r.error}");
                yield break;
            }
            AuthResponse auth = BackendClient.Parse<AuthResponse>(r.body);
            // A 2xx reply still counts as a failed sign-in unless a token and a profile both parse
            // from it.
            if (auth == null || string.IsNullOrEmpty(auth.token) || auth.profile == null)
            {
                Busy = false;
                Current = State.Offline;
                Notify("Sign-in failed: bad response");
                yield break;
            }
            // The token must be set before LoadCatalog and ReportIntegrity, because Send adds the
            // Authorization header only when Token is set.
            m_Client.Token = auth.token;
            SetProfile(auth.profile);
            Current = Profile.onboarded ? State.Ready : State.NeedsOnboarding;
            Notify(Profile.onboarded
                ? "Welcome back, " + Profile.displayName
                : "Welcome! Set up your fighter.");
            // The catalog and the integrity report run one after the other while Busy is still
            // true. The final Notify tells listeners that Busy has cleared.
            yield return LoadCatalog();
            yield return ReportIntegrity();
            Busy = false;
            Notify();
            // Playtest builds skip this call.
            if (!BuildChannel.Playtest) Integrity.EacClient.Begin();
        }

        IEnumerator LoadCatalog()
        {
            BackendResponse r = default(BackendResponse);
            yield return m_Client.Send("GET", "/v1/catalog", null, x => r = x);
            CatalogResponse c = r.Ok ? BackendClient.Parse<CatalogResponse>(r.body) : null;
            // A failed or unparsable catalog leaves the previous Catalog and KillReward in place.
            if (c == null) yield break;
            Catalog = c.weapons ?? Array.Empty<CatalogItemDto>();
            KillReward = c.killReward;
        }

        public CatalogItemDto[] Catalog { get; private set; } = Array.Empty<CatalogItemDto>();
        /// <summary>
        /// Stays at 20 until a catalog response supplies its own value.
        /// </summary>
        public int KillReward { get; private set; } = 20;

        public string Message { get; private set; } = "";

        /// <summary>What the integrity report tripped on, for the account screen.</summary>
        public string[] IntegrityReasons { get; private set; } = Array.Empty<string>();

        IEnumerator ReportIntegrity(bool periodic = false)
        {
            BackendResponse r = default(BackendResponse);
            yield return m_Client.Send("GET", "/v1/integrity/nonce", null, x => r = x);
            NonceResponse nonce = r.Ok ? BackendClient.Parse<NonceResponse>(r.body) : null;
            // With no nonce or an empty guard, the mode is "full". "off" skips the scan, and any
            // other value starts a scan with false.
            string guard = nonce != null && !string.IsNullOrEmpty(nonce.guard) ? nonce.guard : "full";
            var req = Integrity.IntegrityChecker.CollectLocal();
            req.periodic = periodic;
            Integrity.DeviceGuard.Scan scan = null;
            // A Playtest build skips the device guard scan.
            if (guard != "off" && !BuildChannel.Playtest)
            {
                scan = Integrity.DeviceGuard.Begin(guard == "full");
                while (!scan.Done) yield return null;
                var merged = new System.Collections.Generic.List<string>(req.signals);
                // Keeps the local signals in their order and appends only the scan signals not
                // already present.
                foreach (string s in scan.signals) if (!merged.Contains(s)) merged.Add(s);
                req.signals = merged.ToArray();
                req.buildHash = scan.buildHash ?? "";
            }
            // Attestation runs only for the sign-in report, never for periodic ones. It receives
            // the fetched nonce, or null when the nonce request failed.
            if (!periodic && Integrity.IntegrityChecker.AttestationAvailable)
            {
                yield return Integrity.IntegrityChecker.Attest(
                    nonce != null ? nonce.nonce : null, req);
            }
            r = default(BackendResponse);
            yield return m_Client.Send("POST", "/v1/integrity/report",
                JsonUtility.ToJson(req), x => r = x);
            IntegrityResponse verdict = r.Ok
                ? BackendClient.Parse<IntegrityResponse>(r.body) : null;
            // Without a parsed verdict, the previous reasons and verdict stay as they were.
            if (verdict == null) yield break;
            IntegrityReasons = verdict.reasons ?? Array.Empty<string>();
            if (Profile != null)
            {
                // For example, reasons ["a","b"] leave integrityDetail as "a, b".
                Profile.integrity = verdict.verdict;
                Profile.integrityDetail = string.Join(", ", IntegrityReasons);
            }
        }

        public bool SignedIn
        {
            get { return Profile != null && (Current == State.Ready || Current == State.NeedsOnboarding); }
        }

        /// <summary>
        /// Match entry gate: ready, not serverside-blocked, and not
        /// under a ban. A "suspect" verdict never gates anything.
        /// </summary>
        public bool CanJoinRooms
        {
            // An account that still NeedsOnboarding cannot join. Any verdict other than "blocked"
            // passes this check.
            get { return Current == State.Ready && IntegrityVerdict != "blocked"
                    && !Banned; }
        }

        public bool Banned { get { return Profile != null && Profile.banned; } }

        public string BanNotice
        {
            get
            {
                if (!Banned) return "";
                string reason = string.IsNullOrEmpty(Profile.banReason)
                    ? "" : ": " + Profile.banReason;
                // A banUntil of zero or less is treated as a ban with no end date.
                if (Profile.banPermanent || Profile.banUntil <= 0)
                    return "This account is banned from rooms" + reason + ".";
                // banUntil is read as Unix seconds and converted to local time. The message shows
                // the day, the short month name and 24-hour time.
                var until = DateTimeOffset.FromUnixTimeSeconds(Profile.banUntil)
                    .LocalDateTime;
                return string.Format("This account is banned from rooms until {0:d MMM, HH:mm}{1}.",
                    until, reason);
            }
        }

        /// <summary>
        /// Pull a fresh profile (and so fresh coins).
        /// </summary>
        public void Refresh()
        {
            // Sends no body and no callback. Call stores the returned profile and so updates
            // coins.
            StartCoroutine(Call("GET", "/v1/profile", null, null));
        }

        public void CompleteOnboarding(string displayName, string turnStyle,
            string body = "male")
        {
            var req = new OnboardRequest { displayName = displayName, turnStyle = turnStyle, body = body };
            // The callback moves to Ready only on success. Call runs it after storing the returned
            // profile and before the final Notify, so listeners already see the new state.
            StartCoroutine(Call("POST", "/v1/profile/onboard", JsonUtility.ToJson(req),
                ok => { if (ok) Current = State.Ready; }));
        }

        /// <summary>
        /// Change the display name on an account that already exists.
        /// Unlike CompleteOnboarding, this leaves the account's state alone.
        /// </summary>
        public void Rename(string displayName)
        {
            if (Profile == null) return;
            // Uses the onboarding endpoint with the current turnStyle and body, so only the name
            // changes. The callback is null, so Current is untouched.
            var req = new OnboardRequest
            {
                displayName = displayName,
                turnStyle = Profile.turnStyle,
                body = Profile.body,
            };
            StartCoroutine(Call("POST", "/v1/profile/onboard", JsonUtility.ToJson(req), null));
        }

        public void SetBody(string body)
        {
            StartCoroutine(Call("POST", "/v1/profile/body",
                JsonUtility.ToJson(new BodyRequest { body = body }), null));
        }

        public void Buy(string weaponId)
        {
            StartCoroutine(Call("POST", "/v1/shop/buy",
                JsonUtility.ToJson(new BuyRequest { weaponId = weaponId }), null));
        }

        public void Equip(string primary, string secondary)
        {
            StartCoroutine(Call("POST", "/v1/loadout",
                JsonUtility.ToJson(new LoadoutRequest { primary = primary, secondary = secondary }),
                null));
        }

        IEnumerator Call(string method, string path, string json, Action<bool> after)
        {
            // Without a token this only shows a message. It sends nothing and leaves Busy as it
            // was.
            if (m_Client.Token == null)
            {
                Notify("Not signed in");
                yield break;
            }
            Busy = true;
            Notify();
            BackendResponse r = default(BackendResponse);
            yield return m_Client.Send(method, path, json, x => r = x);
            // Busy is cleared before the outcome is handled, so on the 401 path SignInRoutine is
            // free to set it again.
            Busy = false;
            if (r.Status401())
            {
                // The session is no longer accepted: sign in again and say so.
                Notify("Session expired, signing in again...");
                SignIn();
                yield break;
            }
            // Only a reply holding a profile replaces Profile. On success the message is the
            // server's message, or "" if it has none. On failure it is the error.
            ProfileResponse p = r.Ok ? BackendClient.Parse<ProfileResponse>(r.body) : null;
            if (p != null && p.profile != null) SetProfile(p.profile);
            if (after != null) after(r.Ok);
            Notify(r.Ok
                ? (p != null && !string.IsNullOrEmpty(p.message) ? p.message : "")
                : (r.Unreachable ? "Account server unreachable: " + r.error : r.error));
        }

        /// <summary>
        /// An EOS login token from the account server, or null with the
        /// reason as the second argument.
        /// </summary>
        public void RequestEosToken(Action<string, string> done)
        {
            StartCoroutine(EosTokenRoutine(done));
        }

        IEnumerator EosTokenRoutine(Action<string, string> done)
        {
            // When signed out, done is called at once and no request is made.
            if (!SignedIn) { done(null, "not signed in"); yield break; }
            BackendResponse r = default(BackendResponse);
            yield return m_Client.Send("POST", "/v1/eos/token", "{}", x => r = x);
            EosTokenResponse et = r.Ok
                ? BackendClient.Parse<EosTokenResponse>(r.body) : null;
            // Send fills error only for non-2xx replies, so a 2xx reply with an unusable body
            // reports "no token".
            if (et == null || string.IsNullOrEmpty(et.token))
                done(null, r.error ?? "no token");
            else
                done(et.token, null);
        }

        /// <summary>
        /// A match ticket, or null with the reason as the second argument.
        /// </summary>
        public void RequestTicket(Action<string, string> done)
        {
            StartCoroutine(TicketRoutine(done));
        }

        IEnumerator TicketRoutine(Action<string, string> done)
        {
            if (!SignedIn) { done(null, "not signed in"); yield break; }
            BackendResponse r = default(BackendResponse);
            yield return m_Client.Send("POST", "/v1/match/ticket", "{}", x => r = x);
            TicketResponse t = r.Ok ? BackendClient.Parse<TicketResponse>(r.body) : null;
            if (t == null || string.IsNullOrEmpty(t.ticket))
                done(null, r.error ?? "no ticket");
            else
                done(t.ticket, null);
        }

        void SetProfile(ProfileDto p)
        {
            // An empty array replaces null so that Owns can pass it to Array.IndexOf, which throws
            // on a null array.
            if (p.owned == null) p.owned = Array.Empty<string>();
            Profile = p;
            // A turn angle saved on this machine wins over the account's.
            if (PlayerPrefs.HasKey("sd.turn"))
                AlsaTo.Player.LocalPlayerRig.Instance?.SetTurnAngle(PlayerPrefs.GetFloat("sd.turn"));
            else if (!string.IsNullOrEmpty(p.turnStyle) && p.turnStyle.StartsWith("snap")
                     && float.TryParse(p.turnStyle.Substring(4), out float a))
                AlsaTo.Player.LocalPlayerRig.Instance?.SetTurnAngle(a);
        }

        public void ApplyAward(int amount, int balance)
        {
            if (Profile == null) return;
            // The balance is the server's total and replaces the coin count rather than adding to
            // it. For amount 20 and balance 140, coins becomes 140 and the message is "+20 coins".
            // Each call adds one kill.
            Profile.coins = balance;
            Profile.kills += 1;
            Notify($"+{amount} coins");
        }

        public bool Owns(string weaponId)
        {
            return Profile != null && Array.IndexOf(Profile.owned, weaponId) >= 0;
        }

        public int PriceOf(string weaponId)
        {
            // The first catalog entry with a matching id sets the price. A weapon not in the
            // catalog gives -1.
            foreach (CatalogItemDto it in Catalog) if (it.id == weaponId) return it.price;
            return -1;
        }
    }

    internal static class BackendResponseExt
    {
        /// <summary>
        /// Only status 401 matches. An unreachable server reports 0 and does not trigger a new
        /// sign-in.
        /// </summary>
        public static bool Status401(this BackendResponse r) { return r.status == 401; }
    }
}
