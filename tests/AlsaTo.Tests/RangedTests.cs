using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using AlsaTo.Weapons;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class RangedTests
    {
        // A shard and its account backend run as processes, as a user starts them; this test is the client, its
        // account's loadout a bow and a crossbow, its hands moved by the test, alone in the room with the shard's
        // training dummy: an arrow loosed at the dummy's chest wounds it and stays in the body, one at the floor
        // stays in the world; a crossbow, cocked, loaded and fired, wounds it with a bolt. The shard checks and
        // flies every shot; the shooter's own shows at once.
        [Fact]
        public void ArrowsAndBoltsFromAClientFlyOnTheShardAndStickInABodyAndTheWorld()
        {
            using var a = new Archer(shard: true);
            NetworkPlayer dummy = a.Dummy;
            // The point 0.4 below the dummy's displayed head is what this test aims at as its
            // chest.
            Vector3 chest = dummy.DisplayPose.headPos + Vector3.down * 0.4f;

            a.Hold(a.Bow, Hand.Left);
            a.Shoot(chest);
            // Looked for right after the loose and before the shot lands: the shooter's own copy
            // of the shot shows at once, before the shard has flown it.
            Assert.NotNull(GameObject.Find("PredictedShot"));
            Assert.Equal(dummy.NetworkObjectId, a.Landed(ProjectileState.InBody).State.Value.target);
            // The speed must have two digits and a non-zero first one, so from 10.0 to 99.9 m/s.
            a.Expect(@"\[AlsaTo\] SHOT Player1 Bow: [1-9]\d\.\d m/s");
            a.Expect(@"\[AlsaTo\] ARROW Player1 -> TrainingDummy: \w+ .* dmg=[1-9]");
            // A shard's health reaches the client a little after the hit, so this waits up to 2 s.
            Assert.True(a.Pump(() => dummy.Health.Value.health < dummy.Health.Value.maxHealth, 2));

            // The head is 1.7 above the spawn point, so -1.7 puts the target at the spawn point's
            // height, 2 m to the left and 0.5 ahead.
            a.Shoot(a.Me.DisplayPose.headPos + new Vector3(-2f, -1.7f, 0.5f));
            // The stuck point is checked as a world height, from 0.15 below to 0.02 above y = 0.
            Assert.InRange(a.Landed(ProjectileState.InWorld).State.Value.stuckPos.y, -0.15f, 0.02f);

            a.Bow.OwnerReset();
            a.Hold(a.Crossbow, Hand.Right);
            a.AimCrossbow(chest);
            // A pull of 0.3 s; the third test shows that 0.04 s is refused.
            a.Cock(0.3f);
            a.Load();
            a.Fire();
            Assert.Equal(dummy.NetworkObjectId, a.Landed(ProjectileState.InBody).State.Value.target);
            a.Expect(@"\[AlsaTo\] SHOT Player1 Crossbow: [1-9]\d\.\d m/s");
            a.Expect(@"\[AlsaTo\] BOLT Player1 -> TrainingDummy: \w+ .* dmg=[1-9]");
        }

        // On a host, whose dummy the test can turn to its shield (a shard's keeps its guard): an arrow loosed at
        // the raised shield stays in the shield.
        [Fact]
        public void AnArrowAtARaisedShieldStaysInTheShield()
        {
            using var a = new Archer();
            // Only on a host is the dummy in this process, where its pose mode can be set.
            a.Dummy.scripted.SetMode(ScriptedPoseSource.Mode.Shield);
            NetworkSword shield = a.Dummy.Secondary;
            a.Hold(a.Bow, Hand.Left);
            // The shield must be held and within 3 cm of its hand before the shot, or the arrow
            // could meet it still moving.
            Assert.True(a.Pump(() => shield.follower.IsHeld && shield.follower.Separation < 0.03f, 5));
            a.Frames(20);
            a.Shoot(shield.transform.position);
            Assert.Equal(shield.NetworkObjectId, a.Landed(ProjectileState.InShield).State.Value.target);
        }

        // The server judges each request against the shooter's pose history: a nock with the hand nowhere near
        // the string, a crossbow cocked faster than a hand can pull it, and an arrow loosed again before the bow's
        // cooldown are refused with their reasons, and only the fair shot flies.
        [Fact]
        public void TheServerRefusesRequestsFromTooFarTooEarlyAndTooOften()
        {
            using var a = new Archer();
            a.Hold(a.Bow, Hand.Left);
            a.Bow.Def.fireCooldown = 4f;    // the client looses from 0.8 of it, the server refuses inside it: a window slow frames cannot miss
            a.AimBow(a.Me.DisplayPose.headPos + new Vector3(-2f, -1.7f, 0.5f));
            // The nock request is sent straight to the server, stamped with the clock, while the
            // right hand is still at the side where the constructor put it.
            typeof(RangedWeapon).GetMethod("NockRpc", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(a.Bow.GetComponent<RangedWeapon>(), new object[] { NetClock.Now });
            Assert.True(a.Pump(() => a.Log.Contains("Player1 Bow Nock rejected: hand not at the string"), 2), a.Log);

            a.Nock();
            a.Draw(0.5f);
            a.Loose();
            double firstShot = Time.timeAsDouble;
            a.Nock();
            a.Draw(0.5f);
            // With a cooldown of 4 s this waits until 3.22 s after the first loose: after the
            // client's 3.2 s, but inside the server's 4 s.
            a.Pump(() => Time.timeAsDouble - firstShot >= 0.8 * a.Bow.Def.fireCooldown + 0.02, 6);
            a.Loose();
            Assert.True(a.Pump(() => a.Log.Contains("Player1 Bow Release rejected: too fast"), 2), a.Log);
            // The refused release logs no SHOT line, so only the first shot's line is there.
            Assert.Single(Regex.Matches(a.Log, @"SHOT Player1 Bow"));

            a.Bow.OwnerReset();
            a.Hold(a.Crossbow, Hand.Right);
            a.AimCrossbow(a.Me.DisplayPose.headPos + new Vector3(-2f, -1.7f, 0.5f));
            // A 40 ms pull, too fast for the server to accept.
            a.Cock(0.04f);
            Assert.True(a.Pump(() => a.Log.Contains("Player1 Crossbow Cock rejected: implausible cocking time"), 2), a.Log);
        }

        /// <summary>
        /// A fighter with the bow and crossbow loadout, its pose source replaced by hands the test moves (the
        /// scripted source holds a sword or a shield, it cannot draw a string): an in-process host, or the client
        /// of a shard started as a process with its account backend. Its log is the server's.
        /// </summary>
        sealed class Archer : PlacedPose, IDisposable
        {
            /// <summary>
            /// These are process-wide statics, so they are saved here and restored in Dispose, or
            /// the next test would boot with this one's arguments and config.
            /// </summary>
            static readonly FieldInfo s_Args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            static readonly FieldInfo s_Config = typeof(GameConfig).GetField("s_Instance", BindingFlags.NonPublic | BindingFlags.Static);
            readonly object m_SavedArgs = s_Args.GetValue(null), m_SavedConfig = s_Config.GetValue(null);
            readonly TextWriter m_Out = Console.Out;
            readonly StringWriter m_Log = new StringWriter();
            readonly Stopwatch m_Clock = Stopwatch.StartNew();
            /// <summary>
            /// Negative infinity lets the first Shoot skip the cooldown wait.
            /// </summary>
            double m_LastFrame, m_LastLoose = double.NegativeInfinity;
            readonly Transform[] m_Hands = new Transform[2];
            /// <summary>
            /// Projectiles that already exist are counted as seen, so Landed returns only shots
            /// from this test.
            /// </summary>
            readonly List<Projectile> m_Landed = new List<Projectile>(Projectile.All);
            readonly float[] m_Grip = new float[2], m_Trigger = new float[2];
            GameProcess m_Backend, m_Shard;
            string m_Data;
            Vector3 m_Head;
            Quaternion m_Facing;

            public NetworkPlayer Me, Dummy;
            public NetworkSword Bow => Me.Primary;
            public NetworkSword Crossbow => Me.Secondary;
            /// <summary>
            /// In shard mode the server is another process, so its log is that process's output; on
            /// a host it is this process's console.
            /// </summary>
            public string Log => m_Shard != null ? m_Shard.Output : m_Log.ToString();

            public Archer(bool shard = false)
            {
                try
                {
                    // Synchronized so that writes from more than one thread do not interleave in
                    // the captured log.
                    Console.SetOut(TextWriter.Synchronized(m_Log));
                    GameConfig cfg = GameScene.CreateConfig();
                    GameConfig.SetInstance(cfg);
                    if (shard)
                        JoinShard();
                    else
                    {
                        s_Args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString() });
                        // On a host the loadout comes from the config; on a shard it comes from
                        // the seeded account.
                        cfg.catalog.starterPrimary = "bow";
                        cfg.catalog.starterSecondary = "crossbow";
                        EngineLoop.Boot(GameScene.Build);
                        Assert.True(GameNetwork.Instance.StartHost());
                    }
                    // The assignments inside the condition keep Me and Dummy set once both players
                    // have a pose and the local player carries both items.
                    Assert.True(Pump(() => (Me = NetworkPlayer.Local) != null && Me.HasDisplayPose && Me.Items.Count == 2
                                           && (Dummy = FindDummy()) != null && Dummy.HasDisplayPose, 30), Log);
                }
                catch
                {
                    // The test's using never receives an object that failed to construct, so
                    // statics, console and processes are restored here before the exception goes
                    // on.
                    Dispose();
                    throw;
                }

                // Stand on the spawn point facing the dummy, the hands at the sides.
                m_Head = Me.Life.Value.spawnPos + Vector3.up * 1.7f;
                Vector3 toDummy = Dummy.DisplayPose.headPos - m_Head;
                // Flattened so the facing stays level whatever the height of the dummy's head.
                toDummy.y = 0f;
                m_Facing = Quaternion.LookRotation(toDummy);
                for (int i = 0; i < 2; i++)
                {
                    m_Hands[i] = new GameObject(i == 0 ? "Left Hand" : "Right Hand").transform;
                    // Each hand starts 0.25 to its side, 0.75 below the head and 0.1 ahead.
                    m_Hands[i].SetPositionAndRotation(m_Head + m_Facing * new Vector3(i == 0 ? -0.25f : 0.25f, -0.75f, 0.1f), m_Facing);
                }
                // From here on the local player's head, hands and fingers come from this object.
                typeof(NetworkPlayer).GetProperty(nameof(NetworkPlayer.Source)).SetValue(Me, this);
                Frames(10);
            }

            // The account, seeded before its backend starts, owns the bow and the crossbow and carries them.
            void JoinShard()
            {
                int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
                // A fresh path for each run, so runs never share account data.
                m_Data = Path.Combine(Path.GetTempPath(), "alsato-bows-" + Guid.NewGuid().ToString("N"));
                string profile = Path.GetFileName(m_Data), url = "http://127.0.0.1:" + backendPort;
                GameProcess.SeedAccount(m_Data + ".json", profile, "Archer", "bow", "crossbow");
                // The backend and the shard must be given the same server key.
                m_Backend = new GameProcess($"--port {backendPort} --data {m_Data}.json --serverKey bowkey", "AlsaTo.Backend.dll");
                Assert.NotNull(m_Backend.WaitFor("[Backend] listening"));
                m_Shard = new GameProcess($"-server -batchmode -shard 1 -port {port} -serverKey bowkey -backend {url}");
                Assert.NotNull(m_Shard.WaitFor($"listening on port {port}", 60));

                // The profile name is the one seeded for the account, so the client signs in as
                // Archer.
                s_Args.SetValue(null, new[] { "game", "-backend", url, "-profile", profile, "-nosplash", "-shards", "1" });
                EngineLoop.Boot(GameScene.Build);
                AccountService accounts = AccountService.Instance;
                // The seeded account is Ready at once, with no onboarding.
                Assert.True(Pump(() => accounts.Current == AccountService.State.Ready && !accounts.Busy, 20));
                GameNetwork.Instance.ServerAddress = "127.0.0.1:" + port;
                // Room 0 asks for a quick join; there is only one shard.
                GameNetwork.Instance.JoinRoom(0);
            }

            static NetworkPlayer FindDummy()
            {
                // The first bot player found is taken as the dummy.
                foreach (NetworkPlayer p in NetworkPlayer.All)
                    if (p.IsBot.Value) return p;
                return null;
            }

            // ---- IPoseSource
            public override void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked) { pos = m_Head; rot = m_Facing; tracked = true; }
            public override Transform GetHandAttach(Hand hand) => m_Hands[hand == Hand.Left ? 0 : 1];
            public override void GetFingerInput(Hand hand, out float grip, out float trigger)
            {
                grip = m_Grip[hand == Hand.Left ? 0 : 1];
                trigger = m_Trigger[hand == Hand.Left ? 0 : 1];
            }

            // ---- frames, in step with the clock (requests are stamped with it)
            public bool Pump(Func<bool> done, double seconds)
            {
                // Frames run in real time because requests are stamped with this clock: each
                // frame's delta is the time since the last one.
                double until = m_Clock.Elapsed.TotalSeconds + seconds;
                while (m_Clock.Elapsed.TotalSeconds < until)
                {
                    Thread.Sleep(10);
                    double now = m_Clock.Elapsed.TotalSeconds;
                    // The first frame's delta counts from when the clock started at construction,
                    // so it includes the whole setup.
                    EngineLoop.Frame((float)(now - m_LastFrame));
                    m_LastFrame = now;
                    if (done()) return true;
                }
                return false;
            }

            /// <summary>
            /// Runs n frames, for at most 10 s.
            /// </summary>
            public void Frames(int n) => Pump(() => --n <= 0, 10);

            /// <summary>The server has logged a line matching the pattern (a shard's output arrives a little later).</summary>
            public void Expect(string pattern) => Assert.True(Pump(() => Regex.IsMatch(Log, pattern), 3), Log);

            void Glide(Hand hand, Vector3 to, Quaternion rot, float seconds)
            {
                Transform t = GetHandAttach(hand);
                Vector3 from = t.position;
                Quaternion fromRot = t.rotation;
                double start = m_Clock.Elapsed.TotalSeconds;
                Pump(() =>
                {
                    // k is the share of the glide's time gone, clamped to 0..1: halfway through,
                    // the hand is halfway there.
                    float k = Mathf.Clamp01((float)((m_Clock.Elapsed.TotalSeconds - start) / seconds));
                    t.SetPositionAndRotation(Vector3.Lerp(from, to, k), Quaternion.Slerp(fromRot, rot, k));
                    return k >= 1f;
                }, seconds + 1);
                Frames(2);
            }

            /// <summary>
            /// The state byte, as these steps wait for it: for the bow 1 arrow in hand, 2 nocked, 0
            /// loosed; for the crossbow 2 cocked, 1 bolt in hand, 3 loaded, 0 fired.
            /// </summary>
            byte State(NetworkSword item) => item.GetComponent<RangedWeapon>().View.Value.state;
            Pose Weapon(NetworkSword item) => new Pose(item.body.position, item.body.rotation);
            /// <summary>
            /// Turns a point in the weapon's local frame into world space.
            /// </summary>
            Vector3 At(NetworkSword item, Vector3 local) => Weapon(item).position + Weapon(item).rotation * local;
            /// <summary>
            /// 0.12 right of the head, 0.05 down and 0.15 behind it.
            /// </summary>
            Vector3 Quiver => m_Head + m_Facing * new Vector3(0.12f, -0.05f, -0.15f);

            public void Hold(NetworkSword item, Hand hand)
            {
                item.OwnerGrab(GetHandAttach(hand), hand);
                Assert.True(Pump(() => item.follower.IsHeld && item.follower.Separation < 0.02f, 5));
            }

            // The launcher's frame looks at the target; the hand holds it with the definition's grip.
            void Aim(NetworkSword item, Hand hand, Vector3 at, Vector3 target)
            {
                Quaternion weapon = Quaternion.LookRotation(target - at);
                // The hand is turned by the inverse of the grip, so that once the definition's
                // grip is applied the weapon's own frame looks at the target.
                Glide(hand, at, weapon * Quaternion.Inverse(Quaternion.Euler(item.Def.gripEuler)), 0.3f);
                // Waits until the weapon is within 1 cm of the hand and turning slower than 0.2
                // before any shot.
                Assert.True(Pump(() => item.follower.Separation < 0.01f && item.body.angularVelocity.magnitude < 0.2f, 3));
            }

            public void AimBow(Vector3 target) => Aim(Bow, Hand.Left, m_Head + m_Facing * new Vector3(-0.1f, -0.25f, 0.5f), target);
            public void AimCrossbow(Vector3 target) => Aim(Crossbow, Hand.Right, m_Head + m_Facing * new Vector3(0.1f, -0.3f, 0.45f), target);

            // The right hand takes an arrow over the shoulder and lays it on the string.
            public void Nock()
            {
                Glide(Hand.Right, Quiver, m_Facing, 0.1f);
                m_Grip[1] = 1f;
                Assert.True(Pump(() => State(Bow) == 1, 1));
                Glide(Hand.Right, At(Bow, Bow.Def.nockLocal), m_Facing, 0.1f);
                Assert.True(Pump(() => State(Bow) == 2, 1));
            }

            public void Draw(float draw)
            {
                Vector3 axis = Weapon(Bow).rotation * Vector3.forward;
                // Pulls back along the weapon's forward axis: a draw of 0.5 puts the hand half a
                // metre behind the nock point.
                Glide(Hand.Right, At(Bow, Bow.Def.nockLocal) - axis * draw, m_Facing, 0.15f);
            }

            public void Loose()
            {
                m_Grip[1] = 0f;
                Assert.True(Pump(() => State(Bow) == 0, 1));
                // Stamped with Time.timeAsDouble, the same clock the test uses to time a second
                // loose.
                m_LastLoose = Time.timeAsDouble;
            }

            /// <summary>A whole shot at the target, once the bow is ready again.</summary>
            public void Shoot(Vector3 target)
            {
                AimBow(target);
                Nock();
                Draw(0.5f);
                // Waits at most 2 s, whatever the cooldown.
                Pump(() => Time.timeAsDouble - m_LastLoose > Bow.Def.fireCooldown + 0.1, 2);
                Loose();
            }

            // The left hand takes the string at the prod, already pulling, and draws it back onto the latch.
            public void Cock(float seconds)
            {
                Vector3 nock = At(Crossbow, Crossbow.Def.nockLocal);
                // Starts a tenth of the way from the nock to the latch, so the string is taken
                // already pulling.
                Glide(Hand.Left, Vector3.Lerp(nock, At(Crossbow, Crossbow.Def.latchLocal), 0.1f), m_Facing, 0.15f);
                m_Grip[0] = 1f;
                // This glide's time is the cocking time the server judges.
                Glide(Hand.Left, At(Crossbow, Crossbow.Def.latchLocal), m_Facing, seconds);
                // Checked at once, because Glide already ends with two frames.
                Assert.Equal(2, State(Crossbow));
                m_Grip[0] = 0f;
                Frames(2);
            }

            // A bolt from over the shoulder onto the rail.
            public void Load()
            {
                Glide(Hand.Left, Quiver, m_Facing, 0.15f);
                m_Grip[0] = 1f;
                Assert.True(Pump(() => State(Crossbow) == 1, 1));
                Glide(Hand.Left, At(Crossbow, Crossbow.Def.restLocal), m_Facing, 0.15f);
                Assert.True(Pump(() => State(Crossbow) == 3, 1));
                m_Grip[0] = 0f;
            }

            public void Fire()
            {
                m_Trigger[1] = 1f;
                Assert.True(Pump(() => State(Crossbow) == 0, 1));
                m_Trigger[1] = 0f;
            }

            /// <summary>The next projectile, once it has stopped.</summary>
            public Projectile Landed(byte phase)
            {
                Projectile shot = null;
                // Waits for a projectile not yet seen that has stopped flying.
                Assert.True(Pump(() => (shot = Projectile.All.Find(p => !m_Landed.Contains(p))) != null
                                       && shot.State.Value.phase != ProjectileState.Flying, 3), Log);
                // Recorded before the phase check, so the next call never returns it again.
                m_Landed.Add(shot);
                Assert.Equal(phase, shot.State.Value.phase);
                return shot;
            }

            public void Dispose()
            {
                // Called from the constructor too, perhaps before the network exists; the
                // processes are stopped only after this process has left and reset.
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                Console.SetOut(m_Out);
                s_Args.SetValue(null, m_SavedArgs);
                s_Config.SetValue(null, m_SavedConfig);
                m_Shard?.Dispose();
                m_Backend?.Dispose();
                // Only shard mode creates account data.
                if (m_Data != null) File.Delete(m_Data + ".json");
            }
        }
    }
}
