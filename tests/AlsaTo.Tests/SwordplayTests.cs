using System.Text.RegularExpressions;
using Xunit;

namespace AlsaTo.Tests
{
    public class SwordplayTests
    {
        // The smoke test's two fighters on a shard, as a user starts them on loopback with the account backend:
        // the attacker walks up to the victim and swings its sword, which follows its hand by forces; the shard
        // confirms the hits and their damage, the victim's own peer sees its health drop, then its death and the
        // death screen, and five seconds later a new life with full health, all its limbs and both weapons holstered;
        // then the heavy flat blow of a crate the attacker throws at its head knocks it down.
        [Fact]
        public void TheAttackersSwordWoundsAndKillsTheVictimWhoRespawnsWhole()
        {
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alsato-sword-" + System.Guid.NewGuid().ToString("N"));
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey swordkey", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string room = $"-batchmode -port {port} -backend http://127.0.0.1:{backendPort}";
            using var shard = new GameProcess($"-server -shard 1 -serverKey swordkey {room}");
            Assert.NotNull(shard.WaitFor($"listening on port {port}", 60));

            string player = $"-connect 127.0.0.1 -shards 1 {room}";
            // The attacker joins some seconds after it is signed in, so the victim has slot 0.
            using var victim = new GameProcess($"{player} -smoketest victim -profile v -prefs {data}-v.prefs");
            using var attacker = new GameProcess($"{player} -smoketest attacker -profile a -prefs {data}-a.prefs");
            Assert.Contains("Smoke Victim", shard.WaitFor("in slot 0: sword + shield", 60));
            Assert.Contains("Smoke Attacker", shard.WaitFor("in slot 1: sword + shield", 60));

            Assert.NotNull(victim.WaitFor("SMOKE: took server-confirmed damage", 40));
            Assert.Matches(new Regex(@"Sword \w+ \w+ .* dmg=\d+\.\d bleed=.* hp=\d"), shard.WaitFor("[AlsaTo] HIT Player2 -> Player1: ", 5));
            Assert.NotNull(victim.WaitFor("SMOKE: death 1 confirmed", 40));
            Assert.Contains("killed by", shard.WaitFor("[AlsaTo] DEATH Player1: "));
            Assert.NotNull(victim.WaitFor("SMOKE: respawned automatically", 10));
            Assert.NotNull(victim.WaitFor("SMOKE: respawn restored full health, limbs", 5));
            Assert.NotNull(shard.WaitFor("[AlsaTo] KNOCKED DOWN Player1: ", 40));
            Assert.DoesNotContain("SMOKE FAIL", victim.Output + attacker.Output);
        }
    }
}
