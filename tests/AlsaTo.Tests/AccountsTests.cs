/*
 * Tests account sign-in, onboarding, join tickets, kill rewards and moderation by running a real
 * backend process and game player processes alongside the in-process engine loop. Backend calls go
 * through the game's BackendClient as coroutines, and Pump advances them frame by frame until they
 * finish. The tests save or set shared static state and restore or clear it in finally blocks:
 * CommandLine's arguments (through reflection), the ALSATO_SERVER_KEY variable, ServerAccounts and
 * EngineLoop. The last two tests run no processes; they check JoinTicket.Verify on hand-signed
 * tickets and KillRewardRules.Eligible on variations of one KillContext.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class AccountsTests
    {
        /// <summary>
        /// The backend gets this as --serverKey and the shard side gets it by environment variable
        /// or -serverKey, so tickets the backend issues verify on the shard; Sign uses it to forge
        /// tickets by hand.
        /// </summary>
        const string Key = "shard-key-for-tests";
        /// <summary>
        /// CommandLine's private static argument array, written so a test can act as if the process
        /// were started with flags such as -allowGuests; each test saves the old value first and
        /// puts it back in finally.
        /// </summary>
        static readonly FieldInfo s_Args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// An empty behaviour whose only job is to host coroutines, since StartCoroutine runs on a
        /// MonoBehaviour.
        /// </summary>
        sealed class Runner : MonoBehaviour { }

        /// <summary>
        /// Yields the routine as a nested coroutine, so end runs only after it has completed; Call
        /// uses this to set its done flag without touching client.Send.
        /// </summary>
        static IEnumerator Then(IEnumerator routine, Action end)
        {
            yield return routine;
            end();
        }

        /// <summary>One backend call as the game makes it: a coroutine pumped by the engine's frames.</summary>
        static BackendResponse Call(BackendClient client, string method, string path, object body, string key = null)
        {
            // A fresh runner for each call; its GameObject is destroyed once the call has
            // finished.
            var runner = new GameObject("runner").AddComponent<Runner>();
            BackendResponse r = default;
            bool done = false;
            // A null body is sent as null, anything else as JsonUtility JSON; the callback
            // captures the response, and key is passed through for routes that need the shard key,
            // such as the violation report in the shard test.
            runner.StartCoroutine(Then(client.Send(method, path, body != null ? JsonUtility.ToJson(body) : null,
                x => r = x, key), () => done = true));
            // Fails after 20 wall-clock seconds, with the method and path that never completed in
            // the message.
            Assert.True(Pump(() => done, 20), method + " " + path + " never finished");
            UnityEngine.Object.Destroy(runner.gameObject);
            return r;
        }

        /// <summary>
        /// Steps the engine in fixed 0.02 s frames and checks done after each one, sleeping 5 ms
        /// between frames so the other processes and network traffic can progress. Engine time is
        /// not wall time: 20 wall seconds allow at most about 4000 iterations, which is up to 80 s
        /// of engine time.
        /// </summary>
        static bool Pump(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.Frame(0.02f);
                if (done())
                    return true;
                Thread.Sleep(5);
            }
            return false;
        }

        // A device signs in and is set up through the game's BackendClient; the shard (ServerAccounts.Admit, as the
        // approval calls it) admits its ticket once and refuses it replayed, expired or signed with another key, each
        // with the reason; with a key it admits no guest unless -allowGuests, without one it admits everyone as a guest.
        [Fact]
        public void DeviceSignInOnboardingAndATicketTheShardAdmitsOnce()
        {
            // A unique temp file for each run keeps backend data apart between runs; it is deleted
            // in finally.
            string data = Path.Combine(Path.GetTempPath(), "alsato-accounts-" + Guid.NewGuid().ToString("N") + ".json");
            int port = GameProcess.FreePort();
            using var backend = new GameProcess($"--port {port} --data {data} --serverKey {Key}", "AlsaTo.Backend.dll");
            // Nothing is called until the backend has logged that it is listening on exactly this
            // port.
            Assert.NotNull(backend.WaitFor("[Backend] listening on http://127.0.0.1:" + port));
            object saved = s_Args.GetValue(null);
            try
            {
                // A second free port with nothing listening on it: the call must come back marked
                // Unreachable with an error, not hang.
                BackendResponse down = Call(new BackendClient("http://127.0.0.1:" + GameProcess.FreePort(), ""), "GET", "/v1/catalog", null);
                Assert.True(down.Unreachable);
                Assert.False(string.IsNullOrEmpty(down.error));

                // This base URL ends in a slash and the unreachable one above does not, so both
                // forms are exercised.
                var client = new BackendClient("http://127.0.0.1:" + port + "/", "");
                // A new device account starts not onboarded, with no coins, owning sword and
                // shield.
                BackendResponse r = Call(client, "POST", "/v1/auth/device", new AuthRequest
                    { deviceId = Guid.NewGuid().ToString("N"), secret = new string('a', 64), platform = "LinuxPlayer", clientVersion = "alsato-proto-11" });
                AuthResponse auth = BackendClient.Parse<AuthResponse>(r.body);
                Assert.True(r.Ok, r.error);
                Assert.False(auth.profile.onboarded);
                Assert.Equal(0, auth.profile.coins);
                Assert.Equal(new[] { "sword", "shield" }, auth.profile.owned);
                // Later calls carry this token and so act as the signed-in device.
                client.Token = auth.token;

                // The name "x!" is two characters, below the 3-character minimum, so the server
                // answers 400 and names the rule.
                r = Call(client, "POST", "/v1/profile/onboard", new OnboardRequest { displayName = "x!", turnStyle = "snap45", body = "male" });
                Assert.Equal(400, r.status);
                Assert.Contains("3 to 24 characters", r.error);
                r = Call(client, "POST", "/v1/profile/onboard", new OnboardRequest { displayName = "Test Fighter", turnStyle = "snap45", body = "female" });
                ProfileDto p = BackendClient.Parse<ProfileResponse>(r.body).profile;
                Assert.True(p.onboarded && p.displayName == "Test Fighter" && p.body == "female", r.body);

                r = Call(client, "POST", "/v1/match/ticket", new object());
                string ticket = BackendClient.Parse<TicketResponse>(r.body).ticket;
                // Setting the key and clearing ServerAccounts makes this process act as a shard
                // that verifies with the same key the backend signs with.
                Environment.SetEnvironmentVariable("ALSATO_SERVER_KEY", Key);
                ServerAccounts.Clear();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Admit returns null when it admits and a reason string when it refuses; slot 1 is
                // admitted as the verified account from the ticket.
                Assert.Null(ServerAccounts.Admit(1, ticket, now));
                Assert.True(ServerAccounts.TryGet(1, out PlayerAccount acc) && acc.verified);
                Assert.Equal((p.accountId, "Test Fighter", "sword", "shield", "female"),
                    (acc.accountId, acc.displayName, acc.primary, acc.secondary, acc.body));
                // The same ticket presented again on another slot counts as a replay.
                Assert.Equal("Account ticket already used", ServerAccounts.Admit(2, ticket, now));
                Assert.StartsWith("Sign in required", ServerAccounts.Admit(3, null, now));
                // An hour past the time of issue, the ticket has expired.
                Assert.Equal("Account ticket rejected: expired", ServerAccounts.Admit(3, ticket, now + 3600));
                string head = ticket.Split('.')[0];
                // Keeps the real header and signs it with a different key, the same way Sign
                // builds a signature, so only the key differs.
                string foreign = head + "." + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("another shard's key"), Encoding.ASCII.GetBytes(head)));
                Assert.Equal("Account ticket rejected: bad signature (not issued for this server)", ServerAccounts.Admit(3, foreign, now));
                // With -allowGuests, a missing ticket is admitted as an unverified Guest instead
                // of being refused.
                s_Args.SetValue(null, new[] { "game", "-allowGuests" });
                Assert.Null(ServerAccounts.Admit(3, null, now));
                Assert.True(ServerAccounts.TryGet(3, out acc) && !acc.verified && acc.displayName == "Guest");

                // With no key configured, the shard does not check the ticket and admits its
                // holder unverified.
                Environment.SetEnvironmentVariable("ALSATO_SERVER_KEY", null);
                Assert.Null(ServerAccounts.Admit(4, ticket, now));
                Assert.True(ServerAccounts.TryGet(4, out acc) && !acc.verified);
            }
            finally
            {
                s_Args.SetValue(null, saved);
                Environment.SetEnvironmentVariable("ALSATO_SERVER_KEY", null);
                ServerAccounts.Clear();
                EngineLoop.Reset();
                File.Delete(data);
            }
        }

        /// <summary>What one player is known as on this shard.</summary>
        static string AccountOf(NetworkPlayer p) => ServerAccounts.TryGet(p.OwnerClientId, out PlayerAccount a) ? a.accountId : null;

        /// <summary>Refused reach, one second after another, judged as ServerCombat judges: flags and kicks go to moderation.</summary>
        static void RefuseReach(NetworkPlayer p, int seconds)
        {
            // A new monitor on each call, so its counts start from zero; it sees one refusal per
            // second, s = 0, 1, 2 and so on.
            var monitor = new CheatMonitor(GameConfig.Instance.net);
            for (int s = 0; s < seconds; s++)
            {
                CheatVerdict v = monitor.Refused(CheatKind.Reach, s, "hand out of reach");
                // Only verdicts that flag or kick reach moderation; the rest are dropped here.
                if (v.flag || v.kick)
                    ServerModeration.Instance.Act(p, monitor, in v);
            }
        }

        // A shard with the key (in this process, the dummy kept) and two signed-in players (the smoke test's
        // victims, as processes): the dummy's death pays nothing; a player's kill of the other pays 20 coins once,
        // on the killer's own peer; a report reaches the backend; the victim's self-kill after a wound pays nothing;
        // the victim's refused data climbs to a flag and a kick, both recorded as violations; the killer's flag
        // tips its account into a ban, which removes it.
        [Fact]
        public void AShardPaysAKillOnceAndReportsReportsKicksAndBans()
        {
            // A path prefix: the backend store is data.json and the two players' prefs are
            // data-a.prefs and data-b.prefs, all deleted in finally.
            string data = Path.Combine(Path.GetTempPath(), "alsato-shard-" + Guid.NewGuid().ToString("N"));
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string url = "http://127.0.0.1:" + backendPort;
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey {Key}", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            object saved = s_Args.GetValue(null);
            // Makes this process the shard: its port, shard 1, the key, the backend URL, a
            // training dummy and a unique profile.
            s_Args.SetValue(null, new[] { "game", "-port", port.ToString(), "-shard", "1", "-serverKey", Key, "-backend", url, "-dummy", "-profile", "shard-" + Guid.NewGuid().ToString("N") });
            string player = $"-batchmode -smoketest victim -connect 127.0.0.1:{port} -shards 1 -backend {url}";
            try
            {
                // Boot builds the game scene in this process before the server starts listening.
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartServer());
                using var a = new GameProcess($"{player} -profile a -prefs {data}-a.prefs");
                using var b = new GameProcess($"{player} -profile b -prefs {data}-b.prefs");
                GameSession session = GameSession.Instance;
                ServerProgression progression = ServerProgression.Instance;
                ServerModeration moderation = ServerModeration.Instance;
                // Allows up to 90 s for both players to join and the dummy to exist, and shows
                // both players' output on failure.
                Assert.True(Pump(() => GameSession.HumanCount() == 2 && session.HasDummy, 90), a.Output + b.Output);
                NetworkPlayer dummy = NetworkPlayer.All.Single(p => p.IsBot.Value);
                // Ordering by OwnerClientId makes the choice of killer and victim repeatable.
                NetworkPlayer[] them = NetworkPlayer.All.Where(p => !p.IsBot.Value).OrderBy(p => p.OwnerClientId).ToArray();
                NetworkPlayer killer = them[0], victim = them[1];
                string killerAccount = AccountOf(killer), victimAccount = AccountOf(victim);

                progression.RecordWound(dummy, killer, ItemKind.Sword);
                session.Kill(dummy, DeathCause.BloodLoss);
                // A recorded wound does not change the outcome: the dummy's death pays nothing.
                Assert.Equal("no reward for TrainingDummy's death: training dummies give no coins", progression.LastResult);

                progression.RecordWound(victim, killer, ItemKind.Sword);
                session.Kill(victim, DeathCause.BloodLoss);
                GameProcess killerPeer = null;
                // The killer's process is not known in advance, so it is found by the reward line
                // it prints.
                Assert.True(Pump(() => (killerPeer = new[] { a, b }.FirstOrDefault(g => g.Output.Contains("[AlsaTo] +20 coins for the kill (balance 20)"))) != null, 20),
                    progression.LastResult);
                GameProcess victimPeer = killerPeer == a ? b : a;
                // Awarded counts the kills paid: one so far.
                Assert.Equal((1, $"+20 coins to {killerAccount} (balance 20)"), (progression.Awarded, progression.LastResult));
                progression.RecordWound(victim, killer, ItemKind.Sword);
                // OnKill is called directly for the same death, and this second payout is refused.
                progression.OnKill(victim, victim.Life.Value.wound);
                Assert.Equal($"no reward for {victim.name}'s death: this death was already rewarded", progression.LastResult);

                Assert.Equal(ServerModeration.ReportOutcome.Sent, moderation.PlayerReport(killer, victim.NetworkObjectId));
                Assert.True(Pump(() => backend.Output.Contains($"[Backend] report {killerAccount} -> {victimAccount} (shard 1): name \"Smoke Victim\""), 10), backend.Output);

                // The victim has to respawn before it can die again.
                Assert.True(Pump(() => !victim.IsDead, 8));
                progression.RecordWound(victim, killer, ItemKind.Sword);
                // A Debug death has no killer, so the wound just recorded earns nothing.
                session.Kill(victim, DeathCause.Debug);     // as its DebugSuicideRpc asks
                Assert.Equal($"no reward for {victim.name}'s death: no killer (died without an opponent's wound)", progression.LastResult);

                // Ten refused seconds lead to exactly one flag and one kick.
                RefuseReach(victim, 10);
                Assert.Equal((1, 1), (moderation.Flags, moderation.Kicks));
                Assert.True(Pump(() => victimPeer.Output.Contains("[AlsaTo] Disconnected: Removed by the server: your movement data kept being impossible."), 10), victimPeer.Output);
                // Three pieces after the split means exactly two violation posts were accepted,
                // the flag and the kick.
                Assert.True(Pump(() => backend.Output.Split("POST /v1/server/violation 200").Length == 3, 10), backend.Output);
                using (var store = System.Text.Json.JsonDocument.Parse(File.ReadAllText(data + ".json")))
                {
                    var marks = store.RootElement.GetProperty("accounts").EnumerateArray()
                        .Single(x => x.GetProperty("profile").GetProperty("accountId").GetString() == victimAccount).GetProperty("violations").EnumerateArray()
                        .Select(v => (v.GetProperty("kind").GetString(), v.GetProperty("points").GetInt32())).OrderBy(m => m.Item2);
                    // Sorted by points, the victim's recorded violations are a 1-point flag and a
                    // 4-point kick.
                    Assert.Equal(new[] { ("Reach", 1), ("Reach", 4) }, marks);
                }

                // Gives the killer 11 earlier points through the key-signed server route, so its
                // next flag tips the account into a ban.
                Assert.True(Call(new BackendClient(url, ""), "POST", "/v1/server/violation", new ViolationRequest
                    { account = killerAccount, shard = 1, kind = "Reach", detail = "earlier rooms", points = 11 }, Key).Ok);
                RefuseReach(killer, 4);
                Assert.True(Pump(() => killerPeer.Output.Contains("[AlsaTo] Disconnected: Removed by the server: this account has been banned from rooms"), 10), killerPeer.Output);
                // The killer's ban adds a flag and a kick; the paid kill count stays at one.
                Assert.Equal((2, 2, 1), (moderation.Flags, moderation.Kicks, progression.Awarded));
            }
            finally
            {
                // The conditional call avoids a null access when setup failed before the network
                // existed.
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                ServerAccounts.Clear();
                s_Args.SetValue(null, saved);
                foreach (string f in new[] { ".json", "-a.prefs", "-b.prefs" })
                    File.Delete(data + f);
            }
        }

        /// <summary>
        /// Builds a ticket: the payload JSON as unpadded base64url, a dot, then the lowercase hex
        /// HMAC-SHA256 of that header's ASCII bytes under the UTF-8 key.
        /// </summary>
        static string Sign(TicketPayload p, string key)
        {
            string head = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonUtility.ToJson(p)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return head + "." + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.ASCII.GetBytes(head)));
        }

        [Fact]
        public void JoinTicketRefusesExpiredForeignTamperedAndMalformedTickets()
        {
            // exp is 1000; at now = 999 the ticket passes, and at now = 1000 it is already
            // expired.
            var p = new TicketPayload { acc = "a1", name = "Fighter", pri = "axe", sec = "shield", owned = new[] { "axe", "shield" }, nonce = "n1", exp = 1000 };
            string good = Sign(p, Key);
            Assert.True(JoinTicket.Verify(good, Key, 999, out TicketPayload read, out string why), why);
            Assert.Equal(("a1", "axe", 2), (read.acc, read.pri, read.owned.Length));

            Assert.False(JoinTicket.Verify(good, Key, 1000, out _, out why));
            Assert.Equal("expired", why);
            Assert.False(JoinTicket.Verify(Sign(p, "another shard's key"), Key, 999, out _, out why));
            Assert.StartsWith("bad signature", why);
            p.acc = "someone else";
            // The header of a changed payload paired with the signature of the original one.
            string tampered = Sign(p, Key).Split('.')[0] + "." + good.Split('.')[1];
            Assert.False(JoinTicket.Verify(tampered, Key, 999, out _, out why));
            Assert.StartsWith("bad signature", why);
            // A string without the header.signature form is reported as malformed, not as a bad
            // signature.
            Assert.False(JoinTicket.Verify("not a ticket", Key, 999, out _, out why));
            Assert.Equal("malformed ticket", why);
        }

        [Fact]
        public void KillRewardGoesOnlyToASignedInKillerOfAnotherPlayer()
        {
            // A base context that is eligible; each case below copies it and changes one field, so
            // each reason is tested on its own.
            var k = new KillContext
            {
                hasKiller = true, killerObjectId = 5, victimObjectId = 6, killerVerified = true, victimVerified = true,
                killerAccount = "a", victimAccount = "b", sinceLastWound = 3f, creditWindow = 30f,
            };
            Assert.True(KillRewardRules.Eligible(in k, out _));
            KillContext self = k, bot = k, guest = k, late = k, twice = k;
            self.victimObjectId = 5;
            bot.victimIsBot = true;
            guest.victimVerified = false;
            // 31 s is past the 30 s creditWindow.
            late.sinceLastWound = 31f;
            twice.alreadyRewarded = true;
            foreach (var (c, reason) in new[] { (self, "self-kill"), (bot, "training dummies give no coins"),
                         (guest, "both players must be signed in"), (late, "last wound too long ago"), (twice, "this death was already rewarded") })
            {
                Assert.False(KillRewardRules.Eligible(in c, out string why));
                Assert.Equal(reason, why);
            }
        }
    }
}
