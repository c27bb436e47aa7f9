using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Net;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class AccountsTests
    {
        const string Key = "shard-key-for-tests";

        sealed class Runner : MonoBehaviour { }

        static IEnumerator Then(IEnumerator routine, Action end)
        {
            yield return routine;
            end();
        }

        /// <summary>One backend call as the game makes it: a coroutine pumped by the engine's frames.</summary>
        static BackendResponse Call(BackendClient client, string method, string path, object body, string key = null)
        {
            var runner = new GameObject("runner").AddComponent<Runner>();
            BackendResponse r = default;
            bool done = false;
            runner.StartCoroutine(Then(client.Send(method, path, body != null ? JsonUtility.ToJson(body) : null,
                x => r = x, key), () => done = true));
            var clock = Stopwatch.StartNew();
            while (!done && clock.Elapsed.TotalSeconds < 20)
            {
                EngineLoop.Frame(0.02f);
                Thread.Sleep(5);
            }
            UnityEngine.Object.Destroy(runner.gameObject);
            Assert.True(done, method + " " + path + " never finished");
            return r;
        }

        [Fact]
        public void DeviceSignInOnboardingAndATicketTheShardAdmitsOnce()
        {
            string data = Path.Combine(Path.GetTempPath(), "alsato-accounts-" + Guid.NewGuid().ToString("N") + ".json");
            int port = GameProcess.FreePort();
            using var backend = new GameProcess($"--port {port} --data {data} --serverKey {Key}", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening on http://127.0.0.1:" + port));
            try
            {
                BackendResponse down = Call(new BackendClient("http://127.0.0.1:" + GameProcess.FreePort(), ""), "GET", "/v1/catalog", null);
                Assert.True(down.Unreachable);
                Assert.False(string.IsNullOrEmpty(down.error));

                var client = new BackendClient("http://127.0.0.1:" + port + "/", "");
                BackendResponse r = Call(client, "POST", "/v1/auth/device", new AuthRequest
                    { deviceId = Guid.NewGuid().ToString("N"), secret = new string('a', 64), platform = "LinuxPlayer", clientVersion = "alsato-proto-11" });
                AuthResponse auth = BackendClient.Parse<AuthResponse>(r.body);
                Assert.True(r.Ok, r.error);
                Assert.False(auth.profile.onboarded);
                Assert.Equal(0, auth.profile.coins);
                Assert.Equal(new[] { "sword", "shield" }, auth.profile.owned);
                client.Token = auth.token;

                r = Call(client, "POST", "/v1/profile/onboard", new OnboardRequest { displayName = "x!", turnStyle = "snap45", body = "male" });
                Assert.Equal(400, r.status);
                Assert.Contains("3 to 24 characters", r.error);
                r = Call(client, "POST", "/v1/profile/onboard", new OnboardRequest { displayName = "Test Fighter", turnStyle = "snap45", body = "female" });
                ProfileDto p = BackendClient.Parse<ProfileResponse>(r.body).profile;
                Assert.True(p.onboarded && p.displayName == "Test Fighter" && p.body == "female", r.body);

                r = Call(client, "POST", "/v1/match/ticket", new object());
                string ticket = BackendClient.Parse<TicketResponse>(r.body).ticket;
                Environment.SetEnvironmentVariable("ALSATO_SERVER_KEY", Key);
                ServerAccounts.Clear();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Assert.Null(ServerAccounts.Admit(1, ticket, now));
                Assert.True(ServerAccounts.TryGet(1, out PlayerAccount acc) && acc.verified);
                Assert.Equal((p.accountId, "Test Fighter", "sword", "shield", "female"),
                    (acc.accountId, acc.displayName, acc.primary, acc.secondary, acc.body));
                Assert.Equal("Account ticket already used", ServerAccounts.Admit(2, ticket, now));
                Assert.StartsWith("Sign in required", ServerAccounts.Admit(3, null, now));

                Environment.SetEnvironmentVariable("ALSATO_SERVER_KEY", null);
                Assert.Null(ServerAccounts.Admit(4, ticket, now));
                Assert.True(ServerAccounts.TryGet(4, out acc) && !acc.verified);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALSATO_SERVER_KEY", null);
                ServerAccounts.Clear();
                EngineLoop.Reset();
                File.Delete(data);
            }
        }

        static string Sign(TicketPayload p, string key)
        {
            string head = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonUtility.ToJson(p)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return head + "." + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.ASCII.GetBytes(head)));
        }

        [Fact]
        public void JoinTicketRefusesExpiredForeignTamperedAndMalformedTickets()
        {
            var p = new TicketPayload { acc = "a1", name = "Fighter", pri = "axe", sec = "shield", owned = new[] { "axe", "shield" }, nonce = "n1", exp = 1000 };
            string good = Sign(p, Key);
            Assert.True(JoinTicket.Verify(good, Key, 999, out TicketPayload read, out string why), why);
            Assert.Equal(("a1", "axe", 2), (read.acc, read.pri, read.owned.Length));

            Assert.False(JoinTicket.Verify(good, Key, 1000, out _, out why));
            Assert.Equal("expired", why);
            Assert.False(JoinTicket.Verify(Sign(p, "another shard's key"), Key, 999, out _, out why));
            Assert.StartsWith("bad signature", why);
            p.acc = "someone else";
            string tampered = Sign(p, Key).Split('.')[0] + "." + good.Split('.')[1];
            Assert.False(JoinTicket.Verify(tampered, Key, 999, out _, out why));
            Assert.StartsWith("bad signature", why);
            Assert.False(JoinTicket.Verify("not a ticket", Key, 999, out _, out why));
            Assert.Equal("malformed ticket", why);
        }

        [Fact]
        public void KillRewardGoesOnlyToASignedInKillerOfAnotherPlayer()
        {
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
