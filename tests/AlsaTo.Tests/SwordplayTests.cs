using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using UnityEngine;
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

        // This test is a second fighter on such a shard, its sword swung by the same scripted source in Attack mode,
        // faster and more often than the smoke attacker's, who swings back: where the blades meet and one moves
        // much faster than the other, the slower is parried and stunned.
        [Fact]
        public void CrossingBladesParryAndStunTheSlowerOne()
        {
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string data = Path.Combine(Path.GetTempPath(), "alsato-parry-" + System.Guid.NewGuid().ToString("N"));
            string profile = Path.GetFileName(data);
            GameProcess.SeedAccount(data + ".json", profile, "Parry Tester", "sword", "shield");
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey parrykey", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string url = "http://127.0.0.1:" + backendPort;
            using var shard = new GameProcess($"-server -batchmode -shard 1 -port {port} -serverKey parrykey -backend {url}");
            Assert.NotNull(shard.WaitFor($"listening on port {port}", 60));

            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-backend", url, "-profile", profile, "-nosplash", "-shards", "1" });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                var accounts = AccountService.Instance;
                Assert.True(Pump(() => accounts.Current == AccountService.State.Ready && !accounts.Busy, 20));
                GameNetwork.Instance.ServerAddress = "127.0.0.1:" + port;
                GameNetwork.Instance.JoinRoom(0);
                using var attacker = new GameProcess($"-batchmode -smoketest attacker -profile a -prefs {data}-a.prefs -backend {url} -connect 127.0.0.1 -port {port} -shards 1");
                NetworkPlayer me = null, foe = null;
                Assert.True(Pump(() => (me = NetworkPlayer.Local) != null && me.HasDisplayPose &&
                    (foe = NetworkPlayer.All.FirstOrDefault(p => p != me && !p.IsBot.Value && p.HasDisplayPose)) != null, 60), shard.Output);

                var source = me.scripted = me.gameObject.AddComponent<ScriptedPoseSource>();
                source.SetMode(ScriptedPoseSource.Mode.Attack);
                source.approachTarget = true;
                source.swingDuration = 0.16f;
                source.attackPeriod = 1.1f;
                source.targetProvider = () => foe.HasDisplayPose ? foe.DisplayPose.headPos : (Vector3?)null;
                source.Place(me.Life.Value.spawnPos, me.Life.Value.spawnYaw);
                typeof(NetworkPlayer).GetProperty(nameof(NetworkPlayer.Source)).SetValue(me, source);

                Assert.True(Pump(() => shard.Output.Contains("[AlsaTo] PARRY: "), 60), shard.Output);
                Assert.Matches(@"PARRY: Player[12] stunned for 0\.\d+s", shard.Output);
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                File.Delete(data + ".json");
            }
        }

        static bool Pump(System.Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.Frame(0.02f);
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }
    }
}
