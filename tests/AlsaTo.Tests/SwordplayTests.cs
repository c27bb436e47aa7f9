using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Config;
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

        // This test is a fighter on such a shard, signed in, against the smoke attacker: it stands its ground with its
        // shield up, kept moving in a small circle across its face. The attacker's swing meets a shield that moves,
        // but much slower than the blade: the shard rules it a parry of the shield and stuns its bearer, whose own
        // peer feels the stun in the shield hand.
        [Fact]
        public void ASwingMeetingAMovingShieldParriesAndStunsItsBearer()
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

                var fencer = new Fencer(me, foe);
                typeof(NetworkPlayer).GetProperty(nameof(NetworkPlayer.Source)).SetValue(me, fencer);
                Assert.True(Pump(() =>
                {
                    if (!me.IsDead && !me.Secondary.follower.IsHeld) me.Secondary.OwnerGrab(fencer.GetHandAttach(Hand.Left), Hand.Left);
                    return shard.Output.Contains("[AlsaTo] PARRY: ");
                }, 60), shard.Output);
                Assert.Matches(@"PARRY: Player1 stunned for 0\.\d+s", shard.Output);
                Assert.True(Pump(() => fencer.Stunned, 2));
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                File.Delete(data + ".json");
            }
        }

        /// <summary>A fighter standing at its spawn, facing its foe, its shield up and circling; it notes the parry stun's
        /// shake in the shield hand.</summary>
        sealed class Fencer : IPoseSource
        {
            readonly NetworkPlayer m_Me, m_Foe;
            readonly Transform m_Left = new GameObject("Left Hand").transform, m_Right = new GameObject("Right Hand").transform;

            public Fencer(NetworkPlayer me, NetworkPlayer foe) { m_Me = me; m_Foe = foe; }

            Quaternion Yaw
            {
                get
                {
                    Vector3 to = m_Foe.DisplayPose.headPos - m_Me.Life.Value.spawnPos;
                    return Quaternion.Euler(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
                }
            }

            public bool IsValid => true;
            public float FloorY => 0f;
            public void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked)
            {
                pos = m_Me.Life.Value.spawnPos + Vector3.up * 1.72f;
                rot = Yaw;
                tracked = true;
            }
            public void GetHand(Hand hand, out Vector3 pos, out Quaternion rot, out bool tracked)
            {
                Transform t = GetHandAttach(hand);
                pos = t.position;
                rot = t.rotation;
                tracked = true;
            }

            public Transform GetHandAttach(Hand hand)
            {
                Quaternion yaw = Yaw;
                Vector3 feet = m_Me.Life.Value.spawnPos;
                float w = Time.time * 20f;
                m_Left.SetPositionAndRotation(feet + yaw * new Vector3(-0.2f + 0.12f * Mathf.Cos(w), 1.2f + 0.12f * Mathf.Sin(w), 0.34f),
                    Quaternion.LookRotation(Vector3.up, yaw * Vector3.back));
                m_Right.SetPositionAndRotation(feet + yaw * new Vector3(0.26f, 0.96f, 0.12f), yaw);
                return hand == Hand.Left ? m_Left : m_Right;
            }
            public void GetFingerInput(Hand hand, out float grip, out float trigger)
            {
                grip = hand == Hand.Left ? 1f : 0f;
                trigger = 0f;
            }
            public bool Stunned;
            public void SendHaptic(Hand hand, float amplitude, float duration)
            {
                Vector2 stun = GameConfig.Instance.handling.parryHaptic;
                if (hand == Hand.Left && amplitude == stun.x && duration == stun.y) Stunned = true;
            }
        }

        // Frames in step with the clock, as the processes it fights run theirs.
        static bool Pump(System.Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Frame((float)(now - last));
                last = now;
                if (done()) return true;
            }
            return false;
        }
    }
}
