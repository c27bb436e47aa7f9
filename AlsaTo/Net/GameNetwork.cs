using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Unity.Netcode;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Player;

namespace AlsaTo.Net
{
    // The door of the game.  A shard opens it and decides who comes in; a client knocks on
    // it with its protocol, the room password and its account ticket.  Everything past the
    // door - bodies, weapons, wounds - belongs to GameSession and ServerCombat.
    public sealed class GameNetwork : MonoBehaviour
    {
        public NetworkManager manager;

        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it is still this one, so a newer instance
        /// is not wiped.
        /// </summary>
        public static GameNetwork Instance { get; private set; }

        // What a client sends with its connection request.  JSON, so a password may hold anything.
        [Serializable]
        sealed class JoinPayload
        {
            public string protocol;
            public string password;
            public string ticket;
        }

        enum Role { None, Server, Host, Client }

        NetConfig m_Net;
        Role m_Role;
        string m_Status = "Offline";
        string m_JoinError = "";
        string m_Ticket;
        string m_ClientIp;
        ushort m_ClientPort;
        bool m_TicketPending;
        /// <summary>
        /// Each join and each Leave raise it, and a ticket answer that carries an older serial is
        /// dropped.
        /// </summary>
        int m_JoinSerial;
        bool m_AutoJoin;

        /// <summary>The server host the rooms are on: -connect, else the config.</summary>
        public string ServerAddress { get; set; }
        /// <summary>The room password: what a server asks for, and what a client sends.</summary>
        public string Password { get; set; }
        /// <summary>This shard's number: -shard, else counted from the port (shard n on port + n - 1).</summary>
        public int ShardId { get; private set; }
        /// <summary>Humans a shard admits: -maxplayers, else the config.</summary>
        public int MaxPlayers { get; private set; }
        /// <summary>The game port: the shard's own, and shard 1's for a client.  -port, else the config.</summary>
        public ushort Port { get; private set; }

        /// <summary>Listening, connected, connecting, or waiting for the ticket to join with.</summary>
        public bool IsRunning => m_TicketPending || (manager != null && (manager.IsListening || manager.ShutdownInProgress));

        /// <summary>Why the last join did not happen or did not last; empty when nothing went wrong.</summary>
        public string JoinError
        {
            get
            {
                if (!string.IsNullOrEmpty(m_JoinError)) return m_JoinError;
                var mm = ShardMatchmaker.Instance;
                // With no local error set, a failed matchmaker's status becomes the error.
                return mm != null && mm.Current == ShardMatchmaker.Phase.Failed ? mm.Status : "";
            }
        }

        /// <summary>One line on the connection.  "Offline" when idle.</summary>
        public string Status
        {
            get
            {
                // m_Status is shown only while not listening. A live connection's line is built
                // from the manager on each call.
                if (manager == null || !manager.IsListening) return m_Status;
                if (m_Role == Role.Host) return $"Hosting on port {Port}";
                if (manager.IsServer) return $"Shard {ShardId} on port {Port}: {manager.ConnectedClientsIds.Count}/{MaxPlayers} players";
                return manager.IsConnectedClient
                    ? $"Connected to {m_ClientIp}:{m_ClientPort}"
                    : $"Connecting to {m_ClientIp}:{m_ClientPort}...";
            }
        }

        void Awake()
        {
            Instance = this;
            m_Net = GameConfig.Instance.net;
            if (manager == null) manager = GetComponent<NetworkManager>();

            ServerAddress = CommandLine.Get("-connect", m_Net.serverAddress);
            Password = CommandLine.Get("-password", m_Net.joinPassword);
            // A port that does not parse, or a port of 0, falls back to the config.
            Port = ushort.TryParse(CommandLine.Get("-port"), out ushort port) && port > 0 ? port : m_Net.port;
            MaxPlayers = int.TryParse(CommandLine.Get("-maxplayers"), out int max) && max > 0 ? max : m_Net.maxPlayers;
            // Without -shard, config port 7777 and -port 7779 give shard 3. A port below the
            // config's gives 1.
            ShardId = int.TryParse(CommandLine.Get("-shard"), out int shard) && shard > 0
                ? shard : Mathf.Max(1, Port - m_Net.port + 1);

            manager.NetworkConfig.TickRate = m_Net.tickRate;
            // Approve is only called while approval is switched on, so this must be set before any
            // start.
            manager.NetworkConfig.ConnectionApproval = true;
            manager.ConnectionApprovalCallback = Approve;
            manager.OnClientConnectedCallback += OnClientConnected;
            manager.OnClientDisconnectCallback += OnClientDisconnected;
        }

        void OnDestroy()
        {
            if (manager != null)
            {
                manager.OnClientConnectedCallback -= OnClientConnected;
                manager.OnClientDisconnectCallback -= OnClientDisconnected;
            }
            if (Instance == this) Instance = null;
        }

        void Start()
        {
            // A dedicated shard opens at once.  A client told where to go (-connect) joins a
            // room as soon as its account lets it; the smoke test drives its own joining.
            if (DedicatedServer.Active) StartServer();
            else m_AutoJoin = CommandLine.Get("-connect") != null && !SmokeTest.Active;
        }

        void Update()
        {
            // Waits while joining or connected, and until the account allows rooms.
            if (!m_AutoJoin || IsRunning) return;
            var accounts = AccountService.Instance;
            if (accounts != null && !accounts.CanJoinRooms) return;
            // Cleared before JoinRoom, so auto-join happens only once.
            m_AutoJoin = false;
            // A missing or unparsable -room gives 0, which means the fullest room with space.
            JoinRoom(int.TryParse(CommandLine.Get("-room"), out int room) ? room : 0);
        }

        // ------------------------------------------------------------------ starting

        public bool StartServer()
        {
            // Already a server returns true; already a client returns false.
            if (manager.IsListening) return manager.IsServer;
            Transport.SetConnectionData("127.0.0.1", Port, "0.0.0.0");
            m_Role = Role.Server;
            if (!manager.StartServer())
            {
                m_Role = Role.None;
                m_Status = $"Could not open port {Port}";
                Debug.LogError("[AlsaTo] " + m_Status);
                return false;
            }
            Debug.Log($"[AlsaTo] Shard {ShardId} listening on port {Port} ({MaxPlayers} players{(string.IsNullOrEmpty(Password) ? "" : ", password")})");
            AnswerStatus();
            return true;
        }

        // The room browser's question, "who is here?", is answered next to the game port.
        void AnswerStatus()
        {
            var status = GetComponent<ShardStatusServer>();
            if (status == null) status = gameObject.AddComponent<ShardStatusServer>();
            status.Begin(Port, ShardId);
        }

        public bool StartHost()
        {
            // Unlike StartServer, a call while already listening returns false.
            if (manager.IsListening) return false;
            Transport.SetConnectionData("127.0.0.1", Port, "0.0.0.0");
            // The host's own player comes in without asking.
            ServerAccounts.Admit(NetworkManager.ServerClientId, null, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            m_Role = Role.Host;
            if (!manager.StartHost())
            {
                m_Role = Role.None;
                m_Status = $"Could not open port {Port}";
                Debug.LogError("[AlsaTo] " + m_Status);
                return false;
            }
            Debug.Log($"[AlsaTo] Hosting on port {Port}");
            AnswerStatus();
            return true;
        }

        /// <summary>Connects to one room.  Port 0 is the default game port.</summary>
        public bool StartClient(string ip, ushort port)
        {
            if (manager.IsListening) return false;
            // Port 0 means this instance's Port, which for a client is shard 1's.
            if (port == 0) port = Port;
            Transport.SetConnectionData(ip, port);
            // The ticket is the one JoinRoom fetched, and it is empty for a guest. The payload is
            // rebuilt on every start.
            var payload = new JoinPayload { protocol = m_Net.Protocol, password = Password ?? "", ticket = m_Ticket ?? "" };
            manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
            m_ClientIp = ip;
            m_ClientPort = port;
            // Cleared before the attempt, so only this attempt's failure or refusal is shown.
            m_JoinError = "";
            m_Role = Role.Client;
            if (!manager.StartClient())
            {
                m_Role = Role.None;
                m_Status = $"Could not connect to {ip}:{port}";
                m_JoinError = m_Status;
                return false;
            }
            Debug.Log($"[AlsaTo] Connecting to {ip}:{port}");
            return true;
        }

        UnityTransport Transport
        {
            get
            {
                // Added on first use if the manager's object has none.
                var t = manager.GetComponent<UnityTransport>();
                if (t == null) t = manager.gameObject.AddComponent<UnityTransport>();
                return t;
            }
        }

        // ------------------------------------------------------------------ rooms

        /// <summary>Joins room <paramref name="shard"/>, or with 0 the fullest room with space.</summary>
        public void JoinRoom(int shard)
        {
            // Also refuses while a ticket is pending, so two requests never overlap.
            if (IsRunning) return;
            m_JoinError = "";
            m_Ticket = null;
            var mm = ShardMatchmaker.Instance;
            if (mm != null) mm.Cancel();    // the last try's failure is old news
            var accounts = AccountService.Instance;
            if (accounts == null)
            {
                Join(shard);    // no accounts here: a guest
                return;
            }
            if (!accounts.CanJoinRooms)
            {
                m_JoinError = accounts.Banned ? accounts.BanNotice
                    : accounts.IntegrityVerdict == "blocked" ? "This device failed the integrity check, so it cannot join rooms."
                    : accounts.Current == AccountService.State.Offline ? "The account server is not answering. Rooms need an account."
                    : "Rooms need an account: finish signing in first.";
                return;
            }
            // Taken before the request. A later JoinRoom or Leave raises the serial, and this
            // callback then does nothing.
            int serial = ++m_JoinSerial;
            m_TicketPending = true;
            m_Status = "Asking the account server for a ticket...";
            accounts.RequestTicket((ticket, error) =>
            {
                if (serial != m_JoinSerial) return;     // left in the meantime
                m_TicketPending = false;
                m_Status = "Offline";
                if (string.IsNullOrEmpty(ticket))
                {
                    m_JoinError = "No ticket from the account server: " + error;
                    return;
                }
                m_Ticket = ticket;
                Join(shard);
            });
        }

        void Join(int shard)
        {
            var mm = ShardMatchmaker.Instance;
            if (mm != null)
            {
                mm.Join(ServerAddress, shard);
                return;
            }
            // No room browser in this scene: straight to the address.
            if (Resolve(ServerAddress, Port, out string ip, out ushort port, out string err)) StartClient(ip, port);
            else m_JoinError = "Cannot reach " + ServerAddress + ": " + err;
        }

        public void BrowseRooms()
        {
            var mm = ShardMatchmaker.Instance;
            if (mm != null) mm.Browse(ServerAddress);
        }

        /// <summary>Leaves the room (or stops serving) and goes back to the lobby room.</summary>
        public void Leave()
        {
            // Raising the serial drops a ticket answer that is still on its way.
            m_JoinSerial++;
            m_TicketPending = false;
            m_AutoJoin = false;
            var mm = ShardMatchmaker.Instance;
            if (mm != null) mm.Cancel();
            if (manager.IsListening) manager.Shutdown();
            var status = GetComponent<ShardStatusServer>();
            if (status != null) status.End();
            if (m_Role != Role.None) Debug.Log("[AlsaTo] Left the room");
            m_Role = Role.None;
            m_Status = "Offline";
            m_JoinError = "";
            // Server and client both return to the lobby here, whereas a disconnect returns only a
            // client.
            if (LobbyRoom.Instance != null) LobbyRoom.Instance.ReturnPlayer();
        }

        /// <summary>
        /// "host", "host:port" or "a.b.c.d[:port]" to an IPv4 address and a port; the port
        /// defaults to <paramref name="basePort"/>.
        /// </summary>
        public static bool Resolve(string addr, ushort basePort, out string ip, out ushort port, out string err)
        {
            ip = null;
            port = basePort;
            err = null;
            // A null or blank address is refused before any lookup.
            string host = (addr ?? "").Trim();
            if (host.Length == 0) { err = "no server address"; return false; }
            // The last colon splits off the port: "host:7800" gives host and 7800. With no colon
            // the port is basePort, and port 0 is refused.
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!ushort.TryParse(host.Substring(colon + 1), out port) || port == 0)
                {
                    err = "bad port in " + host;
                    return false;
                }
                host = host.Substring(0, colon);
            }
            // An address literal is never looked up, and an IPv6 literal is refused.
            if (IPAddress.TryParse(host, out IPAddress literal))
            {
                if (literal.AddressFamily != AddressFamily.InterNetwork) { err = host + " is not an IPv4 address"; return false; }
                ip = literal.ToString();
                return true;
            }
            try
            {
                // The first IPv4 address the lookup returns is used. Lookup failures come back in
                // err and are never thrown.
                foreach (IPAddress a in Dns.GetHostAddresses(host))
                    if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a.ToString(); return true; }
                err = host + " has no IPv4 address";
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            return false;
        }

        // ------------------------------------------------------------------ the door

        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            ulong id = request.ClientNetworkId;
            JoinPayload p = null;
            // An empty or non-JSON payload leaves p null, and the request is refused below.
            try { p = JsonUtility.FromJson<JoinPayload>(Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>())); }
            catch (Exception) { }

            string why;
            // ServerAccounts.Admit runs only once version, password and room size have all passed.
            // A null reason means approved.
            if (p == null) why = "Malformed connection request";
            else if (p.protocol != m_Net.Protocol) why = $"Version mismatch: this room runs {m_Net.Protocol}, your game is {p.protocol}. Update the game.";
            else if (!string.IsNullOrEmpty(Password) && p.password != Password) why = "Wrong room password";
            else if (manager.ConnectedClientsIds.Count >= MaxPlayers) why = $"The room is full ({MaxPlayers} players)";
            else why = ServerAccounts.Admit(id, p.ticket, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            response.Approved = why == null;
            response.Reason = why;
            if (why != null) Debug.Log($"[AlsaTo] Refused client {id}: {why}");
        }

        void OnClientConnected(ulong id)
        {
            if (manager.IsServer)
            {
                Debug.Log($"[AlsaTo] Client {id} joined shard {ShardId}");
                ServerModeration.Instance.Note("room", "join", id, $"joined shard {ShardId}");
                // Only the server spawns a body; a client just clears its error.
                if (GameSession.Instance != null) GameSession.Instance.SpawnHuman(id);
                return;
            }
            m_JoinError = "";
            Debug.Log($"[AlsaTo] Connected to {m_ClientIp}:{m_ClientPort} as client {id}");
        }

        void OnClientDisconnected(ulong id)
        {
            // Server side: drops what the moderation and account tables held for this client.
            if (m_Role == Role.Server || m_Role == Role.Host)
            {
                Debug.Log($"[AlsaTo] Client {id} left shard {ShardId}");
                ServerModeration.Instance.Note("room", "leave", id, $"left shard {ShardId}");
                ServerModeration.Instance.Forget(id);
                ServerAccounts.Remove(id);
                return;
            }
            // A client that was refused, removed or lost its server: back to the lobby, saying why.
            string reason = manager.DisconnectReason;
            // Read before the role is cleared, so only a client that was in goes back to the
            // lobby.
            bool wasIn = m_Role == Role.Client;
            m_Role = Role.None;
            m_Status = string.IsNullOrEmpty(reason) ? $"Lost the connection to {m_ClientIp}:{m_ClientPort}" : reason;
            m_JoinError = m_Status;
            Debug.LogWarning("[AlsaTo] Disconnected: " + m_Status);
            var mm = ShardMatchmaker.Instance;
            if (mm != null && mm.HasJoined) mm.Cancel();    // the room is gone: the board browses again
            if (wasIn && LobbyRoom.Instance != null) LobbyRoom.Instance.ReturnPlayer();
        }
    }
}
