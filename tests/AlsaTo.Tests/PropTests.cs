using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlsaTo.Core;
using AlsaTo.Net;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class PropTests
    {
        // A shard sets the room's props out and a guest stands in it (processes); this test is a second
        // guest. It sees every prop where the shard put it, takes the nearest crate over and tosses it
        // (the other guest sees it move), throws it at the other guest's head (the shard hurts them,
        // which this guest sees), and the crate, broken by the blow, goes to boards and is despawned.
        [Fact]
        public void RoomPropsAreSetOutTakenOverThrownAndBroken()
        {
            int port = GameProcess.FreePort();
            string room = $"-batchmode -port {port}";
            using var shard = new GameProcess($"-server -shard 1 {room}");
            Assert.NotNull(shard.WaitFor("[AlsaTo] 3 loose things set out in the room", 60));
            using var victim = new GameProcess($"-connect 127.0.0.1 -shards 1 {room}");
            Assert.NotNull(shard.WaitFor("for client 1 in slot 0", 60));

            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-connect", "127.0.0.1", "-shards", "1", "-port", port.ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                PropSpawner.Entry[] entries = Object.FindFirstObjectByType<PropSpawner>().entries;
                Assert.True(Pump(() => NetworkProp.All.Count == entries.Length && Other() != null &&
                    NetworkPlayer.Local != null && NetworkPlayer.Local.HasDisplayPose, 20));
                foreach (NetworkProp p in NetworkProp.All)
                    Assert.Contains(entries, e => (e.position - p.transform.position).sqrMagnitude < 0.0001f);

                Vector3 head = NetworkPlayer.Local.DisplayPose.headPos;
                NetworkProp crate = NetworkProp.All.Where(p => p.Mass >= 6f && p.Mass <= 14f)
                    .OrderBy(p => (p.transform.position - head).sqrMagnitude).First();
                var body = crate.GetComponent<Rigidbody>();
                crate.RequestAuthority(true);
                Assert.True(Pump(() => crate.Simulates && !body.isKinematic, 5));

                body.linearVelocity = new Vector3(0f, 3f, 0f);
                Assert.True(Pump(() => victim.Output.Contains("[AlsaTo] " + crate.name + " moved by client 2"), 10));

                NetworkPlayer target = Other();
                Vector3 at = target.DisplayPose.headPos;
                // Carried up to them and held still a moment, as a hand would, then thrown.
                Vector3 from = at + new Vector3(0f, 0.3f, 0f) + (head - at).normalized * 1.2f;
                Pump(() => { body.position = from; body.linearVelocity = Vector3.zero; return false; }, 0.5);
                body.linearVelocity = (at - from).normalized * 9f;
                float health = target.Health.Value.health;
                Assert.True(Pump(() => shard.Output.Contains("[AlsaTo] HIT Player -> Player: Prop"), 5));
                Assert.True(Pump(() => target.Health.Value.health < health, 3));

                Assert.True(Pump(() => crate == null, 3));
                Assert.Equal(6, Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Count(b => b.name.EndsWith("_Board")));
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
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
                spawner.remakeAfter = 1f;
                Assert.True(Pump(() => spawner.Count == spawner.entries.Length, 10));

                NetworkProp lost = NetworkProp.All[0];
                Vector3 spot = lost.transform.position;
                lost.NetworkObject.Despawn(true);
                Assert.True(Pump(() => spawner.Count < spawner.entries.Length, 2));
                Assert.True(Pump(() => spawner.Count == spawner.entries.Length, 5));
                Assert.Contains(NetworkProp.All, p => p != lost && (p.transform.position - spot).sqrMagnitude < 0.0001f);
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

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
