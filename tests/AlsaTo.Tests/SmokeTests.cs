using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AlsaTo.Tests
{
    public class SmokeTests
    {
        // The first commit's own end-to-end check, run as the README tells a user, on free loopback ports: the
        // account backend, a shard and two players. The victim is wounded, dies twice and respawns, is knocked
        // down by a thrown crate, kills itself and leaves; the attacker is paid for both kills, buys and equips
        // the axe, rejoins with it and throws the crate. Then the attacker starts again as a returning player,
        // and the shard, having served all three connections, reports the two rewards.
        [Fact]
        public void VictimAttackerReturningPlayerAndShardPass()
        {
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string data = Path.Combine(Path.GetTempPath(), "alsato-smoke-" + Guid.NewGuid().ToString("N"));
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey K", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string url = "http://127.0.0.1:" + backendPort;
            // Three connections are expected: the victim, the attacker and the returning player.
            using var shard = new GameProcess($"-server -batchmode -smoketest server -smokeexpect 3 -serverKey K -backend {url} -port {port}");
            Assert.NotNull(shard.WaitFor($"listening on port {port}", 60));

            string client = $"-batchmode -backend {url} -connect 127.0.0.1 -port {port} -shards 1";
            using var victim = new GameProcess($"{client} -smoketest victim -profile victim -prefs {data}-v.prefs");
            using var attacker = new GameProcess($"{client} -smoketest attacker -profile attacker -prefs {data}-a.prefs");
            // The victim's flow is the long one; the attacker runs alongside it, so it needs only
            // 30 s more.
            Assert.Equal("victim flow complete (back in the lobby room)", Pass(victim, 180));
            Assert.Equal("attacker flow complete: 0 coins, owns [sword,shield,axe], loadout axe+shield", Pass(attacker, 30));
            Assert.Contains("SMOKE: kill 2 rewarded by the backend: +20 coins, balance 40", attacker.Output);
            Assert.Contains("SMOKE: the thrown prop hit: Smoke Victim knocked down", attacker.Output);

            // The attacker's profile and prefs again, so this start is a returning player.
            using var returning = new GameProcess($"{client} -smoketest returning -profile attacker -prefs {data}-a.prefs");
            Assert.Equal("returning player skipped onboarding: Smoke Attacker, 0 coins, 0 deaths, loadout axe+shield, in the lobby room",
                Pass(returning, 60));
            Assert.DoesNotContain("first launch shows onboarding", returning.Output);
            Assert.Matches(@"^shard \d+ served 3 connections; rewards granted 2, refused \d$", Pass(shard, 30));
            // Reached only when every assertion above has passed.
            foreach (string f in new[] { ".json", "-v.prefs", "-a.prefs" })
                File.Delete(data + f);
        }

        // A host, server and player in one process, is the victim of an attacker client that joins it: its own
        // player takes the hits, dies twice, respawns, kills itself and stops hosting.
        [Fact]
        public void HostServesAsTheVictimOfAnAttackerThatJoinsIt()
        {
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string data = Path.Combine(Path.GetTempPath(), "alsato-host-" + Guid.NewGuid().ToString("N"));
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey K", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string url = "http://127.0.0.1:" + backendPort;
            using var host = new GameProcess($"-batchmode -smoketest host -serverKey K -backend {url} -port {port} -profile host -prefs {data}-h.prefs");
            Assert.NotNull(host.WaitFor("SMOKE: host up", 60));
            using var attacker = new GameProcess($"-batchmode -smoketest attacker -backend {url} -connect 127.0.0.1 -port {port} -shards 1 -profile attacker -prefs {data}-a.prefs");
            Assert.Equal("victim flow complete (back in the lobby room)", Pass(host, 180));
            Assert.Contains("Spawned Smoke Attacker", host.Output);
            Assert.Contains("SMOKE: death 2 confirmed", host.Output);
            foreach (string f in new[] { ".json", "-h.prefs", "-a.prefs" })
                File.Delete(data + f);
        }

        /// <summary>The process's SMOKE PASS message; fails with the end of its output if it ends otherwise.</summary>
        static string Pass(GameProcess p, double seconds)
        {
            string line = p.WaitFor("SMOKE PASS: ", seconds);
            // On failure, the last 60 lines of the process's output are shown.
            Assert.True(line != null, string.Join("\n", p.Output.Split('\n').TakeLast(60)));
            // 12 is the length of "SMOKE PASS: ".
            return line.Substring(line.IndexOf("SMOKE PASS: ") + 12);
        }
    }
}
