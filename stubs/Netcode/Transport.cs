// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): the transport. UnityTransport
// here speaks TCP on the address and port it is given: each message is a 4-byte little-endian length and
// its bytes. Socket threads only read, write and queue; the NetworkManager takes the queued events on
// the main thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>Round-trip time to the given peer in milliseconds, as last measured.</summary>
        public abstract ulong GetCurrentRtt(ulong clientId);

        /// <summary>
        /// Netcode for GameObjects declares StartServer, StartClient, DisconnectRemoteClient and
        /// Shutdown public, and its event poll is public too; here all of them are internal, so
        /// only code in this assembly can call them.
        /// </summary>
        internal abstract bool StartServer();
        internal abstract bool StartClient();
        /// <summary>
        /// Netcode's Send takes an ArraySegment and a NetworkDelivery and can send unreliably. This
        /// one takes a whole array and has no delivery mode. It queues every message on the peer's
        /// single ordered stream, and drops the message without a word when the client id has no
        /// open link.
        /// </summary>
        internal abstract void Send(ulong clientId, byte[] message);
        internal abstract void DisconnectRemoteClient(ulong clientId);
        internal abstract bool Poll(out TransportEvent e);
        internal abstract void Shutdown();
    }

    internal enum TransportEventKind { Connect, Data, Disconnect }

    internal struct TransportEvent
    {
        public TransportEventKind Kind;
        public ulong ClientId;
        public byte[] Payload;
    }

    public class UnityTransport : NetworkTransport
    {
        const int MaxMessage = 16 << 20;

        string m_Address = "127.0.0.1";
        ushort m_Port = 7777;
        string m_ListenAddress;

        TcpListener m_Listener;
        readonly ConcurrentDictionary<ulong, Link> m_Links = new();
        readonly ConcurrentQueue<TransportEvent> m_Events = new();
        long m_NextClientId;
        int m_Generation;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            m_Address = ipv4Address;
            m_Port = port;
            m_ListenAddress = listenAddress;
        }

        /// <summary>
        /// Unity Transport measures the round-trip time in its own network driver. This stub
        /// instead reads it from the NetworkManager on the same GameObject, and returns 0 when
        /// there is none.
        /// </summary>
        public override ulong GetCurrentRtt(ulong clientId)
        {
            NetworkManager manager = GetComponent<NetworkManager>();
            return manager != null ? manager.RttMilliseconds(clientId) : 0;
        }

        internal override bool StartServer()
        {
            try
            {
                m_Listener = new TcpListener(IPAddress.Parse(m_ListenAddress ?? m_Address), m_Port);
                m_Listener.Start();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Netcode] Cannot listen on {m_ListenAddress ?? m_Address}:{m_Port}: {e.Message}");
                m_Listener = null;
                return false;
            }
            TcpListener listener = m_Listener;
            int generation = m_Generation;
            var accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        if (generation != m_Generation) { client.Close(); return; }
                        ulong id = (ulong)Interlocked.Increment(ref m_NextClientId);
                        Open(id, client, generation);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Netcode accept" };
            accept.Start();
            return true;
        }

        internal override bool StartClient()
        {
            if (!IPAddress.TryParse(m_Address, out IPAddress address))
            {
                Debug.LogError($"[Netcode] Not an IP address: {m_Address}");
                return false;
            }
            int generation = m_Generation;
            var connect = new Thread(() =>
            {
                var client = new TcpClient();
                try { client.Connect(address, m_Port); }
                catch (Exception)
                {
                    client.Close();
                    if (generation == m_Generation) m_Events.Enqueue(new TransportEvent { Kind = TransportEventKind.Disconnect, ClientId = NetworkManager.ServerClientId });
                    return;
                }
                Open(NetworkManager.ServerClientId, client, generation);
            }) { IsBackground = true, Name = "Netcode connect" };
            connect.Start();
            return true;
        }

        void Open(ulong id, TcpClient client, int generation)
        {
            client.NoDelay = true;
            var link = new Link(id, client);
            if (generation != m_Generation) { client.Close(); return; }
            m_Links[id] = link;
            m_Events.Enqueue(new TransportEvent { Kind = TransportEventKind.Connect, ClientId = id });
            new Thread(() => ReadLoop(link, generation)) { IsBackground = true, Name = "Netcode read " + id }.Start();
            new Thread(link.WriteLoop) { IsBackground = true, Name = "Netcode write " + id }.Start();
        }

        void ReadLoop(Link link, int generation)
        {
            var header = new byte[4];
            try
            {
                NetworkStream stream = link.Client.GetStream();
                while (true)
                {
                    stream.ReadExactly(header, 0, 4);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 0 || length > MaxMessage) break;
                    var payload = new byte[length];
                    stream.ReadExactly(payload, 0, length);
                    if (generation != m_Generation) return;
                    m_Events.Enqueue(new TransportEvent { Kind = TransportEventKind.Data, ClientId = link.Id, Payload = payload });
                }
            }
            catch (Exception) { }
            link.Close();
            if (generation == m_Generation && m_Links.TryRemove(new System.Collections.Generic.KeyValuePair<ulong, Link>(link.Id, link)))
                m_Events.Enqueue(new TransportEvent { Kind = TransportEventKind.Disconnect, ClientId = link.Id });
        }

        internal override void Send(ulong clientId, byte[] message)
        {
            if (m_Links.TryGetValue(clientId, out Link link)) link.Enqueue(message);
        }

        /// <summary>Sends what is queued for the client, then closes its connection.</summary>
        internal override void DisconnectRemoteClient(ulong clientId)
        {
            if (m_Links.TryRemove(clientId, out Link link)) link.Enqueue(null);
        }

        internal override bool Poll(out TransportEvent e) => m_Events.TryDequeue(out e);

        internal override void Shutdown()
        {
            Interlocked.Increment(ref m_Generation);
            m_Listener?.Stop();
            m_Listener = null;
            foreach (ulong id in m_Links.Keys)
                if (m_Links.TryRemove(id, out Link link)) link.Enqueue(null);
            m_Events.Clear();
        }

        /// <summary>One TCP connection: its writer thread sends queued messages in order; null closes it.</summary>
        sealed class Link
        {
            public readonly ulong Id;
            public readonly TcpClient Client;
            readonly BlockingCollection<byte[]> m_Out = new();

            public Link(ulong id, TcpClient client) { Id = id; Client = client; }

            public void Enqueue(byte[] message)
            {
                try { m_Out.Add(message); } catch (InvalidOperationException) { }
            }

            public void WriteLoop()
            {
                var header = new byte[4];
                try
                {
                    NetworkStream stream = Client.GetStream();
                    foreach (byte[] message in m_Out.GetConsumingEnumerable())
                    {
                        if (message == null) break;
                        BinaryPrimitives.WriteInt32LittleEndian(header, message.Length);
                        stream.Write(header, 0, 4);
                        stream.Write(message, 0, message.Length);
                    }
                    Client.Client.Shutdown(SocketShutdown.Send);
                    Thread.Sleep(200);
                }
                catch (Exception) { }
                Close();
            }

            public void Close()
            {
                m_Out.CompleteAdding();
                Client.Close();
            }
        }
    }
}
