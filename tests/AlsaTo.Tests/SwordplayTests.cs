using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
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
            // Per-run prefix: the backend stores data at prefix.json and each client's prefs sit
            // beside it, so runs never share accounts.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alsato-sword-" + System.Guid.NewGuid().ToString("N"));
            // The backend's key must equal the shard's -serverKey, or the shard cannot confirm
            // accounts.
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey swordkey", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string room = $"-batchmode -port {port} -backend http://127.0.0.1:{backendPort}";
            using var shard = new GameProcess($"-server -shard 1 -serverKey swordkey {room}");
            Assert.NotNull(shard.WaitFor($"listening on port {port}", 60));

            string player = $"-connect 127.0.0.1 -shards 1 {room}";
            // The attacker joins some seconds after it is signed in, so the victim has slot 0.
            using var victim = new GameProcess($"{player} -smoketest victim -profile v -prefs {data}-v.prefs");
            using var attacker = new GameProcess($"{player} -smoketest attacker -profile a -prefs {data}-a.prefs");
            // Slot 0 is the shard's Player1 and slot 1 its Player2, which is why the HIT line
            // below reads Player2 -> Player1.
            Assert.Contains("Smoke Victim", shard.WaitFor("in slot 0: sword + shield", 60));
            Assert.Contains("Smoke Attacker", shard.WaitFor("in slot 1: sword + shield", 60));

            Assert.NotNull(victim.WaitFor("SMOKE: took server-confirmed damage", 40));
            // The damage line has one decimal place, for example "dmg=12.5".
            Assert.Matches(new Regex(@"Sword \w+ \w+ .* dmg=\d+\.\d bleed=.* hp=\d"), shard.WaitFor("[AlsaTo] HIT Player2 -> Player1: ", 5));
            Assert.NotNull(victim.WaitFor("SMOKE: death 1 confirmed", 40));
            Assert.Contains("killed by", shard.WaitFor("[AlsaTo] DEATH Player1: "));
            Assert.NotNull(victim.WaitFor("SMOKE: respawned automatically", 10));
            Assert.NotNull(victim.WaitFor("SMOKE: respawn restored full health, limbs", 5));
            Assert.NotNull(shard.WaitFor("[AlsaTo] KNOCKED DOWN Player1: ", 40));
            // Either smoke client may report a failed step in its own output.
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
            // The seeded profile name is the file name of the data path, and this in-process
            // client signs in under it.
            string profile = Path.GetFileName(data);
            GameProcess.SeedAccount(data + ".json", profile, "Parry Tester", "sword", "shield");
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey parrykey", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string url = "http://127.0.0.1:" + backendPort;
            using var shard = new GameProcess($"-server -batchmode -shard 1 -port {port} -serverKey parrykey -backend {url}");
            Assert.NotNull(shard.WaitFor($"listening on port {port}", 60));

            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            // Set before Boot so this process reads these as its own command line: the backend,
            // the seeded profile and one shard.
            args.SetValue(null, new[] { "game", "-backend", url, "-profile", profile, "-nosplash", "-shards", "1" });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                var accounts = AccountService.Instance;
                // Joining needs a signed-in account with no request still pending.
                Assert.True(Pump(() => accounts.Current == AccountService.State.Ready && !accounts.Busy, 20));
                GameNetwork.Instance.ServerAddress = "127.0.0.1:" + port;
                GameNetwork.Instance.JoinRoom(0);
                // The attacker starts only after this peer has joined the room, so this fighter is
                // the Player1 that the PARRY line names.
                using var attacker = new GameProcess($"-batchmode -smoketest attacker -profile a -prefs {data}-a.prefs -backend {url} -connect 127.0.0.1 -port {port} -shards 1");
                NetworkPlayer me = null, foe = null;
                Assert.True(Pump(() => (me = NetworkPlayer.Local) != null && me.HasDisplayPose &&
                    (foe = NetworkPlayer.All.FirstOrDefault(p => p != me && !p.IsBot.Value && p.HasDisplayPose)) != null, 60), shard.Output);

                var fencer = new Fencer(me, foe);
                // Replaces this fighter's input with the scripted fencer. The property is set by
                // reflection.
                typeof(NetworkPlayer).GetProperty(nameof(NetworkPlayer.Source)).SetValue(me, fencer);
                Assert.True(Pump(() =>
                {
                    // Retakes the shield in the left hand every frame it is not held, for example
                    // after a death and respawn.
                    if (!me.IsDead && !me.Secondary.follower.IsHeld) me.Secondary.OwnerGrab(fencer.GetHandAttach(Hand.Left), Hand.Left);
                    return shard.Output.Contains("[AlsaTo] PARRY: ");
                }, 60), shard.Output);
                // The stun lasts under one second, for example "stunned for 0.35s".
                Assert.Matches(@"PARRY: Player1 stunned for 0\.\d+s", shard.Output);
                Assert.True(Pump(() => fencer.Stunned, 2));
            }
            finally
            {
                // Leave the room before resetting the engine, then restore the arguments, so the
                // next test boots clean.
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                File.Delete(data + ".json");
            }
        }

        // First aid on a host: its fighter holds its left arm out to the training dummy, cycled to its attack, and
        // the dummy's blade cuts into the forearm, which bleeds; a step back out of its reach, a closed hand away from
        // the pouches takes nothing, the right hand takes a bandage from the belt kit under the pelvis (the roll shows
        // in the hand) and holds it on the wound till the server dresses it (less bleeding, a bandage fewer), then a
        // tourniquet, held on the arm till the server binds it.
        [Fact]
        public void AWoundIsDressedWithABandageAndBoundWithATourniquetFromTheBelt()
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            TextWriter stdout = Console.Out;
            var log = new StringWriter();
            // The in-process host prints its server lines to Console. The synchronized wrapper
            // keeps the capture whole if more than one thread writes.
            Console.SetOut(TextWriter.Synchronized(log));
            // No -backend and no -connect, so this process only hosts, on a free port.
            args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                NetworkPlayer me = null, dummy = null;
                Assert.True(Pump(() => (me = NetworkPlayer.Local) != null && me.HasDisplayPose
                    && (dummy = NetworkPlayer.All.FirstOrDefault(p => p.IsBot.Value)) != null && dummy.HasDisplayPose, 10));
                var medic = new Medic(me, dummy.DisplayPose.headPos);
                typeof(NetworkPlayer).GetProperty(nameof(NetworkPlayer.Source)).SetValue(me, medic);
                // Cycles the dummy to its attack mode.
                GameSession.Instance.SpawnOrCycleDummy();
                // A bleed rate above zero means the dummy's blade has cut the outstretched arm.
                Assert.True(Pump(() => me.Health.Value.bleedRate > 0f, 20), log.ToString());
                Assert.Matches(@"HIT TrainingDummy -> Player1: Sword \w+ Arm ", log.ToString());
                // One metre back puts the head 2.6 m from the dummy's, out of its reach, so no new
                // wound comes during first aid.
                medic.Step(Vector3.back, 1f);
                Transform pelvis = me.avatar.bones[(int)Bone.Pelvis], hand = me.avatar.bones[(int)Bone.HandR];
                Assert.NotNull(pelvis.Find("BeltKit")?.Find("BandagePouch"));
                // The bandage roll is the only hand renderer whose material is named "Linen".
                bool RollInHand() => hand.GetComponentsInChildren<MeshRenderer>().Any(r => r.sharedMaterial != null && r.sharedMaterial.name == "Linen");

                // A closed hand in front of the chest takes nothing.
                medic.Move(medic.Front(new Vector3(0.25f, -0.3f, 0.4f)), 1f);
                // Runs frames for half a second with no condition to wait on.
                Pump(() => false, 0.5);
                Assert.Equal(Supply.None, me.Health.Value.SupplyIn(Hand.Right));

                AnatomyConfig a = GameConfig.Instance.anatomy;
                LimbCut cut = me.Dismember.Value.leftArm;
                Assert.True(cut.IsCut);
                // Recomputed on each call because the arm keeps moving. The wound lies along the
                // bone's local up axis at fraction T of its length. For example, T = 0.5 on a 0.26
                // m bone gives 0.13 m from the joint.
                Vector3 Wound() => me.avatar.bones[(int)cut.Bone].TransformPoint(new Vector3(0f, cut.T * GameConfig.Instance.avatar.BoneLength(cut.Bone), 0f));
                float bleed = me.Health.Value.bleedRate;
                int bandages = me.Health.Value.bandages, tourniquets = me.Health.Value.tourniquets;
                medic.Take(ServerCombat.PouchPosition(me.DisplayPose, a.bandagePouch));
                Assert.True(Pump(() => me.Health.Value.SupplyIn(Hand.Right) == Supply.Bandage && RollInHand(), 2));
                medic.Move(Wound(), 1f);
                Assert.True(Pump(() => log.ToString().Contains("[AlsaTo] BANDAGE Player1: "), 5), log.ToString());
                // "stump" appears only when the bone is severed. Counts must drop by exactly one.
                Assert.Matches($@"BANDAGE Player1: {cut.Bone}( stump)?, bleed now \d+\.\d HP/s, {bandages - 1} left", log.ToString());
                // Once the dressing is applied, the roll leaves the hand.
                Assert.True(Pump(() => me.Health.Value.bandages == bandages - 1 && !RollInHand(), 2));
                Assert.True(me.Health.Value.bleedRate < bleed);

                // On the tourniquet pouch itself: a tourniquet, not a bandage from the pouch beside it.
                medic.Take(ServerCombat.PouchPosition(me.DisplayPose, a.tourniquetPouch));
                Assert.True(Pump(() => me.Health.Value.SupplyIn(Hand.Right) == Supply.Tourniquet, 2));
                medic.Move(Wound(), 1f);
                Assert.True(Pump(() => log.ToString().Contains("[AlsaTo] TOURNIQUET Player1: "), 6), log.ToString());
                Assert.Matches($@"TOURNIQUET Player1: {cut.Bone}, bleed now \d+\.\d HP/s, {tourniquets - 1} left", log.ToString());
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                Console.SetOut(stdout);
            }
        }

        // A host's fighter thrusts its sword into the training dummy's head: the blade lodges in the skull, in bone; pulled
        // hard away it comes free, and the same blade then bites into the dummy's shield, where it holds as in a shield,
        // not as in bone.
        [Fact]
        public void ABladeFreedFromTheSkullBitesAShieldAsAShield()
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                NetworkPlayer me = null, dummy = null;
                Assert.True(Pump(() => (me = NetworkPlayer.Local) != null && me.HasDisplayPose
                    && (dummy = NetworkPlayer.All.FirstOrDefault(p => p.IsBot.Value)) != null && dummy.HasDisplayPose, 10));
                // The dummy's head position is taken once and serves as the fixed thrust target.
                Vector3 head = dummy.DisplayPose.headPos;
                var thruster = new Thruster(me, head);
                typeof(NetworkPlayer).GetProperty(nameof(NetworkPlayer.Source)).SetValue(me, thruster);
                NetworkSword sword = me.Primary;
                sword.OwnerGrab(thruster.GetHandAttach(Hand.Right), Hand.Right);
                // The blade tip lies along the body's up axis, TipY from its origin.
                Vector3 Tip() => sword.body.position + sword.body.rotation * Vector3.up * sword.Def.TipY;

                thruster.Aim(sword, head);
                // The hand travels along the line toward the head, the tip's distance plus 8 cm,
                // so the tip ends past the head's centre. For example, a tip 1.0 m off means a
                // 1.08 m thrust.
                Vector3 from = thruster.RightHand, to = from + (head - from).normalized * ((head - Tip()).magnitude + 0.08f);
                var clock = Stopwatch.StartNew();
                Assert.True(Pump(() =>
                {
                    // Lerp clamps t at 1: the thrust takes 0.12 s (about 9 m/s for 1.08 m), then
                    // the hand holds at `to`.
                    thruster.RightHand = Vector3.Lerp(from, to, (float)clock.Elapsed.TotalSeconds / 0.12f);
                    return sword.lodge.IsLodged;
                }, 3));
                Assert.Equal((byte)Bone.Head, sword.lodge.AnchorBone);
                Assert.True(sword.lodge.InBone);
                // A hard pull of 0.8 m straight back along the thrust line.
                thruster.RightHand = to - (head - from).normalized * 0.8f;
                Assert.True(Pump(() => sword.lodge.Current == Weapons.SwordLodge.State.Free, 4));

                NetworkSword shield = dummy.Secondary;
                Vector3 center = ShieldModel.Center(shield.transform.position, shield.transform.rotation, GameConfig.Instance.shield);
                thruster.Aim(sword, center);
                // The bite is forced directly, with the tip moving at 8 m/s toward the shield
                // centre.
                Assert.True(sword.lodge.TryBite(shield, center, (center - Tip()).normalized * 8f));
                Assert.Equal(shield, sword.lodge.TargetShield);
                // Lodged in the shield, not in bone.
                Assert.False(sword.lodge.InBone);
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

        /// <summary>A fighter 1.3 m from the dummy, its sword in its closed right hand, which the test moves and turns.</summary>
        sealed class Thruster : PlacedPose
        {
            /// <summary>
            /// Created once, then repositioned on every GetHandAttach call.
            /// </summary>
            readonly Transform m_Left = new GameObject("Left Hand").transform, m_Right = new GameObject("Right Hand").transform;
            readonly Vector3 m_Head;
            readonly Quaternion m_Facing;
            Quaternion m_Turn;
            public Vector3 RightHand;

            public Thruster(NetworkPlayer me, Vector3 dummyHead)
            {
                Vector3 away = me.DisplayPose.headPos - dummyHead;
                away.y = 0f;
                // Flattened to yaw only, so the fighter faces the dummy level.
                m_Facing = m_Turn = Quaternion.LookRotation(-away);
                // Head at 1.7 m height, 1.3 m from the dummy horizontally.
                m_Head = new Vector3(dummyHead.x, 1.7f, dummyHead.z) + away.normalized * 1.3f;
                RightHand = m_Head + m_Facing * new Vector3(0.25f, -0.5f, 0.2f);
            }

            /// <summary>Turns the hand till the held blade points at the target.</summary>
            public void Aim(NetworkSword sword, Vector3 target)
            {
                // The sword follows the hand by forces, so it settles for a second before its
                // direction is read, and for another second after the turn.
                Pump(() => false, 1);
                // Adds the rotation that carries the blade's current direction onto the line from
                // hand to target.
                m_Turn = Quaternion.FromToRotation(sword.body.rotation * Vector3.up, (target - RightHand).normalized) * m_Turn;
                Pump(() => false, 1);
            }

            public override void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked) { pos = m_Head; rot = m_Facing; tracked = true; }
            public override Transform GetHandAttach(Hand hand)
            {
                m_Left.SetPositionAndRotation(m_Head + m_Facing * new Vector3(-0.2f, -0.6f, 0.1f), m_Facing);
                m_Right.SetPositionAndRotation(RightHand, m_Turn);
                return hand == Hand.Left ? m_Left : m_Right;
            }
            public override void GetFingerInput(Hand hand, out float grip, out float trigger)
            {
                // The right hand stays closed, so the sword stays held.
                grip = hand == Hand.Right ? 1f : 0f;
                trigger = 0f;
            }
        }

        /// <summary>A fighter at arm's length from the dummy, its left arm held out to it; the test steps it back and
        /// moves its right hand and grip.</summary>
        sealed class Medic : PlacedPose
        {
            readonly Transform m_Left = new GameObject("Left Hand").transform, m_Right = new GameObject("Right Hand").transform;
            readonly Quaternion m_Facing;
            /// <summary>
            /// Right-hand offset in the fighter's own facing frame, relative to the head.
            /// </summary>
            Vector3 m_Head, m_Hand = new Vector3(0.25f, -0.75f, 0.1f);
            float m_Grip;

            public Medic(NetworkPlayer me, Vector3 dummyHead)
            {
                Vector3 away = me.DisplayPose.headPos - dummyHead;
                away.y = 0f;
                m_Facing = Quaternion.LookRotation(-away);
                // 1.6 m from the dummy's head: within its blade's reach of the outstretched left
                // arm.
                m_Head = new Vector3(dummyHead.x, 1.7f, dummyHead.z) + away.normalized * 1.6f;
            }

            /// <summary>Steps this far (in its own frame) over the time, the hands going along.</summary>
            public void Step(Vector3 by, float seconds)
            {
                Vector3 from = m_Head, to = m_Head + m_Facing * by;
                var clock = Stopwatch.StartNew();
                // Lerp reaches `to` exactly once t ≥ 1, which ends the wait. One extra second is
                // allowed.
                Pump(() => (m_Head = Vector3.Lerp(from, to, (float)clock.Elapsed.TotalSeconds / seconds)) == to, seconds + 1);
            }

            /// <summary>The right hand glides to a point in the world, then closes or opens.</summary>
            public void Move(Vector3 world, float grip)
            {
                // The target is stored relative to the head, so the hand moves with any later
                // step.
                Vector3 from = m_Hand, to = Quaternion.Inverse(m_Facing) * (world - m_Head);
                var clock = Stopwatch.StartNew();
                Pump(() => (m_Hand = Vector3.Lerp(from, to, (float)clock.Elapsed.TotalSeconds / 0.3f)) == to, 2);
                // The grip changes only on arrival, so the hand closes at the target and not on
                // the way there.
                m_Grip = grip;
            }

            /// <summary>An open hand goes to the pouch and closes on what is there.</summary>
            public void Take(Vector3 pouch)
            {
                m_Grip = 0f;
                // Frames run with the hand open, so the close at the pouch is a new grip.
                Pump(() => false, 0.2);
                Move(pouch, 1f);
            }

            public Vector3 Front(Vector3 local) => m_Head + m_Facing * local;

            public override void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked) { pos = m_Head; rot = m_Facing; tracked = true; }
            public override Transform GetHandAttach(Hand hand)
            {
                // Left arm held straight out, 0.6 m in front.
                m_Left.SetPositionAndRotation(m_Head + m_Facing * new Vector3(-0.15f, -0.4f, 0.6f), m_Facing);
                m_Right.SetPositionAndRotation(m_Head + m_Facing * m_Hand, m_Facing);
                return hand == Hand.Left ? m_Left : m_Right;
            }
            public override void GetFingerInput(Hand hand, out float grip, out float trigger)
            {
                grip = hand == Hand.Right ? m_Grip : 0f;
                trigger = 0f;
            }
        }

        /// <summary>A fighter standing at its spawn, facing its foe, its shield up and circling; it notes the parry stun's
        /// shake in the shield hand.</summary>
        sealed class Fencer : PlacedPose
        {
            readonly NetworkPlayer m_Me, m_Foe;
            readonly Transform m_Left = new GameObject("Left Hand").transform, m_Right = new GameObject("Right Hand").transform;

            public Fencer(NetworkPlayer me, NetworkPlayer foe) { m_Me = me; m_Foe = foe; }

            Quaternion Yaw
            {
                get
                {
                    // Yaw from the spawn point toward the foe's head. Atan2(x, z) with +z forward
                    // gives 90° for a foe due +x.
                    Vector3 to = m_Foe.DisplayPose.headPos - m_Me.Life.Value.spawnPos;
                    return Quaternion.Euler(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
                }
            }

            public override void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked)
            {
                pos = m_Me.Life.Value.spawnPos + Vector3.up * 1.72f;
                rot = Yaw;
                tracked = true;
            }

            public override Transform GetHandAttach(Hand hand)
            {
                Quaternion yaw = Yaw;
                Vector3 feet = m_Me.Life.Value.spawnPos;
                // 20 rad/s on a 0.12 m circle: a lap every ≈0.31 s at ≈2.4 m/s, much slower than a
                // swing.
                float w = Time.time * 20f;
                m_Left.SetPositionAndRotation(feet + yaw * new Vector3(-0.2f + 0.12f * Mathf.Cos(w), 1.2f + 0.12f * Mathf.Sin(w), 0.34f),
                    Quaternion.LookRotation(Vector3.up, yaw * Vector3.back));
                // The right hand stays open at the hip, so only the shield is held.
                m_Right.SetPositionAndRotation(feet + yaw * new Vector3(0.26f, 0.96f, 0.12f), yaw);
                return hand == Hand.Left ? m_Left : m_Right;
            }
            public override void GetFingerInput(Hand hand, out float grip, out float trigger)
            {
                grip = hand == Hand.Left ? 1f : 0f;
                trigger = 0f;
            }
            public bool Stunned;
            public override void SendHaptic(Hand hand, float amplitude, float duration)
            {
                Vector2 stun = GameConfig.Instance.handling.parryHaptic;
                // Only a left-hand pulse with exactly the configured parry amplitude and duration
                // counts. Other haptics are ignored.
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
