using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class NetTests
    {
        // A shard and clients as a user starts them, on free loopback ports, with the account backend: a
        // player (the smoke test's victim: signs in, sets up its fighter, quick-joins) is spawned in slot 0,
        // sees the dummy's body where the dummy stands, the dummy goes when a second human comes, the two see
        // each other, and a wrong password is refused with its reason.
        [Fact]
        public void ShardSpawnsPlayersRelaysBodiesAndRefusesAWrongPassword()
        {
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alsato-net-" + System.Guid.NewGuid().ToString("N"));
            // One base name serves the backend's .json and each client's own -a, -b and -c prefs
            // file.
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey netkey", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            // The shard and the clients share these flags, so port, password and backend match
            // unless changed on purpose.
            string room = $"-batchmode -port {port} -password oak -backend http://127.0.0.1:{backendPort}";
            using var shard = new GameProcess($"-server -shard 1 -serverKey netkey {room}");
            Assert.NotNull(shard.WaitFor($"[AlsaTo] Shard 1 status on UDP {port + 100}", 60));
            Assert.NotNull(shard.WaitFor("[AlsaTo] Training dummy spawned beside menu 1"));

            // The address has no port, so clients take the port given by -port in the room flags.
            string player = $"-connect 127.0.0.1 -shards 1 -smoketest victim {room}";
            using var first = new GameProcess($"{player} -profile a -prefs {data}-a.prefs");
            // The first client is client 1, in slot 0, with the starting loadout of sword and
            // shield.
            Assert.NotNull(shard.WaitFor("for client 1 in slot 0: sword + shield", 90));
            string dummy = first.WaitFor("[AlsaTo] Training dummy in view");
            Assert.NotNull(dummy);
            // The dummy stands on its spawn point, (0, 0, 5), with its head at eye height.
            Assert.Matches(new Regex(@"head at \(-?0\.0, 1\.7, 5\.0\)"), dummy);

            using var second = new GameProcess($"{player} -profile b -prefs {data}-b.prefs");
            Assert.NotNull(shard.WaitFor("for client 2 in slot 1", 90));
            Assert.NotNull(shard.WaitFor("[AlsaTo] Training dummy removed"));
            Assert.NotNull(first.WaitFor("in view, head at", 30));
            Assert.NotNull(second.WaitFor("in view, head at", 30));

            // Only the password changes, so the refusal can only be over the password.
            using var wrong = new GameProcess($"{player.Replace("-password oak", "-password ash")} -profile c -prefs {data}-c.prefs");
            Assert.NotNull(shard.WaitFor("[AlsaTo] Refused client 3: Wrong room password", 90));
            Assert.NotNull(wrong.WaitFor("[AlsaTo] Disconnected: Wrong room password"));
        }

        // The host's own fighter asks for its death: it dies with the debug cause and five seconds
        // later lives again, in its next life, at a spawn point.
        [Fact]
        public void SuicideDiesOnTheHostAndRespawnsFiveSecondsLater()
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            // A free port, so the host does not collide with shards from other tests.
            args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                Assert.True(Pump(() => NetworkPlayer.Local != null && NetworkPlayer.Local.HasDisplayPose, 5));
                NetworkPlayer me = NetworkPlayer.Local;
                // The first life has id 1, and each respawn adds one.
                Assert.Equal(1, me.Life.Value.lifeId);

                me.DebugSuicideRpc();
                Assert.True(me.IsDead);
                Assert.Equal(DeathCause.Debug, me.Life.Value.cause);
                double respawnAt = me.Life.Value.respawnTime;
                // Five seconds from death to respawn, compared to three decimal places.
                Assert.Equal(5.0, respawnAt - me.Life.Value.deathTime, 3);
                Assert.True(Pump(() => !me.IsDead, 8));
                // The respawn is seen within half a second of its set time; Pump steps 0.02 s
                // frames.
                Assert.InRange(Unity.Netcode.NetworkManager.Singleton.ServerTime.Time, respawnAt, respawnAt + 0.5);
                Assert.Equal(2, me.Life.Value.lifeId);
                // The respawn spot must be a real spawn point, not the dummy's, within 0.1 m.
                Assert.Contains(Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None),
                    sp => !sp.dummy && (sp.Position - me.Life.Value.spawnPos).sqrMagnitude < 0.01f);
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

        [Fact]
        public void ResolveParsesHostAndPort()
        {
            Assert.True(GameNetwork.Resolve("127.0.0.1:7790", 7777, out string ip, out ushort port, out _));
            Assert.Equal(("127.0.0.1", (ushort)7790), (ip, port));
            // Spaces are trimmed, and an address with no port takes the given default of 7777.
            Assert.True(GameNetwork.Resolve(" 127.0.0.1 ", 7777, out _, out port, out _));
            Assert.Equal(7777, port);
            // A port that is not a number makes Resolve return false, with "bad port" in its
            // error.
            Assert.False(GameNetwork.Resolve("127.0.0.1:port", 7777, out _, out _, out string err));
            Assert.Contains("bad port", err);
            Assert.False(GameNetwork.Resolve("", 7777, out _, out _, out err));
        }

        static bool Pump(System.Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // Fixed 0.02 s frames, with a 20 ms sleep between them for network threads.
                EngineLoop.Frame(0.02f);
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }
    }
}
