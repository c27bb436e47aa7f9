// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): the NetworkManager, a
// scene singleton. It starts a server, host or client over its transport, approves connections,
// keeps the spawned objects of every peer in step (late joiners get all that exists), carries
// NetworkVariable changes and RPCs, and keeps the server clock. Everything it receives is handled
// on the main thread, in its Update.
// Set-up, as a scene would hold it: a GameObject with NetworkManager and UnityTransport; every peer
// calls AddNetworkPrefab for each prefab the server spawns (matched by name); then
// transport.SetConnectionData(ip, port) and StartServer/StartHost/StartClient. A client puts its
// payload in NetworkConfig.ConnectionData; the server sets NetworkConfig.ConnectionApproval and
// ConnectionApprovalCallback. Player objects are spawned by the game (SpawnAsPlayerObject), not here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        /// <summary>The transport to use; when null, the NetworkTransport on the manager's GameObject.</summary>
        public NetworkTransport NetworkTransport;
        /// <summary>When set, the server asks ConnectionApprovalCallback about each joining client.</summary>
        public bool ConnectionApproval;
        /// <summary>The payload a client sends with its connection request.</summary>
        public byte[] ConnectionData = Array.Empty<byte>();
        public uint TickRate = 30;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public class ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>Sent to a refused client, which reads it as DisconnectReason.</summary>
            public string Reason;
        }

        internal enum Msg : byte { Hello, Approved, Disconnect, Synced, Spawn, Despawn, Owner, Variable, Rpc, Ping, Pong }

        const float PingInterval = 0.5f;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>Why the server refused or dropped this client; empty when it gave no reason.</summary>
        public string DisconnectReason { get; private set; } = "";
        /// <summary>On the server: the approved clients, the host's own id 0 among them.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => m_Connected;

        readonly Dictionary<uint, GameObject> m_Prefabs = new();
        readonly List<ulong> m_Connected = new();
        readonly Dictionary<ulong, double> m_Rtt = new();
        NetworkTransport m_Transport;
        ulong m_NextObjectId;
        double m_ServerStart;
        double m_ClockOffset;
        bool m_HaveOffset;
        bool m_Approved;
        double m_FrameServerTime;
        int m_TimeFrame = -1;
        int m_FlushedTick = -1;
        double m_NextPing;

        static double Now => s_Clock.Elapsed.TotalSeconds;

        /// <summary>The server clock in seconds since the server started, the same for the whole frame.</summary>
        public NetworkTime ServerTime
        {
            get
            {
                if (IsListening && Time.frameCount != m_TimeFrame)
                {
                    m_TimeFrame = Time.frameCount;
                    m_FrameServerTime = Math.Max(m_FrameServerTime, RawServerTime());
                }
                return new NetworkTime(NetworkConfig.TickRate, m_FrameServerTime);
            }
        }

        /// <summary>The server clock plus the round trip on a client: where this client's inputs land on the server.</summary>
        public NetworkTime LocalTime => new NetworkTime(NetworkConfig.TickRate, ServerTime.Time + (IsServer ? 0 : RttMilliseconds(ServerClientId) / 1000.0));

        /// <summary>The server clock now; 0 on a client until the server has approved it and sent its time.</summary>
        double RawServerTime() => IsServer ? Now - m_ServerStart : m_Approved ? Now + m_ClockOffset : 0;

        internal ulong RttMilliseconds(ulong clientId) => m_Rtt.TryGetValue(clientId, out double rtt) ? (ulong)(rtt * 1000.0) : 0;

        void Awake()
        {
            Singleton = this;
        }

        void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Registers a prefab the server may spawn; every peer registers the same ones, by name.</summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            var no = prefab.GetComponent<NetworkObject>();
            if (no == null) throw new ArgumentException($"Network prefab {prefab.name} has no NetworkObject");
            // The prefab's GlobalObjectIdHash is overwritten with a hash of its name, so peers
            // match prefabs only by name, and two registered prefabs with one name are refused.
            // Netcode instead derives that hash in the editor from the prefab asset.
            no.GlobalObjectIdHash = Hash(prefab.name);
            if (m_Prefabs.TryGetValue(no.GlobalObjectIdHash, out GameObject other) && other != prefab)
                throw new ArgumentException($"Two network prefabs are named {prefab.name}");
            m_Prefabs[no.GlobalObjectIdHash] = prefab;
        }

        internal static uint Hash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h;
        }

        // ---------------- starting and stopping ----------------

        public bool StartServer() => Begin(server: true, client: false);
        public bool StartHost() => Begin(server: true, client: true);
        public bool StartClient() => Begin(server: false, client: true);

        bool Begin(bool server, bool client)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("[Netcode] Already running; shut down first");
                return false;
            }
            Singleton = this;
            RpcRouter.PatchAll();
            if (NetworkConfig.NetworkTransport == null) NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();
            m_Transport = NetworkConfig.NetworkTransport;
            if (m_Transport == null)
            {
                Debug.LogError("[Netcode] No NetworkTransport on the NetworkManager");
                return false;
            }
            if (!(server ? m_Transport.StartServer() : m_Transport.StartClient()))
                return false;
            IsServer = server;
            IsClient = client;
            IsListening = true;
            DisconnectReason = "";
            LocalClientId = ServerClientId;
            m_ServerStart = Now;
            m_HaveOffset = m_Approved = false;
            m_FrameServerTime = 0;
            m_TimeFrame = -1;
            m_NextObjectId = 0;
            if (server && client)
            {
                m_Connected.Add(ServerClientId);
                IsConnectedClient = true;
                OnClientConnectedCallback?.Invoke(ServerClientId);
            }
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            try
            {
                var spawned = new List<NetworkObject>(SpawnManager.SpawnedObjects.Values);
                foreach (NetworkObject no in spawned)
                {
                    if (no == null) continue;
                    no.DespawnLocal();
                    Destroy(no.gameObject);
                }
                SpawnManager.SpawnedObjects.Clear();
                m_Transport.Shutdown();
            }
            finally
            {
                IsServer = IsClient = IsListening = IsConnectedClient = false;
                m_Connected.Clear();
                m_Rtt.Clear();
                m_FrameServerTime = 0;
                ShutdownInProgress = false;
            }
        }

        /// <summary>Server: sends the client the reason and closes its connection.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            // On a client, or for the server's own id or an id that is not connected, this returns
            // without doing anything. Netcode throws NotServerException when a client calls
            // DisconnectClient.
            if (!IsServer || clientId == ServerClientId || !m_Connected.Contains(clientId)) return;
            var msg = Message(Msg.Disconnect);
            msg.Write(reason ?? "");
            Send(clientId, msg);
            m_Transport.DisconnectRemoteClient(clientId);
            ClientGone(clientId);
        }

        void ClientGone(ulong clientId)
        {
            m_Rtt.Remove(clientId);
            if (!m_Connected.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
            foreach (NetworkObject no in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            {
                if (no == null || !no.IsSpawned || no.OwnerClientId != clientId) continue;
                if (no.DontDestroyWithOwner) no.ChangeOwnership(ServerClientId);
                else no.Despawn(true);
            }
        }

        // ---------------- the frame ----------------

        void Update()
        {
            while (IsListening && m_Transport.Poll(out TransportEvent e))
            {
                try
                {
                    Handle(e);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        void LateUpdate()
        {
            if (!IsListening) return;
            int tick = ServerTime.Tick;
            if (tick != m_FlushedTick)
            {
                m_FlushedTick = tick;
                FlushVariables();
            }
            if (Now >= m_NextPing && (IsServer || IsConnectedClient))
            {
                m_NextPing = Now + PingInterval;
                var ping = Message(Msg.Ping);
                ping.Write(Now);
                foreach (ulong id in RemotePeers()) Send(id, ping);
            }
        }

        void Handle(TransportEvent e)
        {
            switch (e.Kind)
            {
                case TransportEventKind.Connect:
                    if (!IsServer)
                    {
                        var hello = Message(Msg.Hello);
                        hello.Write(NetworkConfig.ConnectionData ?? Array.Empty<byte>());
                        Send(ServerClientId, hello);
                    }
                    return;
                case TransportEventKind.Disconnect:
                    if (IsServer)
                    {
                        ClientGone(e.ClientId);
                        return;
                    }
                    ulong me = LocalClientId;
                    Shutdown();
                    OnClientDisconnectCallback?.Invoke(me);
                    return;
            }
            var msg = new NetBuffer(e.Payload, 0, e.Payload.Length);
            var kind = (Msg)msg.Read<byte>();
            ulong from = e.ClientId;
            if (IsServer && kind != Msg.Hello && kind != Msg.Ping && kind != Msg.Pong && !m_Connected.Contains(from))
                return;
            switch (kind)
            {
                case Msg.Hello: Approve(from, msg.Read<byte[]>()); break;
                case Msg.Approved: OnApproved(msg); break;
                case Msg.Disconnect: DisconnectReason = msg.Read<string>(); break;
                case Msg.Synced:
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Msg.Spawn: OnSpawn(msg); break;
                case Msg.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(msg.Read<ulong>(), out NetworkObject gone))
                    {
                        gone.DespawnLocal();
                        Destroy(gone.gameObject);
                    }
                    break;
                case Msg.Owner:
                    if (SpawnManager.SpawnedObjects.TryGetValue(msg.Read<ulong>(), out NetworkObject owned))
                        owned.SetOwner(msg.Read<ulong>());
                    break;
                case Msg.Variable: OnVariable(from, msg); break;
                case Msg.Rpc: RpcRouter.Receive(this, from, msg); break;
                case Msg.Ping:
                    var pong = Message(Msg.Pong);
                    pong.Write(msg.Read<double>());
                    pong.Write(RawServerTime());
                    Send(from, pong);
                    break;
                case Msg.Pong:
                    double rtt = Now - msg.Read<double>();
                    double serverTime = msg.Read<double>();
                    m_Rtt[from] = m_Rtt.TryGetValue(from, out double old) ? old + (rtt - old) * 0.2 : rtt;
                    if (!IsServer)
                    {
                        double offset = serverTime + rtt * 0.5 - Now;
                        m_ClockOffset = m_HaveOffset ? m_ClockOffset + (offset - m_ClockOffset) * 0.2 : offset;
                        m_HaveOffset = true;
                    }
                    break;
            }
        }

        // ---------------- connection ----------------

        void Approve(ulong clientId, byte[] payload)
        {
            if (m_Connected.Contains(clientId)) return;
            var response = new ConnectionApprovalResponse { Approved = !NetworkConfig.ConnectionApproval };
            if (NetworkConfig.ConnectionApproval)
            {
                if (ConnectionApprovalCallback != null)
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
                else
                    Debug.LogError("[Netcode] ConnectionApproval is on but no ConnectionApprovalCallback is set");
            }
            if (!response.Approved)
            {
                var refuse = Message(Msg.Disconnect);
                refuse.Write(response.Reason ?? "");
                Send(clientId, refuse);
                m_Transport.DisconnectRemoteClient(clientId);
                return;
            }
            m_Connected.Add(clientId);
            var approved = Message(Msg.Approved);
            approved.Write(clientId);
            approved.Write(RawServerTime());
            Send(clientId, approved);
            var all = new List<NetworkObject>(SpawnManager.SpawnedObjects.Values);
            all.Sort((a, b) => a.NetworkObjectId.CompareTo(b.NetworkObjectId));
            foreach (NetworkObject no in all) Send(clientId, SpawnMessage(no, clientId));
            Send(clientId, Message(Msg.Synced));
            OnClientConnectedCallback?.Invoke(clientId);
        }

        void OnApproved(NetBuffer msg)
        {
            LocalClientId = msg.Read<ulong>();
            m_ClockOffset = msg.Read<double>() - Now;
            m_HaveOffset = false;
            m_Approved = true;
        }

        // ---------------- spawning ----------------

        internal void Spawn(NetworkObject no, ulong owner, bool playerObject)
        {
            // A client or a stopped manager gets an InvalidOperationException here. Netcode throws
            // NotServerException when a client spawns, and NotListeningException when the manager
            // is not running.
            if (!IsServer || !IsListening)
                throw new InvalidOperationException($"Only a running server can spawn {no.name}");
            if (no.IsSpawned) return;
            // Only instances of prefabs registered through AddNetworkPrefab can be spawned here.
            // Netcode can also spawn NetworkObjects that were placed in a scene.
            if (!m_Prefabs.ContainsKey(no.GlobalObjectIdHash))
                throw new InvalidOperationException($"{no.name} is not an instance of a registered network prefab");
            no.Prepare(++m_NextObjectId, owner, playerObject);
            SpawnManager.SpawnedObjects[no.NetworkObjectId] = no;
            foreach (ulong id in RemotePeers()) Send(id, SpawnMessage(no, id));
            no.SpawnLocal();
        }

        NetBuffer SpawnMessage(NetworkObject no, ulong clientId)
        {
            var msg = Message(Msg.Spawn);
            msg.Write(no.NetworkObjectId);
            msg.Write(no.GlobalObjectIdHash);
            msg.Write(no.OwnerClientId);
            msg.Write(no.IsPlayerObject);
            msg.Write(no.transform.position);
            msg.Write(no.transform.rotation);
            foreach (NetworkBehaviour b in no.Behaviours)
                foreach (NetworkVariableBase v in b.Variables)
                {
                    bool readable = v.CanRead(clientId);
                    msg.Write(readable);
                    if (readable) v.Write(msg);
                }
            return msg;
        }

        void OnSpawn(NetBuffer msg)
        {
            ulong id = msg.Read<ulong>();
            uint hash = msg.Read<uint>();
            ulong owner = msg.Read<ulong>();
            bool player = msg.Read<bool>();
            Vector3 position = msg.Read<Vector3>();
            Quaternion rotation = msg.Read<Quaternion>();
            if (!m_Prefabs.TryGetValue(hash, out GameObject prefab))
            {
                Debug.LogError($"[Netcode] The server spawned object {id} from a prefab not registered here ({hash:x8})");
                return;
            }
            GameObject go = Instantiate(prefab, position, rotation);
            var no = go.GetComponent<NetworkObject>();
            no.Prepare(id, owner, player);
            if (!go.activeSelf) go.SetActive(true);
            foreach (NetworkBehaviour b in no.Behaviours)
                foreach (NetworkVariableBase v in b.Variables)
                    if (msg.Read<bool>()) v.Read(msg, notify: false);
            SpawnManager.SpawnedObjects[id] = no;
            no.SpawnLocal();
        }

        internal void Despawn(NetworkObject no, bool destroy)
        {
            if (!IsServer)
                throw new InvalidOperationException($"Only the server can despawn {no.name}");
            if (!no.IsSpawned) return;
            var msg = Message(Msg.Despawn);
            msg.Write(no.NetworkObjectId);
            foreach (ulong id in RemotePeers()) Send(id, msg);
            no.DespawnLocal();
            if (destroy) Destroy(no.gameObject);
        }

        internal void ChangeOwnership(NetworkObject no, ulong owner)
        {
            if (!IsServer)
                throw new InvalidOperationException($"Only the server can change the owner of {no.name}");
            if (!no.IsSpawned || no.OwnerClientId == owner) return;
            var msg = Message(Msg.Owner);
            msg.Write(no.NetworkObjectId);
            msg.Write(owner);
            foreach (ulong id in RemotePeers()) Send(id, msg);
            no.SetOwner(owner);
        }

        // ---------------- variables ----------------

        void FlushVariables()
        {
            foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values)
            {
                if (no == null) continue;
                foreach (NetworkBehaviour b in no.Behaviours)
                    foreach (NetworkVariableBase v in b.Variables)
                    {
                        if (!v.m_Dirty) continue;
                        v.m_Dirty = false;
                        if (IsServer) SendVariable(v, exceptClient: ServerClientId);
                        else if (v.WritePerm == NetworkVariableWritePermission.Owner && no.OwnerClientId == LocalClientId)
                            Send(ServerClientId, VariableMessage(v));
                    }
            }
        }

        NetBuffer VariableMessage(NetworkVariableBase v)
        {
            var msg = Message(Msg.Variable);
            msg.Write(v.m_Behaviour.NetworkObjectId);
            msg.Write(v.m_Behaviour.m_Index);
            msg.Write((ushort)v.m_Index);
            v.Write(msg);
            return msg;
        }

        void SendVariable(NetworkVariableBase v, ulong exceptClient)
        {
            NetBuffer msg = null;
            foreach (ulong id in RemotePeers())
            {
                if (id == exceptClient || !v.CanRead(id)) continue;
                msg ??= VariableMessage(v);
                Send(id, msg);
            }
        }

        void OnVariable(ulong from, NetBuffer msg)
        {
            if (!SpawnManager.SpawnedObjects.TryGetValue(msg.Read<ulong>(), out NetworkObject no)) return;
            ushort behaviour = msg.Read<ushort>();
            ushort index = msg.Read<ushort>();
            if (behaviour >= no.Behaviours.Length || index >= no.Behaviours[behaviour].Variables.Count) return;
            NetworkVariableBase v = no.Behaviours[behaviour].Variables[index];
            if (IsServer && !v.CanWrite(this, from))
            {
                Debug.LogWarning($"[Netcode] Client {from} may not write variable {index} of {no.name}");
                return;
            }
            v.Read(msg, notify: true);
            if (IsServer) SendVariable(v, exceptClient: from);
        }

        // ---------------- sending ----------------

        internal static NetBuffer Message(Msg kind)
        {
            var msg = new NetBuffer();
            msg.Write((byte)kind);
            return msg;
        }

        internal void Send(ulong clientId, NetBuffer msg) => m_Transport.Send(clientId, msg.ToArray());

        /// <summary>The peers this one exchanges messages with: the server from a client, the approved remote clients from the server.</summary>
        internal IEnumerable<ulong> RemotePeers()
        {
            if (!IsServer)
            {
                yield return ServerClientId;
                yield break;
            }
            for (int i = 0; i < m_Connected.Count; i++)
                if (m_Connected[i] != ServerClientId) yield return m_Connected[i];
        }
    }
}
