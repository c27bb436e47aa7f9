using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Weapons;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class SwordplayTests
    {
        // A shard and a victim as processes; the attacker is this process, a client whose scripted source the
        // smoke test's attacker set-up drives: it walks to the victim and swings its sword, which follows the hand
        // by forces. The shard confirms the hits and their damage, every peer hears of them, the victim dies on its
        // own peer, killed by the blade, and lives again five seconds later, whole and with its weapons put away.
        [Fact]
        public void ScriptedAttackerWoundsAndKillsTheVictimWhoRespawnsWhole()
        {
            int port = GameProcess.FreePort();
            using var shard = new GameProcess($"-server -batchmode -noDummy -port {port}");
            Assert.NotNull(shard.WaitFor($"listening on port {port}", 60));
            using var victimProcess = new GameProcess($"-connect 127.0.0.1 -batchmode -port {port}");
            Assert.NotNull(shard.WaitFor("for client 1 in slot 0", 60));

            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-connect", "127.0.0.1", "-port", port.ToString(), "-batchmode" });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                NetworkPlayer victim = null;
                Assert.True(Pump(() => (victim = Other()) != null && NetworkPlayer.Local != null && NetworkPlayer.Local.Items.Count == 2, 20));
                NetworkPlayer me = NetworkPlayer.Local;
                SmokeTest.ConfigureLocalSource(me.scripted);
                int hitsBefore = CombatFeedback.HitCount;

                // The sword leaves the holster for the hand, and swings with it.
                SwordPhysicsFollower follower = me.Primary.follower;
                Assert.True(Pump(() => follower.IsHeld && follower.Separation < 0.05f, 5));
                Assert.True(Pump(() => me.Primary.body.linearVelocity.magnitude > 4f && follower.Separation < 0.3f, 15));

                var clock = Stopwatch.StartNew();
                Assert.True(Pump(() => victim.IsDead, 40), shard.Output);
                double diedAt = clock.Elapsed.TotalSeconds;
                Assert.True(CombatFeedback.HitCount > hitsBefore);
                Assert.Equal(victim.NetworkObjectId, CombatFeedback.LastHit.victimObjectId);
                Assert.Matches(new Regex(@"\[AlsaTo\] HIT Player2 -> Player1: Sword \w+ \w+ .* dmg=[1-9]"), shard.Output);
                Assert.Contains(", killed by ", victimProcess.WaitFor("[AlsaTo] DEATH Guest: ", 5));

                Assert.True(Pump(() => !victim.IsDead, 8));
                Assert.InRange(clock.Elapsed.TotalSeconds - diedAt, 4.5, 6.5);
                Assert.NotNull(victimProcess.WaitFor("[AlsaTo] RESPAWN Guest (life 2)", 5));
                Assert.True(Pump(() => victim.Health.Value.health == victim.Health.Value.maxHealth, 1));
                Assert.False(victim.Dismember.Value.Any);
                Assert.Equal(2, victim.Items.Count);
                Assert.All(victim.Items, item => Assert.Equal(Hand.None, item.ViewHeldHand));
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

        static NetworkPlayer Other()
        {
            foreach (NetworkPlayer p in NetworkPlayer.All)
                if (!p.IsOwner && p.HasDisplayPose) return p;
            return null;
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
