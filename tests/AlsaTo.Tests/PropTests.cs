using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class PropTests
    {
        // A shard sets the room's props out and a player stands in it (processes, with the account
        // backend); this test is a second player, signed in and quick-joined. It sees every prop where
        // the shard put it, takes the nearest crate over and tosses it (the other player sees it move),
        // throws it at the other player's head (the shard hurts them, which this player sees), and the
        // crate, broken by the blow, goes to boards and is despawned.
        [Fact]
        public void RoomPropsAreSetOutTakenOverThrownAndBroken()
        {
            int port = GameProcess.FreePort(), backendPort = GameProcess.FreePort();
            string data = Path.Combine(Path.GetTempPath(), "alsato-props-" + System.Guid.NewGuid().ToString("N"));
            using var backend = new GameProcess($"--port {backendPort} --data {data}.json --serverKey propkey", "AlsaTo.Backend.dll");
            Assert.NotNull(backend.WaitFor("[Backend] listening"));
            string url = "http://127.0.0.1:" + backendPort;
            using var shard = new GameProcess($"-server -batchmode -shard 1 -port {port} -serverKey propkey -backend {url}");
            // The shard announces its three props once they are set out.
            Assert.NotNull(shard.WaitFor("[AlsaTo] 3 loose things set out in the room", 60));
            using var victim = new GameProcess($"-batchmode -smoketest victim -connect 127.0.0.1:{port} -shards 1 -prefs {data}.prefs -backend {url}");
            Assert.NotNull(shard.WaitFor("for client 1 in slot 0", 90));

            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            // The profile is named after this run's data file, so it is a new device that needs
            // onboarding.
            args.SetValue(null, new[] { "game", "-backend", url, "-profile", Path.GetFileName(data), "-nosplash", "-shards", "1" });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                var accounts = AccountService.Instance;
                Assert.True(Pump(() => accounts.Current == AccountService.State.NeedsOnboarding && !accounts.Busy, 20));
                accounts.CompleteOnboarding("Prop Thrower", "snap45", "male");
                Assert.True(Pump(() => accounts.Current == AccountService.State.Ready && !accounts.Busy, 20));
                GameNetwork.Instance.ServerAddress = "127.0.0.1:" + port;
                GameNetwork.Instance.JoinRoom(0);

                PropSpawner.Entry[] entries = Object.FindFirstObjectByType<PropSpawner>().entries;
                // This waits until all props exist, the other player is present, and this player
                // has a pose.
                Assert.True(Pump(() => NetworkProp.All.Count == entries.Length && Other() != null &&
                    NetworkPlayer.Local != null && NetworkPlayer.Local.HasDisplayPose, 30));
                foreach (NetworkProp p in NetworkProp.All)
                    Assert.Contains(entries, e => (e.position - p.transform.position).sqrMagnitude < 0.0001f);

                Vector3 head = NetworkPlayer.Local.DisplayPose.headPos;
                // A mass from 6 to 14 picks out the crates; First throws if there are none.
                NetworkProp crate = NetworkProp.All.Where(p => p.Mass >= 6f && p.Mass <= 14f)
                    .OrderBy(p => (p.transform.position - head).sqrMagnitude).First();
                var body = crate.GetComponent<Rigidbody>();
                crate.RequestAuthority(true);
                // Authority has been taken once the crate simulates locally and is no longer
                // kinematic.
                Assert.True(Pump(() => crate.Simulates && !body.isKinematic, 5));

                // Tossed up at 3 m/s. The other process names this player as client 2.
                body.linearVelocity = new Vector3(0f, 3f, 0f);
                Assert.True(Pump(() => victim.Output.Contains("[AlsaTo] " + crate.name + " moved by client 2"), 10));

                // The other player turns to the nearest foe, this one once the training dummy has gone: from behind,
                // the crate would strike what they carry on their back.
                NetworkPlayer target = Other();
                Vector3 at = target.DisplayPose.headPos;
                Vector3 toThrower = head - at;
                toThrower.y = 0f;
                // Yaw in degrees as Unity measures it, 0° along +z; the torso must face the
                // thrower within 10°.
                float towardThrower = Mathf.Atan2(toThrower.x, toThrower.z) * Mathf.Rad2Deg;
                Assert.True(Pump(() => Mathf.Abs(Mathf.DeltaAngle(target.DisplayPose.torsoYaw, towardThrower)) < 10f, 15));
                // Carried up to their face, squared to it and held still a moment, as a hand would, then thrown
                // (a corner first would spend the blow on spinning the crate); thrown again if it missed. Lying still
                // there it is anyone's to claim, and the other player's side may take it: taken back, within reach.
                Vector3 from = at + toThrower.normalized * 1.2f;
                float health = target.Health.Value.health;
                bool struck = false;
                for (int throws = 0; throws < 3 && !struck && crate != null; throws++)
                {
                    // The condition is always false, so the crate is held still and re-claimed
                    // each frame for the whole half second.
                    Pump(() => { crate.RequestAuthority(true); body.position = from; body.rotation = Quaternion.LookRotation(at - from); body.linearVelocity = body.angularVelocity = Vector3.zero; return false; }, 0.5);
                    Assert.True(Pump(() => { crate.RequestAuthority(true); return crate.Simulates && !body.isKinematic; }, 10));
                    body.position = from;
                    body.rotation = Quaternion.LookRotation(at - from);
                    // Thrown straight at the head at 9 m/s.
                    body.linearVelocity = (at - from).normalized * 9f;
                    // The shard logs ": Prop Flat " on a hit. At most three throws are made, and
                    // none once the crate is destroyed.
                    struck = Pump(() => shard.Output.Contains(": Prop Flat "), 3);
                }
                Assert.True(struck, shard.Output);
                Assert.True(Pump(() => target.Health.Value.health < health, 3));

                // A destroyed Unity object compares equal to null.
                Assert.True(Pump(() => crate == null, 3));
                string[] boards = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Select(b => b.name).Where(n => n.EndsWith("_Board")).ToArray();
                // The broken crate leaves exactly six boards.
                Assert.True(boards.Length == 6, string.Join(", ", boards));
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
                File.Delete(data + ".json");
                File.Delete(data + ".prefs");
            }
        }

        // A host replaces a prop that is gone: after remakeAfter a new one stands where it stood.
        [Fact]
        public void ALostPropIsSetOutAgainWhereItStood()
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-noDummy", "-port", GameProcess.FreePort().ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                var spawner = Object.FindFirstObjectByType<PropSpawner>();
                // Shortened to one second so the wait for a remade prop stays short.
                spawner.remakeAfter = 1f;
                Assert.True(Pump(() => spawner.Count == spawner.entries.Length, 10));

                NetworkProp lost = NetworkProp.All[0];
                Vector3 spot = lost.transform.position;
                // Despawn(true) destroys the prop. The count must fall before it rises again, or
                // the remake would not be shown.
                lost.NetworkObject.Despawn(true);
                Assert.True(Pump(() => spawner.Count < spawner.entries.Length, 2));
                Assert.True(Pump(() => spawner.Count == spawner.entries.Length, 5));
                // A new object, not the lost one, stands where it stood.
                Assert.Contains(NetworkProp.All, p => p != lost && (p.transform.position - spot).sqrMagnitude < 0.0001f);
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

        /// <summary>
        /// The other human: not owned here, not a bot, with a pose. Destroyed entries compare equal
        /// to null and are skipped.
        /// </summary>
        static NetworkPlayer Other() => NetworkPlayer.All.FirstOrDefault(p => p != null && !p.IsOwner && !p.IsBot.Value && p.HasDisplayPose);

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
