/*
 * Tests room browsing and joining against shards run as separate game processes, and tests the
 * quick-join ranking rule on its own. The integration test boots the game inside this process by
 * swapping CommandLine's private argument array through reflection. It then drives the game frame
 * by frame with Pump, and restores the array and resets the engine loop in finally. Browse and
 * Pump are helpers shared by the steps; Free checks the second port of a pair. The LobbyBackend
 * fixture supplies the backend URL and server key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using UnityEngine;
using Xunit;
using Shard = AlsaTo.Net.ShardMatchmaker.ShardInfo;

namespace AlsaTo.Tests
{
    public class RoomTests : IClassFixture<LobbyBackend>
    {
        /// <summary>
        /// xUnit creates the class fixture once and hands the same backend to every test in this
        /// class.
        /// </summary>
        readonly LobbyBackend m_Backend;

        public RoomTests(LobbyBackend backend) { m_Backend = backend; }

        // Two shards on consecutive free ports, room 1 holding one player and full at that; a client in this
        // process that knows of three rooms (its address given with the port) browses them, is told room 3 did
        // not answer and room 1 is full, quick-joins room 2, leaves back to the lobby room with the connection
        // shut down, joins room 2 by number, and is back in the lobby, browsing again, when that shard goes away.
        [Fact]
        public void ClientBrowsesTwoShardsJoinsByRuleAndNumberAndLeavesToTheLobby()
        {
            int port;
            // Shard 2 listens on the port after shard 1's, so the loop keeps drawing free ports
            // until the next one can be bound on loopback too.
            do port = GameProcess.FreePort(); while (!Free(port + 1));
            string data = Path.Combine(Path.GetTempPath(), "alsato-rooms-" + Guid.NewGuid().ToString("N"));
            string room = $"-batchmode -serverKey {LobbyBackend.Key} -backend {m_Backend.Url}";
            using var one = new GameProcess($"-server -shard 1 -port {port} -maxplayers 1 {room}");
            using var two = new GameProcess($"-server -shard 2 -port {port + 1} {room}");
            // Each shard reports its status on UDP at its own port plus 100. Waiting for both
            // lines means both rooms are up before any client starts.
            Assert.NotNull(one.WaitFor($"[AlsaTo] Shard 1 status on UDP {port + 100}", 60));
            Assert.NotNull(two.WaitFor($"[AlsaTo] Shard 2 status on UDP {port + 101}", 60));
            // This client fills room 1, whose -maxplayers is 1, so every later browse shows it as
            // 1/1.
            using var victim = new GameProcess($"-connect 127.0.0.1 -port {port} -shards 2 -room 1 -smoketest victim -prefs {data}.prefs {room}");
            Assert.NotNull(one.WaitFor("[AlsaTo] Client 1 joined shard 1", 60));

            // With s_Args replaced, CommandLine sees the in-process game as started with -shards 3
            // and a fresh profile. Only two shards run, so room 3 never answers.
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-shards", "3", "-backend", m_Backend.Url,
                "-profile", "rooms-" + Guid.NewGuid().ToString("N"), "-nosplash" });
            try
            {
                GameConfig.SetInstance(GameScene.CreateConfig());
                EngineLoop.Boot(GameScene.Build);
                var accounts = AccountService.Instance;
                // Pump returns false on timeout, and the assert then shows the account service's
                // message.
                Assert.True(Pump(() => accounts.Current == AccountService.State.NeedsOnboarding && !accounts.Busy), accounts.Message);
                accounts.CompleteOnboarding("Room Browser", "snap45", "male");
                Assert.True(Pump(() => accounts.CanJoinRooms && !accounts.Busy), accounts.Message);
                GameNetwork net = GameNetwork.Instance;
                net.ServerAddress = "127.0.0.1:" + port;
                ShardMatchmaker mm = ShardMatchmaker.Instance;

                Browse(net, mm, "1: 1/1", "2: 0/8", "3: -");

                net.JoinRoom(3);
                // JoinError stays empty until a join fails, so pumping until it is non-empty waits
                // for the outcome.
                Assert.True(Pump(() => net.JoinError != ""));
                Assert.Equal("Room 3 did not answer", net.JoinError);
                net.JoinRoom(1);
                Assert.True(Pump(() => net.JoinError != ""));
                Assert.Equal("Room 1 is full", net.JoinError);

                // Room 1 is the fuller, but full: quick join goes to room 2.
                net.JoinRoom(0);
                Assert.True(Pump(() => NetworkPlayer.Local != null, 30), net.JoinError);
                Assert.Matches($@"^Room 2 \(127\.0\.0\.1:{port + 1}, \d+ ms\)$", mm.Status);
                Assert.False(LobbyRoom.InLobby);

                // Leave takes effect at once: the asserts that follow run without pumping any
                // frames.
                net.Leave();
                Assert.False(net.IsRunning);
                Assert.False(net.manager.IsListening);
                Assert.Equal("Offline", net.Status);
                Assert.True(LobbyRoom.InLobby);
                Assert.NotNull(two.WaitFor("[AlsaTo] Client 1 left shard 2", 10));
                Browse(net, mm, "1: 1/1", "2: 0/8", "3: -");

                net.JoinRoom(2);
                Assert.True(Pump(() => mm.Current == ShardMatchmaker.Phase.Connected, 30), net.JoinError);
                Assert.Matches($@"^Room 2 \(127\.0\.0\.1:{port + 1}, \d+ ms\)$", mm.Status);
                Assert.NotNull(two.WaitFor("[AlsaTo] Client 2 joined shard 2", 10));

                // The room going away also brings the player back, free to browse again.
                two.Dispose();
                Assert.True(Pump(() => LobbyRoom.InLobby && mm.Current == ShardMatchmaker.Phase.Idle, 10), mm.Current + " " + net.JoinError);
                Assert.StartsWith("Lost the connection to 127.0.0.1:", net.JoinError);
            }
            finally
            {
                // The null check covers a failure before the game had booted.
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                File.Delete(data + ".prefs");
            }
        }

        // Quick join's order: the room with most players first, the lower ping between equals; full rooms
        // and rooms that did not answer are left out.
        [Fact]
        public void RankPutsTheFullestRoomWithSpaceFirstThenTheLowestPing()
        {
            Shard Room(int n, int players, int max, float ping, bool responded = true) =>
                new Shard { shard = n, players = players, max = max, pingMs = ping, responded = responded };
            // Traced: room 4 (4/4) is full and room 5 did not answer, so both are dropped. Room 2
            // has the most players (3), and rooms 3 and 1 tie at 1 player, so room 3's 2 ms ping
            // beats room 1's 5 ms, giving 2, 3, 1.
            var ranked = ShardMatchmaker.Rank(new[] { Room(1, 1, 8, 5f), Room(2, 3, 8, 90f), Room(3, 1, 8, 2f), Room(4, 4, 4, 1f), Room(5, 6, 8, 1f, false) });
            Assert.Equal(new[] { 2, 3, 1 }, ranked.ConvertAll(s => s.shard));
        }

        static void Browse(GameNetwork net, ShardMatchmaker mm, params string[] rooms)
        {
            net.BrowseRooms();
            // Both the Idle phase and a status other than the refreshing text are required before
            // the list is read. The expected "2 rooms online" counts only the rooms that answered,
            // out of three configured.
            Assert.True(Pump(() => mm.Current == ShardMatchmaker.Phase.Idle && mm.Status != "Refreshing rooms..."), mm.Current + " " + mm.Status);
            Assert.Equal("2 rooms online", mm.Status);
            var seen = new string[mm.Shards.Count];
            for (int i = 0; i < seen.Length; i++)
                seen[i] = $"{mm.Shards[i].shard}: " + (mm.Shards[i].responded ? $"{mm.Shards[i].players}/{mm.Shards[i].max}" : "-");
            Assert.Equal(rooms, seen);
        }

        /// <summary>
        /// The port is bound and released on loopback, and a SocketException means it is taken.
        /// Another process can still take the port between this check and the shard's start.
        /// </summary>
        static bool Free(int port)
        {
            try
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each frame advances a fixed 1/60 s however long it really took, with a 2 ms sleep
        /// between frames. The condition is checked after every frame, and false is returned once
        /// the real-time limit, 20 s by default, runs out.
        /// </summary>
        static bool Pump(Func<bool> done, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.Frame(1f / 60f);
                if (done()) return true;
                Thread.Sleep(2);
            }
            return false;
        }
    }
}
