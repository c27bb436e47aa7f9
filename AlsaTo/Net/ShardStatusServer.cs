/*
 * Answers matchmaker status queries on UDP at the game port plus statusPortOffset. Begin binds the
 * socket, replacing any earlier one, and Update drains queued queries each frame. Each reply
 * echoes the query's nonce and adds the current player count, capacity, shard number and game
 * port.
 */
namespace AlsaTo.Net
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using AlsaTo.Config;
    using AlsaTo.Core;
    using Unity.Netcode;
    using UnityEngine;
    public sealed class ShardStatusServer : MonoBehaviour
    {
        public ushort StatusPort { get; private set; }
        private UdpClient m_Udp;
        private ushort m_GamePort;
        private int m_Shard;

        public void Begin(ushort gamePort, int shard)
        {
            // Calling End first lets Begin be repeated without leaking the previous socket.
            End();
            NetConfig cfg = GameConfig.Instance.net;
            m_GamePort = gamePort;
            m_Shard = shard;
            StatusPort = (ushort)(gamePort + cfg.statusPortOffset);
            try
            {
                m_Udp = new UdpClient(new IPEndPoint(IPAddress.Any, StatusPort));
                m_Udp.Client.Blocking = false;
                Debug.Log(string.Format("[AlsaTo] Shard {0} status on UDP {1}", shard, StatusPort));
            }
            catch (Exception e)
            {
                Debug.LogWarning(string.Format("[AlsaTo] Shard status port UDP {0} unavailable: {1}", StatusPort, e.Message));
                // With no socket, Update returns at once; the shard keeps running but never
                // answers queries.
                m_Udp = null;
            }
        }

        public void End()
        {
            m_Udp?.Dispose();
            m_Udp = null;
        }

        private void OnDestroy() { End(); }

        // No login, no database: just who is here right now.
        private void Update()
        {
            if (m_Udp == null) return;
            NetworkManager manager = NetworkManager.Singleton;
            GameNetwork net = GameNetwork.Instance;
            string proto = GameConfig.Instance.net.Protocol;
            try
            {
                while (m_Udp.Available > 0)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = m_Udp.Receive(ref from);
                    string[] p = Encoding.UTF8.GetString(data).Split('|');
                    if (p.Length < 3 || p[0] != ShardMatchmaker.QueryTag || p[1] != proto) continue; // foreign or old build
                    // The player count is taken only when this process is the netcode server;
                    // otherwise it is reported as 0.
                    int players = manager != null && manager.IsServer ? manager.ConnectedClientsIds.Count : 0;
                    int max = net != null ? net.MaxPlayers : GameConfig.Instance.net.maxPlayers;
                    // Field order matches what ShardMatchmaker.Poll parses; p[2] is echoed
                    // verbatim as the nonce.
                    byte[] reply = Encoding.UTF8.GetBytes(string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                        ShardMatchmaker.AnswerTag, proto, p[2], players, max, m_Shard, m_GamePort));
                    // A SocketException ends draining for this frame, and remaining datagrams are
                    // handled on the next Update.
                    m_Udp.Send(reply, reply.Length, from);
                }
            }
            catch (SocketException) { }
        }
    }
}
