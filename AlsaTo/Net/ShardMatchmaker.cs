/*
 * Discovers game shards on one host by sending UDP status queries to each shard's game port plus
 * an offset, then either refreshes the room list or connects to the best room. Join and Browse
 * both cancel any earlier run and start the Run coroutine. Run resolves the address, seeds one
 * ShardInfo per shard, sends three rounds of queries while polling a non-blocking socket each
 * frame, and then waits briefly for late answers. Poll matches replies to queries by nonce through
 * m_Pending and folds them into m_Shards. In connect mode, Rank orders the answers and each
 * candidate is tried in turn until one reports a connected client.
 */
namespace AlsaTo.Net
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using AlsaTo.Config;
    using AlsaTo.Core;
    using Unity.Netcode;
    using UnityEngine;
    public sealed class ShardMatchmaker : MonoBehaviour
    {
        public const string QueryTag = "SDQ";
        public const string AnswerTag = "SDA";

        private UdpClient m_Udp;
        private IPAddress m_Ip;
        /// <summary>
        /// Incremented before each query and never reset, so a late reply carrying an earlier run's
        /// nonce cannot match a newer query.
        /// </summary>
        private int m_Nonce;
        private Coroutine m_Run;
        private readonly List<ShardInfo> m_Shards = new List<ShardInfo>();
        /// <summary>
        /// Maps each query nonce to the shard index it targeted and the stopwatch reading at send
        /// time. An entry is removed once answered, and the whole map is cleared with the socket,
        /// so replies after that are dropped.
        /// </summary>
        private readonly Dictionary<int, (int index, double sentMs)> m_Pending = new Dictionary<int, (int index, double sentMs)>();
        /// <summary>
        /// Runs for the component's lifetime; a ping is the difference between two readings, so its
        /// absolute value never matters.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch m_Clock = System.Diagnostics.Stopwatch.StartNew();

        public static ShardMatchmaker Instance { get; private set; }
        public Phase Current { get; private set; }

        // What was found online, best first. Refreshed by Browse() and by Join().
        public IReadOnlyList<ShardInfo> Shards => m_Shards;
        public bool HasJoined { get; private set; }
        public ShardInfo Joined { get; private set; }

        /// <summary>
        /// The last instance to wake becomes Instance; OnDestroy clears it only if it still points
        /// here.
        /// </summary>
        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            CloseSocket();
            if (Instance == this) Instance = null;
        }

        // ----- Lobby browser API ---------------------------------------------------------------------
        // Join = connect to the best room now. Browse = refresh the room list only, stay idle.
        // Both run the same per-shard UDP survey; Join then also picks the best room and connects.
        public void Join(string address) { Join(address, 0); }
        public void Join(string address, int preferredShard)
        {
            Cancel();
            m_Run = StartCoroutine(Run(address, preferredShard, true));
        }

        public void Browse(string address)
        {
            // A refresh is ignored while connecting or connected, because Cancel would otherwise
            // stop the join coroutine and clear HasJoined.
            if (Current == Phase.Connecting || Current == Phase.Connected) return;
            Cancel();
            m_Run = StartCoroutine(Run(address, 0, false));
        }
        // True while a Browse refresh is in flight (distinct from Querying, which a Connect
        // started from the refresh can also be).
        public bool Browsing { get; private set; }
        public string Status { get; private set; } = "";
        public float LastBrowseTime { get; private set; } = -100f;

        public void Cancel()
        {
            // Stopping the coroutine does not release its socket, hence CloseSocket. The netcode
            // session itself is left untouched; only HasJoined is reset.
            if (m_Run != null) StopCoroutine(m_Run);
            m_Run = null;
            CloseSocket();
            Current = Phase.Idle;
            HasJoined = false;
        }

        // ----- Ranking -------------------------------------------------------------------------------
        // Pure, so the selection policy is unit-testable without a network.
        public static List<ShardInfo> Rank(IEnumerable<ShardInfo> shards)
        {
            List<ShardInfo> ranked = new List<ShardInfo>();
            foreach (ShardInfo s in shards)
            {
                // Silent shards and full ones are both dropped, so an empty result can mean either
                // case.
                if (s.responded && !s.Full) ranked.Add(s);
            }
            ranked.Sort((a, b) =>
            {
                // Fuller rooms come first, and ping breaks ties: A (3 players, 80 ms), B (3, 40
                // ms) and C (5, 200 ms) rank as C, B, A.
                int byPlayers = b.players.CompareTo(a.players);
                return byPlayers != 0 ? byPlayers : a.pingMs.CompareTo(b.pingMs);
            });
            return ranked;
        }

        // ----- UDP probing ---------------------------------------------------------------------------
        private void Fail(string msg)
        {
            // Called from inside Run just before a yield break, so clearing m_Run marks the
            // coroutine as finished.
            Current = Phase.Failed;
            Status = msg;
            m_Run = null;
            CloseSocket();
            Debug.LogWarning("[AlsaTo] Matchmaking: " + msg);
        }

        private IEnumerator Run(string address, int preferredShard, bool connect)
        {
            GameNetwork net = GameNetwork.Instance;
            NetConfig cfg = GameConfig.Instance.net;
            HasJoined = false;
            Current = Phase.Querying;
            Browsing = !connect;
            Status = connect
                ? (preferredShard > 0 ? string.Format("Joining room {0}...", preferredShard) : "Finding a room on " + address + "...")
                : "Refreshing rooms...";

            // Explicit address[:port] only -- ignore a stale argument baked into the boot command.
            ushort basePort = net != null && CommandLine.Get("-port") != null ? net.Port : cfg.port;
            // Port arithmetic below treats firstPort as shard 1's game port.
            if (!GameNetwork.Resolve(address, basePort, out string ip, out ushort firstPort, out string resolveError))
            {
                Fail("Cannot reach " + address + ": " + resolveError);
                yield break;
            }
            m_Ip = IPAddress.Parse(ip);

            // A positive -shards value overrides the count. A present -shards argument, even an
            // invalid one, also forces numbering to start at shard 1 instead of cfg.FirstShard.
            int count = int.TryParse(CommandLine.Get("-shards"), out int cliShards) && cliShards > 0 ? cliShards : cfg.ShardCount;
            int first = CommandLine.Get("-shards") != null ? 1 : cfg.FirstShard;
            m_Shards.Clear();
            for (int i = 0; i < count; i++)
            {
                // With firstPort 7777 and first 3, i = 0 gives port 7779 for shard 3. The 9999 ms
                // ping lets Mathf.Min in Poll take the first real sample.
                m_Shards.Add(new ShardInfo
                {
                    shard = first + i,
                    port = (ushort)(firstPort + first - 1 + i),
                    max = cfg.maxPlayers,
                    pingMs = 9999f,
                });
            }

            try
            {
                // Port 0 binds an ephemeral local port; non-blocking mode keeps Receive from
                // stalling a frame.
                m_Udp = new UdpClient(0);
                m_Udp.Client.Blocking = false;
            }
            catch (Exception e)
            {
                Fail("UDP unavailable: " + e.Message);
                yield break;
            }

            // Repeat within the window to paper over UDP loss; keep the best sample per shard.
            for (int round = 0; round < 3; round++)
            {
                for (int i = 0; i < m_Shards.Count; i++) Send(i, cfg);
                // Each round polls for 0.25 s and yields every frame; three rounds plus the 0.3 s
                // tail take about 1.05 s. Replies to earlier rounds still count because their
                // nonces stay pending until the socket closes.
                float until = Time.realtimeSinceStartup + 0.25f;
                while (Time.realtimeSinceStartup < until)
                {
                    Poll(cfg);
                    yield return null;
                }
            }
            // Gather stragglers, including answers that arrived late in the last round.
            float tail = Time.realtimeSinceStartup + 0.3f;
            while (Time.realtimeSinceStartup < tail)
            {
                Poll(cfg);
                yield return null;
            }
            // Closing also clears m_Pending, so anything arriving later is ignored.
            CloseSocket();

            LastBrowseTime = Time.realtimeSinceStartup;
            Browsing = false;
            List<ShardInfo> ranked = Rank(m_Shards);
            int online = 0;
            // Counts every responder, full or not, which is what separates "full" from "no answer"
            // in the messages below.
            foreach (ShardInfo s in m_Shards) if (s.responded) online++;

            if (!connect)
            {
                // Browse: the room list now holds the answers. Report and stay idle.
                Current = Phase.Idle;
                Status = online == 0
                    ? "No room answered at " + address
                    : string.Format("{0} room{1} online", online, online == 1 ? "" : "s");
                m_Run = null;
                yield break;
            }

            // Browser-picked room: exactly that shard or a clear error -- never a silent fallback.
            if (preferredShard > 0)
            {
                // Ranked holds only responding, non-full shards, so a miss is explained by
                // checking m_Shards.
                int pick = ranked.FindIndex(x => x.shard == preferredShard);
                if (pick < 0)
                {
                    Fail(m_Shards.Exists(x => x.shard == preferredShard && x.responded)
                        ? string.Format("Room {0} is full", preferredShard)
                        : string.Format("Room {0} did not answer", preferredShard));
                    yield break;
                }
                // Narrowed to one entry so a failed connect ends in Fail instead of moving on to
                // another room.
                ranked = new List<ShardInfo> { ranked[pick] };
            }
            if (ranked.Count == 0)
            {
                // The hint names the first shard's status port, where the UDP queries went.
                Fail(online == 0
                    ? string.Format("No shard answered at {0} (server down, or UDP {1}+ blocked)", address, firstPort + cfg.statusPortOffset)
                    : "All shards are full");
                yield break;
            }

            foreach (ShardInfo s in ranked)
            {
                // Before each StartClient, the loop waits for any previous netcode session to
                // finish shutting down or stop listening. A StartClient that returns false skips
                // straight to the next shard.
                Current = Phase.Connecting;
                Status = string.Format("Joining room {0} ({1}/{2} players, {3:F0} ms)", s.shard, s.players, s.max, s.pingMs);
                while (net.manager.ShutdownInProgress || net.manager.IsListening) yield return null;
                if (!net.StartClient(ip, s.port))
                {
                    continue;
                }
                // Up to 12 s per shard; the wait ends early on connection or when the client
                // stopped listening without a pending shutdown.
                float until = Time.realtimeSinceStartup + 12f;
                bool ok = false;
                while (Time.realtimeSinceStartup < until)
                {
                    if (net.manager.IsConnectedClient) { ok = true; break; }
                    // The client gave up on its own (e.g. NGO's ClientHandshakeWaitTime).
                    if (!net.manager.IsListening && !net.manager.ShutdownInProgress) break;
                    yield return null;
                }
                if (ok)
                {
                    Current = Phase.Connected;
                    HasJoined = true;
                    Joined = s;
                    Status = string.Format("Room {0} ({1}:{2}, {3:F0} ms)", s.shard, ip, s.port, s.pingMs);
                    Debug.Log("[AlsaTo] " + string.Format("Joined shard {0} on port {1} ({2}/{3} before joining, {4:F0} ms)", s.shard, s.port, s.players, s.max, s.pingMs));
                    m_Run = null;
                    yield break;
                }
                // Shut down here so the wait at the top of the next iteration can see the manager
                // go idle.
                if (net.manager.IsListening) net.manager.Shutdown();
                Debug.Log("[AlsaTo] " + string.Format("Shard {0} refused ({1}); trying the next one", s.shard, net.Status));
            }
            // Every candidate failed; net.Status is reported unless it is empty or "Offline".
            Fail(string.IsNullOrEmpty(net.Status) || net.Status == "Offline" ? "Could not join a room (all full?)" : net.Status);
        }

        /// <summary>
        /// The pending entry is recorded before sending, so it survives a SocketException. The
        /// payload is "SDQ|protocol|nonce", addressed to the shard's port plus statusPortOffset.
        /// </summary>
        private void Send(int i, NetConfig cfg)
        {
            int nonce = ++m_Nonce;
            m_Pending[nonce] = (i, m_Clock.Elapsed.TotalMilliseconds);
            byte[] data = Encoding.UTF8.GetBytes(string.Format("{0}|{1}|{2}", QueryTag, cfg.Protocol, nonce));
            try { m_Udp.Send(data, data.Length, new IPEndPoint(m_Ip, m_Shards[i].port + cfg.statusPortOffset)); }
            catch (SocketException) { }
        }

        /// <summary>
        /// Drains every datagram already queued, then returns so the coroutine can yield.
        /// </summary>
        private void Poll(NetConfig cfg)
        {
            if (m_Udp == null) return;
            try
            {
                while (m_Udp.Available > 0)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = m_Udp.Receive(ref from);
                    string[] p = Encoding.UTF8.GetString(data).Split('|');
                    // SDA|proto|nonce|players|max|shard|gamePort
                    if (p.Length < 7 || p[0] != AnswerTag || p[1] != cfg.Protocol) continue;
                    // Each nonce is honoured once; a duplicate reply finds no pending entry.
                    if (!int.TryParse(p[2], out int nonce) || !m_Pending.TryGetValue(nonce, out var pending)) continue; // stale round or foreign datagram
                    m_Pending.Remove(nonce);
                    // The nonce was already consumed, so a reply with unparseable counts leaves
                    // the shard unanswered for this query.
                    if (!int.TryParse(p[3], out int players) || !int.TryParse(p[4], out int max)) continue;
                    ShardInfo info = m_Shards[pending.index];
                    info.responded = true;
                    info.players = players;
                    info.max = max;
                    // The reply's shard number replaces the seeded one, but the port stays as
                    // seeded.
                    if (int.TryParse(p[5], out int shard)) info.shard = shard;
                    // Keeps the best sample across rounds: 120 ms in round one and 45 ms in round
                    // two leaves 45.
                    info.pingMs = Mathf.Min(info.pingMs, (float)(m_Clock.Elapsed.TotalMilliseconds - pending.sentMs));
                    // ShardInfo is a struct, so the modified copy must be written back into the
                    // list.
                    m_Shards[pending.index] = info;
                }
            }
            catch (SocketException) { }
        }

        private void CloseSocket()
        {
            m_Udp?.Dispose();
            m_Udp = null;
            m_Pending.Clear();
        }

        public struct ShardInfo
        {
            public int shard;
            public ushort port;
            public int players;
            public int max;
            public float pingMs;
            public bool responded;

            /// <summary>
            /// A shard reporting max 0 counts as full even when empty.
            /// </summary>
            public bool Full => players >= max;
        }

        public enum Phase
        {
            Idle = 0,
            Querying = 1,
            Connecting = 2,
            Connected = 3,
            Failed = 4,
        }
    }
}
